using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalraRio.Nucleo;
using GalraRio.Telas;

namespace GalraRio;

/// <summary>
/// A janela do programa: confere a licença ao abrir, leva ao login ou ao sistema e troca as telas
/// na área de conteúdo. A barra do topo dá acesso ao que as telas não alcançam (painel, ganhos,
/// envios, configurações, sobre, trocar cartório e sair) e mostra o andamento do envio.
/// </summary>
public sealed class JanelaPrincipal : Window
{
    public Contexto Ctx { get; }

    private readonly ContentControl _conteudo = new();
    private readonly Border _barra;
    private readonly TextBlock _cartorio = Ui.Texto("", 13, FontWeight.SemiBold, quebra: TextWrapping.NoWrap);
    private readonly TextBlock _usuario = Ui.Secundario("", 12);
    private readonly TextBlock _sync = Ui.Secundario("", 12);
    private readonly Button _envios;
    private readonly Button _painel;
    private readonly Button _ganhos;
    private readonly MenuItem _trocarCartorio;
    private Control? _tela;
    private string _assinaturaFila = "";
    private bool _enviandoAgora;
    private bool _sessaoAviso;

    public JanelaPrincipal(Contexto contexto)
    {
        Ctx = contexto;
        Title = AppInfo.Nome;
        Width = 1280; Height = 820; MinWidth = 900; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        this.Recurso(BackgroundProperty, "Fundo");

        _envios = Ui.BotaoIcone(Icones.Enviar, "Envios", () => _ = new JanelaFila(Ctx).ShowDialog(this), "fantasma",
            "Livros sendo preparados e enviados em segundo plano");
        _painel = Ui.BotaoIcone(Icones.Painel, "Painel", () => MostrarTela(new Telas.Painel.TelaPainel(this)), "fantasma",
            "Painel do cartório: revisores, pagamentos, cobranças e relatórios");
        _ganhos = Ui.BotaoIcone(Icones.Carteira, "Meus ganhos", () => MostrarTela(new Telas.Ganhos.TelaGanhos(this)), "fantasma");
        var livros = Ui.BotaoIcone(Icones.Livro, "Livros", MostrarLivros, "fantasma");

        _trocarCartorio = new MenuItem { Header = "Trocar cartório" };
        _trocarCartorio.Click += (_, _) => { PararServicos(); MostrarLogin(sessao: true); };
        var configuracoes = new MenuItem { Header = "Configurações" };
        configuracoes.Click += async (_, _) =>
        {
            await new JanelaConfiguracoes(Ctx).ShowDialog(this);
            // The window only saves the flag; the running sync takes it from here.
            Ctx.Sync.Automatico = Ctx.Config.SincronizarAutomaticamente;
            if (Ctx.Sync.Automatico) Ctx.Sync.Solicitar();
        };
        var sobre = new MenuItem { Header = "Sobre" };
        sobre.Click += (_, _) => _ = new JanelaSobre(this).ShowDialog(this);
        var sair = new MenuItem { Header = "Sair" };
        sair.Click += async (_, _) => await SairAsync();
        var menu = Ui.BotaoIcone(Icones.Menu, "", () => { }, "fantasma", "Mais opções");
        menu.Flyout = new MenuFlyout { ItemsSource = new object[] { configuracoes, sobre, _trocarCartorio, new Separator(), sair } };

        var marca = Ui.Linha(10, Icones.Selo(Icones.Livro, Tema.CorMarca, 30), Ui.Coluna(0, _cartorio, _usuario));
        var acoes = Ui.Linha(4, _sync, livros, _envios, _ganhos, _painel, menu);
        _sync.Margin = new Thickness(0, 0, 10, 0);
        var grade = Ui.Grade("*,Auto");
        grade.Children.Add(Ui.Em(marca, 0));
        grade.Children.Add(Ui.Em(acoes, 1));
        _barra = new Border { Child = grade, Padding = new Thickness(16, 8), BorderThickness = new Thickness(0, 0, 0, 1), IsVisible = false }
            .Recurso(Border.BackgroundProperty, "Lateral").Recurso(Border.BorderBrushProperty, "Borda");

        var raiz = new DockPanel();
        DockPanel.SetDock(_barra, Dock.Top);
        raiz.Children.Add(_barra);
        raiz.Children.Add(_conteudo);
        Content = raiz;
        var espera = Ui.Secundario("Conferindo a licença…", 14);
        espera.HorizontalAlignment = HorizontalAlignment.Center;
        _conteudo.Content = espera;

        // Core events come from worker threads: everything is posted to the UI thread.
        Ctx.Sync.SituacaoMudou += s => Dispatcher.UIThread.Post(() => AoMudarSync(s));
        Ctx.Sync.SessaoExpirada += m => Dispatcher.UIThread.Post(async () => await SessaoExpiradaAsync(m));
        Ctx.Sync.ReservaPerdida += (l, m) => Dispatcher.UIThread.Post(async () =>
        {
            AoMudarSync(Ctx.Sync.Situacao());
            if (!IsVisible) return;
            await Dialogo.Mensagem(this, "Reserva perdida", $"{l.Titulo}: {m}", "aviso");
        });
        Ctx.Fila.Mudou += () => Dispatcher.UIThread.Post(AoMudarFila);
        Ctx.Fila.Falhou += i => Dispatcher.UIThread.Post(async () =>
        {
            // A notice that arrives after the window closed has no one to show it to.
            if (!IsVisible) return;
            if (await Dialogo.Escolher(this, "Envio parou", $"{i.Titulo}: {i.Mensagem}", "perigo",
                    ("Fechar", null), ("Ver envios", "primario")) == 1)
                await new JanelaFila(Ctx).ShowDialog(this);
        });
        Ctx.Fila.Concluido += i => Dispatcher.UIThread.Post(async () =>
        {
            if (_tela is TelaLivros t) await t.CarregarAsync();
            var r = i.Resultado;
            if (!IsVisible) return;
            await Dialogo.Mensagem(this, "Livro enviado",
                r is null ? i.Titulo : $"{i.Titulo}: {r.Paginas} página(s) e {r.TermosCriados} termo(s) no Vênus.", "sucesso");
        });
        // Tunnelling, so a focused TextBox does not swallow PageUp/PageDown before the review sees them.
        AddHandler(KeyDownEvent, (_, e) => { if (_tela is TelaRevisao r) r.Teclar(e); }, RoutingStrategies.Tunnel);
        Opened += async (_, _) => await IniciarAsync();
    }

