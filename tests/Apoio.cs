using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using GalraRio.Nucleo;
using Microsoft.AspNetCore.Builder;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(GalraRio.Tests.Apoio))]
// The tests share one data folder and one UI thread: they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GalraRio.Tests;

/// <summary>O programa sem tela (Avalonia.Headless) e o que os testes usam para mexer nele.</summary>
public static class Apoio
{
    /// <summary>Pasta de dados só dos testes: nada cai na pasta do usuário.</summary>
    public static readonly string Raiz = Path.Combine(Path.GetTempPath(), "galrario-testes-" + Environment.ProcessId);

    /// <summary>As janelas abertas agora (diálogos incluídos), na ordem em que abriram.</summary>
    public static readonly List<Window> Abertas = new();

    private static JanelaPrincipal? _ultima;

    [ModuleInitializer]
    internal static void Iniciar() => Pastas.DefinirRaiz(Path.Combine(Raiz, "dados"));

    public static AppBuilder BuildAvaloniaApp()
    {
        Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => Abertas.Add(w));
        Window.WindowClosedEvent.AddClassHandler<Window>((w, _) => Abertas.Remove(w));
        return AppBuilder.Configure<App>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    /// <summary>A janela principal como o App a cria, aberta, sobre uma pasta de dados vazia.</summary>
    public static JanelaPrincipal AbrirJanela()
    {
        foreach (var w in Abertas.ToList()) w.Close();
        // The previous test's services stop, as the App stops them at shutdown.
        _ultima?.Ctx.Encerrar();
        if (Directory.Exists(Pastas.Raiz)) Directory.Delete(Pastas.Raiz, true);
        Pastas.Criar(Pastas.Raiz);
        // A new start of the program: the book list opens on its first type and filter again.
        var livros = typeof(GalraRio.Telas.TelaLivros);
        var estatico = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
        livros.GetField("_tipo", estatico)!.SetValue(null, TiposLivro.Nascimento);
        livros.GetField("_filtro", estatico)!.SetValue(null, "todos");
        var janela = _ultima = new JanelaPrincipal(new Contexto());
        janela.Show();
        return janela;
    }

    /// <summary>O estado do último stand-in iniciado, para preparar um caso ou conferir o que ele guardou.</summary>
    public static VenusServidor.Estado EstadoDoServidor { get; private set; } = null!;

    /// <summary>O último stand-in iniciado (um teste o para para ver o programa sem conexão).</summary>
    public static Microsoft.AspNetCore.Builder.WebApplication Servidor { get; private set; } = null!;

    /// <summary>
    /// Um porteiro na frente do stand-in: o teste segura, derruba ou perde respostas como uma rede ruim
    /// (sem prender linhas de execução, ao contrário de segurar a trava do estado).
    /// </summary>
    public static Func<Microsoft.AspNetCore.Http.HttpContext, Func<Task>, Task>? Porteiro;

    /// <summary>Um stand-in do Vênus novo (estado da semente), numa porta livre; devolve o endereço.</summary>
    public static async Task<string> IniciarServidor()
    {
        Porteiro = null;
        var app = VenusServidor.Servidor.Construir(["--urls", "http://127.0.0.1:0"]);
        app.Use((ctx, proximo) => Porteiro?.Invoke(ctx, proximo) ?? proximo());
        await app.StartAsync();
        Servidor = app;
        EstadoDoServidor = (VenusServidor.Estado)app.Services.GetService(typeof(VenusServidor.Estado))!;
        return app.Urls.First();
    }

    /// <summary>
    /// Entra pela tela de login como um usuário novo faria (atrás da licença: MostrarLogin direto)
    /// e, havendo escolha, fica com o cartório dado. Devolve quando a lista de livros aparece.
    /// </summary>
    public static async Task<JanelaPrincipal> Entrar(string servidor, string email, string senha, string? cartorio = null)
    {
        var janela = AbrirJanela();
        await Esperar(() => Todos<GalraRio.Telas.TelaAtivacao>(janela).Any(), oQue: "ativação");
        janela.MostrarLogin();
        var login = Achar<GalraRio.Telas.TelaLogin>(janela);
        Achar<TextBox>(login, t => t.Watermark == "seu e-mail no Vênus").Text = email;
        Achar<TextBox>(login, t => t.Watermark == "senha").Text = senha;
        Achar<TextBox>(login, t => t.Watermark == "https://servidor.example/ocr/public").Text = servidor;
        Clicar(Botao(login, "Entrar"));
        await Esperar(() => Todos<GalraRio.Telas.TelaLivros>(janela).Any() || Todos<ListBox>(janela).Any(), oQue: "login");
        if (Todos<ListBox>(janela).FirstOrDefault() is { } lista)
        {
            lista.SelectedItem = lista.Items.OfType<Cartorio>().First(c => cartorio is null || c.Nome.Contains(cartorio));
            Clicar(Botao(janela, "Continuar"));
        }
        // The list has come from the server, so no load of it is still under way.
        await Esperar(() => Todos<GalraRio.Telas.TelaLivros>(janela).Any() && Mostra(janela, "Conectado ao Vênus"), oQue: "lista de livros");
        return janela;
    }

    /// <summary>Deixa a interface andar até a condição valer (ou falha depois do prazo).</summary>
    public static async Task Esperar(Func<bool> condicao, int segundos = 20, string? oQue = null)
    {
        var fim = DateTime.UtcNow.AddSeconds(segundos);
        while (!condicao())
        {
            if (DateTime.UtcNow > fim) throw new TimeoutException("Esperando: " + (oQue ?? "condição"));
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        Dispatcher.UIThread.RunJobs();
    }

    public static IEnumerable<T> Todos<T>(ILogical raiz) where T : ILogical =>
        raiz.GetLogicalDescendants().OfType<T>();

    public static T Achar<T>(ILogical raiz, Func<T, bool>? filtro = null) where T : ILogical =>
        Todos<T>(raiz).First(c => filtro?.Invoke(c) ?? true);

    /// <summary>O texto de um botão: o conteúdo direto ou o TextBlock de um botão com ícone.</summary>
    public static string TextoDe(Button b) => b.Content as string
        ?? string.Join(" ", Todos<TextBlock>(b).Select(t => t.Text));

    public static Button Botao(ILogical raiz, string texto) =>
        Todos<Button>(raiz).First(b => TextoDe(b) == texto && b.IsEffectivelyVisible);

    /// <summary>Uma porta de 127.0.0.1 em que nada escuta (aberta e fechada na hora).</summary>
    public static int PortaLivre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }

    public static void Clicar(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static bool Mostra(ILogical raiz, string texto) =>
        Todos<TextBlock>(raiz).Any(t => t.IsEffectivelyVisible && (t.Text ?? "").Contains(texto));

    /// <summary>O último diálogo aberto por cima da janela principal.</summary>
    public static Window? Dialogo() => Abertas.LastOrDefault(w => w is not JanelaPrincipal);

    /// <summary>Guarda um quadro da janela para olhar depois (pasta de saída dos testes).</summary>
    public static void Quadro(TopLevel janela, string nome)
    {
        Dispatcher.UIThread.RunJobs();
        var pasta = Directory.CreateDirectory(Path.Combine(Raiz, "quadros")).FullName;
        janela.CaptureRenderedFrame()?.Save(Path.Combine(pasta, nome + ".png"));
    }
}
