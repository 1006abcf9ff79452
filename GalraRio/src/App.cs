/*
 * Starts the desktop app, builds one shared context and offers the modal dialogs and progress
 * window the screens use. For a classic desktop lifetime, App creates a single Contexto, hands it
 * to the main window and calls Contexto.Encerrar when shutdown is requested. Contexto loads the
 * settings first and then builds the services. The services read the API client and the user and
 * cartório ids through delegates, so a later login or cartório change reaches them without
 * rebuilding anything. Dialogo.Escolher is the one dialog that Mensagem, Confirmar and Erro wrap.
 * JanelaProgresso shows a step and a bar and exposes a cancellation source for the running work.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using GalraRio.Cadastro;
using GalraRio.Nucleo;

namespace GalraRio;

public sealed class App : Application
{
    public override void Initialize()
    {
        // Tema.Aplicar runs after the Fluent theme is added, so what it adds sits on top of the
        // base theme rather than beneath it.
        Styles.Add(new FluentTheme());
        Tema.Aplicar(this);
        // Default leaves the choice between light and dark to the platform setting.
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Default;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a window and a context here; with any other
        // lifetime nothing is created.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
        {
            var contexto = new Contexto();
            d.MainWindow = new JanelaPrincipal(contexto);
            // On shutdown the context saves the settings and stops the background services, so a
            // close from the title bar or the system ends them too.
            d.ShutdownRequested += (_, _) => contexto.Encerrar();
        }
        base.OnFrameworkInitializationCompleted();
    }
}

/// <summary>Estado compartilhado do programa: configurações, API, sincronização e os caches de trabalho.
/// Entregue às telas na construção, como um contêiner de serviços.</summary>
public sealed class Contexto
{
    /// <summary>
    /// Loaded in the constructor before any service is built, because the services' delegates read
    /// it from their first call.
    /// </summary>
    public Configuracoes Config { get; }
    public RepositorioLocal Repositorio { get; } = new();
    public GalraRio.Nucleo.Cidades Cidades { get; } = new();
    public AtivacaoEvvoTro Ativacao { get; } = new("venusocr", "VOC");
    public LicencaEvvoTro? Licenca { get; set; }
    /// <summary>
    /// Case-insensitive, so a profile stored as "master" counts as well.
    /// </summary>
    public bool EhMaster => string.Equals(Config.UsuarioPerfil, "MASTER", StringComparison.OrdinalIgnoreCase);
    public bool TemGanhos
    {
        get
        {
            // The profile is upper-cased before the match. "OFICIAL", "ESCREVENTE" and the empty
            // profile get no earnings, and every other profile does. For example "revisor" becomes
            // "REVISOR" and gives true, while "oficial" gives false.
            var p = Config.UsuarioPerfil.ToUpperInvariant();
            return p is not ("OFICIAL" or "ESCREVENTE" or "");
        }
    }
    /// <summary>Carga com XML: só Admin e Master.</summary>
    public bool PodeCargaXml
    {
        get
        {
            // Same upper-casing as TemGanhos, so "admin" and "Admin" both pass; any other profile,
            // including an empty one, gives false.
            var p = Config.UsuarioPerfil.ToUpperInvariant();
            return p is "ADMIN" or "MASTER";
        }
    }
    public Contexto()
    {
        // The settings come first; everything built below reads them, directly or through a
        // delegate.
        Config = Configuracoes.Carregar();
        Log.Limpar();
        Cidades.CarregarDoDisco();
        Repositorio.LimparRemocoesPendentes();
        // The services get delegates instead of values: each call reads the current Api and ids,
        // so a new token or cartório applies without rebuilding them. Automatico is copied only
        // once here, so a later change to the setting has to be copied again by whoever changes
        // it.
        Sync = new ServicoSincronizacao(() => Api, Repositorio,
            () => (Config.UsuarioId, Config.CartorioId)) { Automatico = Config.SincronizarAutomaticamente };
        // Revision gets the sync service, so its work can go through the same sender as the rest.
        Revisao = new ServicoRevisao(() => Api, Config, Repositorio, Sync);
        Edicao = new ServicoEdicao(Repositorio, Sync);
        Cadastro = new ServicoCadastro(() => Api, new ProcessadorSkia(), new RepositorioCadastros());
        Painel = new ApiPainel(() => Api, () => Config.CartorioId);
        PainelLocal = new ServicoPainel(() => Api, () => (Config.UsuarioId, Config.CartorioId, Config.UsuarioNome ?? ""));
        Extracao = new ServicoExtracao(() => Api, () => Config.CartorioId);
        // The queue is built from Cadastro, so Cadastro must exist first; the order of these
        // assignments matters.
        Fila = new FilaCadastros(Cadastro, () => (Config.UsuarioId, Config.CartorioId));
    }
    public ServicoSincronizacao Sync { get; }
    public ServicoRevisao Revisao { get; }
    public ServicoEdicao Edicao { get; }
    public ServicoCadastro Cadastro { get; }
    public FilaCadastros Fila { get; }
    public ApiPainel Painel { get; }
    public ServicoPainel PainelLocal { get; }
    public ServicoExtracao Extracao { get; }

    /// <summary>
    /// The cached client, rebuilt by Api whenever the server or token it was made with no longer
    /// matches the settings.
    /// </summary>
    private ApiVenus? _api;
    public ApiVenus Api
    {
        get
        {
            var servidor = ApiVenus.NormalizarServidor(Config.Servidor);
            // A login or logout changes Config.Token, so the next read builds a client with the
            // new token. While nothing changes, every caller shares one instance.
            if (_api == null || _api.Servidor != servidor || _api.Token != Config.Token)
                _api = new ApiVenus(servidor, Config.Token);
            return _api;
        }
    }

    /// <summary>
    /// Copies the session into the settings and saves them once at the end.
    /// </summary>
    public void AplicarLogin(SessaoLogin s, string email)
    {
        Config.Token = s.Token;
        Config.UsuarioId = s.UsuarioId;
        Config.UsuarioNome = s.Nome;
        Config.UsuarioPerfil = s.Perfil;
        Config.PodeCadastrar = s.PodeCadastrar;
        Config.UltimoEmail = email;
        Config.Cartorios = s.Cartorios;
        // The current cartório stays only if it is still in the list. Otherwise a sole cartório is
        // picked, and anything else gives 0. Example: list {3, 7} with current 3 keeps 3, with
        // current 5 gives 0, and list {7} with current 5 gives 7. An empty list also ends at 0.
        if (s.Cartorios.All(c => c.Id != Config.CartorioId)) Config.CartorioId = s.Cartorios.Count == 1 ? s.Cartorios[0].Id : 0;
        Config.Salvar();
    }

    public async Task SairAsync()
    {
        // Background work stops before the logout call, so nothing sends with a token that is
        // about to end.
        Sync.Parar(); Fila.Parar(); Extracao.PararTodas(); PainelLocal.Parar();
        // If the logout call throws, Config.Sair is never reached and the credentials stay; the
        // main window then restarts the sync and the queue.
        await Api.LogoutAsync();
        Config.Sair();
    }

    public void Encerrar()
    {
        // A failed save is swallowed so the services below still stop during shutdown.
        try { Config.Salvar(); } catch { }
        Sync.Parar(); Fila.Parar(); Extracao.PararTodas(); PainelLocal.Parar();
    }
}

public static class Dialogo
{
    /// <summary>
    /// The width is fixed, the height follows the content, and the window centres on its owner and
    /// stays out of the taskbar.
    /// </summary>
    private static Window CriarJanela(string titulo, double largura = 460)
    {
        var w = new Window
        {
            Title = titulo,
            Width = largura,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        w.Recurso(Window.BackgroundProperty, "Painel");
        return w;
    }

    /// <summary>Diálogo modal. Retorna o índice do botão escolhido, ou -1 se a janela for fechada sem escolha.</summary>
    public static async Task<int> Escolher(Window dono, string titulo, string texto, string tipo, params (string Texto, string? Estilo)[] botoes)
    {
        // Width estimate for the footer: about 8.2 px per character plus 44 px per button, plus 60
        // px, clamped to 460–720. Example: "Fechar" and "Ver envios" give 93.2 + 126 + 60 = 279.2,
        // which clamps to 460.
        double espacoBotoes = botoes.Sum(b => b.Texto.Length * 8.2 + 44) + 60;
        var w = CriarJanela(titulo, Math.Clamp(espacoBotoes, 460, 720));
        // Stays -1 unless a button is clicked; Escape and the title-bar close both leave it there.
        int resultado = -1;
        // Any unknown tipo, "info" included, falls back to the "i" mark in Tema.Marca.
        var (icone, cor) = tipo switch { "perigo" => ("✖", Tema.Perigo), "aviso" => ("!", Tema.Aviso), "sucesso" => ("✓", Tema.Sucesso), _ => ("i", Tema.Marca) };
        var marca = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(20), Background = cor, Child = Ui.Texto(icone, 20, FontWeight.Bold, Brushes.White), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
        ((TextBlock)marca.Child!).HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        var rodape = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        for (int i = 0; i < botoes.Length; i++)
        {
            // A fresh copy per pass, so each button's lambda keeps its own index instead of the
            // loop's final value.
            int indice = i;
            var b = Ui.Botao(botoes[i].Texto, () => { resultado = indice; w.Close(); }, botoes[i].Estilo);
            b.MinWidth = 90;
            b.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            b.Margin = new Thickness(8, 8, 0, 0);
            rodape.Children.Add(b);
        }
        var grade = Ui.Grade("Auto,*", "Auto,Auto");
        grade.Margin = new Thickness(22, 20, 22, 18);
        grade.Children.Add(Ui.Em(marca, 0, 0, 1));
        var corpo = Ui.Coluna(6, Ui.Titulo(titulo, 16), Ui.Texto(texto, 13, quebra: TextWrapping.Wrap));
        corpo.Margin = new Thickness(14, 0, 0, 0);
        grade.Children.Add(Ui.Em(corpo, 1, 0, 1));
        rodape.Margin = new Thickness(0, 10, 0, 0);
        grade.Children.Add(Ui.Em(rodape, 0, 1, 2));
        w.Content = grade;
        w.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) w.Close(); };
        // Awaiting the modal means resultado is read only after the window has closed.
        await w.ShowDialog(dono);
        return resultado;
    }

    public static Task Mensagem(Window dono, string titulo, string texto, string tipo = "info")
        => Escolher(dono, titulo, texto, tipo, ("OK", "primario"));

    public static async Task<bool> Confirmar(Window dono, string titulo, string texto, string sim = "Sim", string nao = "Cancelar", bool perigo = false)
        => await Escolher(dono, titulo, texto, perigo ? "perigo" : "aviso", (nao, null), (sim, perigo ? "perigo" : "primario")) == 1;

    /// <summary>Mensagem de erro traduzida: distingue falta de conexão de uma recusa do servidor.</summary>
    public static Task Erro(Window dono, Exception e)
        => Mensagem(dono, e is ErroApi { SemConexao: true } ? "Sem conexão" : "Não foi possível concluir", e.Message, "perigo");
}

/// <summary>Janela de progresso para operações lentas.</summary>
public sealed class JanelaProgresso : Window
{
    /// <summary>
    /// Cancelled both by the button and by closing the window. The caller passes its token to the
    /// work it shows, so a close from the title bar stops that work the same way.
    /// </summary>
    public CancellationTokenSource Cancelamento { get; } = new();
    private readonly TextBlock _etapa;
    private readonly TextBlock _detalhe;
    private readonly ProgressBar _barra;

    public JanelaProgresso(string titulo, bool podeCancelar = true)
    {
        _etapa = Ui.Texto("", 13, FontWeight.SemiBold, quebra: TextWrapping.Wrap);
        _detalhe = Ui.Secundario("", 12);
        // Starts indeterminate with a placeholder maximum until Atualizar or Bytes learns a total.
        _barra = new ProgressBar { Minimum = 0, Maximum = 1, IsIndeterminate = true, Height = 8 };

        Title = titulo;
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        this.Recurso(BackgroundProperty, "Painel");

        var cancelar = Ui.Botao("Cancelar", () => Cancelamento.Cancel());
        cancelar.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        // With the button hidden, closing the window still cancels through the Closing handler.
        cancelar.IsVisible = podeCancelar;

        var coluna = Ui.Coluna(10, Ui.Titulo(titulo, 16), _etapa, _barra, _detalhe, cancelar);
        coluna.Margin = new Thickness(22);
        Content = coluna;
        Closing += (_, _) => Cancelamento.Cancel();
    }

    public void Atualizar(ProgressoDownload p)
    {
        _etapa.Text = p.Etapa;
        // A total of 0 means the count is not known yet; the bar then spins and the detail is
        // cleared. Example: Feitos 12 and Total 40 put the bar at 12 of 40 and show "12 de 40
        // imagem(ns)" with the bytes so far.
        if (p.Total > 0)
        {
            _barra.IsIndeterminate = false;
            _barra.Maximum = p.Total;
            _barra.Value = p.Feitos;
            _detalhe.Text = $"{p.Feitos} de {p.Total} imagem(ns) · {Ui.Tamanho(p.Bytes)}";
        }
        else { _barra.IsIndeterminate = true; _detalhe.Text = ""; }
    }

    /// <summary>Progresso de bytes, para downloads com tamanho conhecido antecipadamente.</summary>
    public void Bytes(string etapa, long baixados, long total)
    {
        _etapa.Text = etapa;
        // An unknown length (total 0 or less) keeps the bar indeterminate and shows only the bytes
        // received. Otherwise the percentage is rounded to a whole number: 5 MB of 20 MB shows
        // 25%.
        if (total > 0)
        {
            _barra.IsIndeterminate = false;
            _barra.Maximum = total;
            _barra.Value = baixados;
            _detalhe.Text = $"{Ui.Tamanho(baixados)} de {Ui.Tamanho(total)} · {100.0 * baixados / total:0}%";
        }
        else { _barra.IsIndeterminate = true; _detalhe.Text = Ui.Tamanho(baixados); }
    }

    /// <summary>Troca o texto da etapa e deixa a barra indeterminada, sem detalhe.</summary>
    public void Etapa(string texto) { _etapa.Text = texto; _barra.IsIndeterminate = true; _detalhe.Text = ""; }
}