    /// <summary>A licença é conferida a cada abertura; sem licença válida, só a ativação.</summary>
    private async Task IniciarAsync()
    {
        var r = await Ctx.Ativacao.RevalidarAsync();
        if (!r.Valida)
        {
            MostrarAtivacao(r.Situacao == SituacaoLicenca.SemLicenca ? "" : r.Mensagem);
            return;
        }
        Ctx.Licenca = r.Licenca;
        if (!Ctx.Config.Logado) MostrarLogin();
        else if (Ctx.Config.CartorioAtual is null) MostrarLogin(sessao: true);
        else EntrarNoSistema();
    }

    private void MostrarTela(Control tela, bool navegacao = true)
    {
        _tela = tela;
        _conteudo.Content = tela;
        _barra.IsVisible = navegacao;
        if (navegacao) AtualizarBarra();
    }

    public void MostrarAtivacao(string mensagem = "")
    {
        PararServicos();
        MostrarTela(new TelaAtivacao(this, mensagem), navegacao: false);
    }

    /// <summary>
    /// A tela de login. Sem <paramref name="sessao"/>, a sessão acabou (expirou ou a pessoa saiu):
    /// o token é esquecido e o trabalho em segundo plano para. Com <paramref name="sessao"/>, a
    /// pessoa continua logada e só escolhe o cartório.
    /// </summary>
    public void MostrarLogin(bool sessao = false)
    {
        PararServicos();
        if (!sessao && Ctx.Config.Token.Length > 0)
        {
            Ctx.Config.Token = "";
            Ctx.Config.Salvar();
        }
        MostrarTela(new TelaLogin(this, escolherCartorio: sessao), navegacao: false);
    }

    /// <summary>Com licença, login e cartório: liga o trabalho em segundo plano e abre os livros.</summary>
    public void EntrarNoSistema()
    {
        _sessaoAviso = false;
        Ctx.Sync.Automatico = Ctx.Config.SincronizarAutomaticamente;
        Ctx.Sync.Iniciar();
        Ctx.Fila.Iniciar();
        _ = Ctx.Cidades.AtualizarSeNecessarioAsync(Ctx.Api);
        MostrarLivros();
        _ = VerificarAtualizacaoAsync();
    }

    public void MostrarLivros() => MostrarTela(new TelaLivros(this));

    public void MostrarRevisao(LivroLocal livro) => MostrarTela(new TelaRevisao(this, livro));

    public void MostrarCarga() => MostrarTela(new Telas.Carga.TelaCarga(this));

    /// <summary>Envia já o que está guardado neste computador, mesmo com o envio automático desligado.</summary>
    public async Task EnviarAgoraAsync()
    {
        if (_enviandoAgora) return;
        _enviandoAgora = true;
        Cursor = new Cursor(StandardCursorType.Wait);
        try
        {
            await Ctx.Sync.SincronizarTudoAsync();
            var s = Ctx.Sync.Situacao();
            AoMudarSync(s);
            if (!Ctx.Config.Logado) return;   // the session expired while sending
            var ok = s is { Pendentes: 0, Conflitos: 0, Erros: 0 };
            var texto = s.Texto() + (ok || string.IsNullOrEmpty(s.Mensagem) ? "" : "\n" + s.Mensagem);
            await Dialogo.Mensagem(this, ok ? "Envio concluído" : "Envio", texto, ok ? "sucesso" : "aviso");
        }
        finally
        {
            Cursor = Cursor.Default;
            _enviandoAgora = false;
        }
    }

    /// <summary>Abre um endereço, uma pasta ou um arquivo com o programa padrão do sistema. Nunca lança.</summary>
    public static void AbrirNoSistema(string alvo)
    {
        try
        {
            var psi = OperatingSystem.IsWindows() ? new ProcessStartInfo(alvo) { UseShellExecute = true }
                : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { UseShellExecute = false };
            if (!OperatingSystem.IsWindows()) psi.ArgumentList.Add(alvo);
            Process.Start(psi);
        }
        catch (Exception e) { Log.Escrever("abrir", $"{alvo}: {e.Message}"); }
    }

    // ------------------------------------------------------------------ barra e eventos

    private void AtualizarBarra()
    {
        var cfg = Ctx.Config;
        _cartorio.Text = cfg.CartorioAtual?.Nome ?? AppInfo.Nome;
        _usuario.Text = $"{cfg.UsuarioNome} · {Papeis.Nome(cfg.UsuarioPerfil)}";
        _painel.IsVisible = Papeis.EhMaster(cfg.UsuarioPerfil);
        _ganhos.IsVisible = Ctx.TemGanhos;
        _trocarCartorio.IsVisible = cfg.Cartorios.Count > 1;
        _sync.Text = Ctx.Sync.Situacao().Texto();
        AtualizarEnvios();
    }

    private void AtualizarEnvios()
    {
        var ativos = Ctx.Fila.Ativos;
        _envios.IsVisible = ativos > 0 || Ctx.Fila.Itens.Count > 0;
        ((TextBlock)((StackPanel)_envios.Content!).Children[1]).Text = ativos > 0 ? $"Envios ({ativos})" : "Envios";
    }

    private void AoMudarSync(SituacaoSync s)
    {
        _sync.Text = s.Texto();
        if (_tela is TelaLivros livros) livros.AtualizarSituacaoLocal();
        else if (_tela is TelaRevisao revisao) revisao.AtualizarEstadoSync();
    }

    private void AoMudarFila()
    {
        var assinatura = string.Join(",", Ctx.Fila.Itens.Select(i => $"{i.Id}:{i.Fase}"));
        var fasesMudaram = assinatura != _assinaturaFila;
        _assinaturaFila = assinatura;
        AtualizarEnvios();
        if (_tela is TelaLivros livros) livros.AtualizarFila(fasesMudaram);
    }

    /// <summary>O Vênus recusou o token (401): de volta ao login, uma vez só mesmo que vários livros avisem.</summary>
    private async Task SessaoExpiradaAsync(string mensagem)
    {
        if (_sessaoAviso || !Ctx.Config.Logado || !IsVisible) return;
        _sessaoAviso = true;
        PararServicos();
        Ctx.Config.Token = "";
        Ctx.Config.Salvar();
        await Dialogo.Mensagem(this, "Entre novamente", mensagem, "aviso");
        MostrarLogin();
    }

    private async Task SairAsync()
    {
        try
        {
            await Ctx.SairAsync();
            MostrarLogin();
        }
        catch (ErroApi e)
        {
            // The logout call failed: the credentials stay, and so does the work in the background.
            Ctx.Sync.Iniciar();
            Ctx.Fila.Iniciar();
            await Dialogo.Erro(this, e);
        }
    }

    private void PararServicos()
    {
        Ctx.Sync.Parar();
        Ctx.Fila.Parar();
        Ctx.Extracao.PararTodas();
        Ctx.PainelLocal.Parar();
    }

    /// <summary>
    /// Procura uma versão nova em segundo plano; havendo, pergunta, baixa (com o SHA-256 conferido),
    /// deixa o instalador pronto para rodar e fecha o programa.
    /// </summary>
    private async Task VerificarAtualizacaoAsync()
    {
        var atualizador = new Atualizador();
        var nova = await atualizador.VerificarAsync();
        if (nova is null) return;
        if (!await Dialogo.Confirmar(this, "Versão nova", $"A versão {nova.Versao} do {AppInfo.Nome} está disponível. Atualizar agora?",
                "Atualizar", "Depois")) return;
        var progresso = new JanelaProgresso("Baixando a atualização");
        _ = progresso.ShowDialog(this);
        try
        {
            var arquivo = await atualizador.BaixarAsync(nova, Atualizador.PastaDownloads(),
                new Progress<(long Lidos, long Total)>(p => progresso.Bytes("Baixando…", p.Lidos, p.Total)),
                progresso.Cancelamento.Token);
            progresso.Close();
            if (OperatingSystem.IsWindows()) Atualizador.InstalarWindows(arquivo, Environment.ProcessPath!);
            else Atualizador.InstalarUnix(arquivo, nova.Versao);
            (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        }
        catch (OperationCanceledException) { progresso.Close(); }
        catch (Exception e)
        {
            progresso.Close();
            await Dialogo.Erro(this, e);
        }
    }
}
