/*
 * Lists the books of the current office for one of the book types, merges them with local copies
 * and local registration drafts, and lets the user download, open, update, return, remove, extract
 * or register books. The constructor builds the fixed layout once. Renderizar rebuilds the side
 * menu, indicators, filter chips and cards from three sources: the server list in _servidor
 * (possibly read from the cache), the local repository summaries and the drafts in _cadastros.
 * CarregarAsync fetches the server list and falls back to the cache or to local copies only. While
 * the control is attached, a timer coalesces extraction events into renders and polls the server
 * only when a server job is running. Static _tipo and _filtro keep the chosen type and filter
 * across instances, and most card actions open a dialog and reload afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using GalraRio.Nucleo;
using GalraRio.Telas.Extracao;

namespace GalraRio.Telas;

/// <summary>
/// Gerenciador de Livros: lista os livros do cartório atual, mostra o progresso de cada um e permite
/// baixar para revisar sem internet, abrir a revisão e cadastrar um livro novo.
/// </summary>
public sealed class TelaLivros : UserControl
{
    /// <summary>
    /// Host window, used as the owner of every dialog and for navigation to review, login and the
    /// XML load screen.
    /// </summary>
    private readonly JanelaPrincipal _janela;
    /// <summary>
    /// Shared context taken from the window; configuration, API, repositories, send queue and
    /// extraction service are all reached through it.
    /// </summary>
    private readonly Contexto _ctx;

    private readonly Grid _raiz;
    private readonly Border _lateral;
    /// <summary>
    /// Sidebar sections: book types, local items and export; the first two are refilled by
    /// AtualizarLateral on each render.
    /// </summary>
    private readonly StackPanel _menuTipos, _menuLocal, _menuExportacao;
    /// <summary>
    /// Connection status card docked at the bottom of the sidebar; its child is replaced on every
    /// AtualizarLateral.
    /// </summary>
    private readonly Border _cartaoConexao;
    /// <summary>
    /// Horizontal copy of the type menu, shown instead of the sidebar in compact mode.
    /// </summary>
    private readonly StackPanel _abasCompactas;
    private readonly TextBlock _titulo, _subtitulo;
    private readonly TextBox _busca;
    private readonly UniformGrid _indicadores;
    private readonly StackPanel _chips;
    private readonly UniformGrid _cartoes;
    private readonly ContentControl _vazio;
    private readonly Border _faixaOffline;
    private readonly ProgressBar _carregando;
    private readonly Grid _topo;
    private readonly Button _novoLivro;

    /// <summary>Livros do servidor deste cartório, ou null enquanto não carregou a primeira vez.</summary>
    private List<LivroServidor>? _servidor;
    /// <summary>
    /// Local drafts of the current user and office, reloaded on each Renderizar; set to an empty
    /// list if listing them throws.
    /// </summary>
    private List<CadastroLocal> _cadastros = new();
    /// <summary>
    /// Signature of the local summaries at the last Renderizar; AtualizarSituacaoLocal compares
    /// against it to choose a full render or only a sidebar refresh.
    /// </summary>
    private string _assinaturaLocal = "";

    /// <summary>
    /// Layout mode last applied; starts false, which matches the 240 px sidebar column set in the
    /// constructor.
    /// </summary>
    private bool _compacto;

    /// <summary>
    /// Ticks every 1.5 s while the control is in the visual tree; started on attach and stopped on
    /// detach.
    /// </summary>
    private readonly Avalonia.Threading.DispatcherTimer _timerExtracao = new() { Interval = TimeSpan.FromSeconds(1.5) };
    /// <summary>
    /// Set by the extraction change handler and cleared by the timer tick; volatile so the tick
    /// always reads the latest write whatever thread raised the event.
    /// </summary>
    private volatile bool _extracaoMudou;
    /// <summary>
    /// Tick counter; only every seventh tick may query the server.
    /// </summary>
    private int _ticks;

    /// <summary>A lista em _servidor veio do cache local, não do Vênus.</summary>
    private bool _doCache;

    /// <summary>
    /// Progress controls of each draft card, keyed by draft Id, so AtualizarFila can update bars
    /// and texts without rebuilding the cards; cleared and refilled on every render.
    /// </summary>
    private readonly Dictionary<string, (ProgressBar Barra, TextBlock Texto, TextBlock Pct)> _progressoCadastros = new();

    // Tipo e filtro ficam guardados entre aberturas da tela.
    private static string _tipo = TiposLivro.Nascimento;
    /// <summary>
    /// One of the keys in Filtros, or "cadastros" when the drafts chip or menu item is chosen.
    /// </summary>
    private static string _filtro = "todos";

    /// <summary>
    /// Key and label of each fixed filter chip; the key is what Filtrar switches on.
    /// </summary>
    private static readonly (string, string)[] Filtros =
    {
        ("todos", "Todos"),
        ("disponiveis", "Disponíveis"),
        ("baixados", "Neste computador"),
        ("outros", "Com outros revisores"),
        ("concluidos", "Concluídos")
    };

    /// <summary>
    /// Builds the layout once and wires load, resize, timer and extraction events; the data-driven
    /// parts are filled later by Renderizar.
    /// </summary>
    public TelaLivros(JanelaPrincipal janela)
    {
        _janela = janela;
        _ctx = janela.Ctx;
        // Two columns: the 240 px sidebar and the content; AjustarLayout collapses the first to 0
        // in compact mode.
        _raiz = new Grid { ColumnDefinitions = new ColumnDefinitions("240,*") };

        _lateral = new Border();
        _menuTipos = new StackPanel { Spacing = 4 };
        _menuLocal = new StackPanel { Spacing = 4 };
        _menuExportacao = new StackPanel { Spacing = 4 };
        _cartaoConexao = new Border();
        _abasCompactas = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Must run after the menu panels and the connection card are created, since it places them
        // in the sidebar.
        MontarLateral();

        _titulo = Ui.Titulo("", 24);
        _subtitulo = Ui.Secundario("", 13);

        _busca = new TextBox { Watermark = "Buscar por número, ano ou descrição…", MinWidth = 220 };
        _busca.InnerLeftContent = new Border {
            Padding = new Thickness(10, 0, 0, 0),
            Child = Icones.Criar(Icones.Busca, 16, null, 2)
        };
        // Every keystroke rebuilds the whole screen with the new search text applied.
        _busca.TextChanged += (_, _) => Renderizar();
        // Manual refresh does a full load, with loading bar and error dialogs.
        var atualizar = Ui.BotaoIcone(Icones.Atualizar, "Atualizar", async () => await CarregarAsync(), null,
            "Busca a lista de livros no Vênus");
        _novoLivro = Ui.BotaoIcone(Icones.Mais, "Novo livro", async () => await NovoLivroAsync(), "primario",
            "Cadastra um livro no Vênus a partir de PDF ou imagens (só administradores)");
        // Hidden until Renderizar reads PodeCadastrar from the configuration.
        _novoLivro.IsVisible = false;

        _topo = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        _topo.Children.Add(Ui.Em(Ui.Coluna(2, _titulo, _subtitulo), 0));
        var linhaBusca = Ui.Linha(8, _busca, atualizar, _novoLivro);
        linhaBusca.VerticalAlignment = VerticalAlignment.Center;
        // AjustarLayout expects this row as the second child of _topo and as a StackPanel, so it
        // can move it under the title on narrow widths.
        _topo.Children.Add(Ui.Em(linhaBusca, 1, 0, 1));

        _faixaOffline = Ui.Faixa(
            "Sem conexão com o Vênus. Mostrando os livros baixados neste computador — a revisão continua normalmente e tudo é enviado quando a conexão voltar.",
            "aviso");
        // Shown only by CarregarAsync when the API reports no connection.
        _faixaOffline.IsVisible = false;

        _indicadores = new UniformGrid { Columns = 4 };
        _chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        _cartoes = new UniformGrid { Columns = 3 };
        _vazio = new ContentControl();
        // Indeterminate bar visible during CarregarAsync; its visibility also feeds the connection
        // card and the empty-state text.
        _carregando = new ProgressBar { IsIndeterminate = true, Height = 3, IsVisible = false };

        var chipsScroll = new ScrollViewer {
            Content = _chips, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        // Content column top to bottom: compact tabs, header, loading bar, offline banner,
        // indicators, filter chips, cards and the empty state.
        var coluna = Ui.Coluna(18, _abasCompactas, _topo, _carregando, _faixaOffline, _indicadores, chipsScroll, _cartoes, _vazio);
        coluna.Margin = new Thickness(28, 22, 28, 28);
        // As abas horizontais só aparecem no modo compacto.
        _abasCompactas.IsVisible = false;

        var conteudoScroll = new ScrollViewer { Content = coluna, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };

        _raiz.Children.Add(Ui.Em(_lateral, 0));
        _raiz.Children.Add(Ui.Em(conteudoScroll, 1));
        Content = _raiz;

        // Any resize recomputes compact mode, card columns and header layout.
        SizeChanged += (_, _) => AjustarLayout();
        // Each attach starts a full load, so the list is refreshed whenever the screen is shown
        // again.
        AttachedToVisualTree += async (_, _) => await CarregarAsync();

        // Extração (IA): o estado dela não vem na lista do Vênus — atualizamos só a parte de lá.
        void aoMudarExtracao(int _) => _extracaoMudou = true;

        // A finished extraction changes server-side state, so the list is fetched again; the work
        // is posted to the UI thread before touching controls.
        void aoTerminar(ServicoExtracao.Execucao _) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(async () => await RecarregarSilenciosoAsync());

        // Both handlers are removed in the detach handler below.
        _ctx.Extracao.Mudou += aoMudarExtracao;
        _ctx.Extracao.Terminou += aoTerminar;

        // Enquanto a tela está aberta: a cada ~1,5 s mostra o trabalho local; e, de vez em quando (7 × 1,5 s = ~10 s),
        // consulta o Vênus — mas só se algum livro tem preparo no SERVIDOR em andamento, para não martelar a rede à toa.
        _timerExtracao.Tick += async (_, _) =>
        {
            // The flag is cleared before rendering, so a change raised during the render is caught
            // on the next tick.
            if (_extracaoMudou) { _extracaoMudou = false; Renderizar(); }

            // Ticks 7, 14, 21 and so on pass this point, which gives a server check about every
            // 10.5 s.
            if (++_ticks % 7 != 0) return;
            // True only if the server list is loaded and at least one book reports an active
            // server job; with no list this is false and nothing is fetched.
            var mapeando = _servidor?.Any(l => l.Extracao?.TrabalhoAtivo ?? false) ?? false;
            if (mapeando) await RecarregarSilenciosoAsync();
        };
        AttachedToVisualTree += (_, _) => _timerExtracao.Start();
        // Stops polling and drops the extraction subscriptions so a screen that has left the tree
        // no longer renders.
        DetachedFromVisualTree += (_, _) =>
        {
            _timerExtracao.Stop();
            _ctx.Extracao.Mudou -= aoMudarExtracao;
            _ctx.Extracao.Terminou -= aoTerminar;
        };
    }

    // Recarrega de forma silenciosa (sem zerar a lista, sem mostrar erro de conexão se já temos dados).
    private async Task RecarregarSilenciosoAsync()
    {
        // Keeps the current list on failure and only logs, so a background refresh never shows a
        // dialog or clears the cards.
        try
        {
            // On success the new list replaces the old one and is written to the cache for later
            // offline starts.
            _servidor = await _ctx.Api.LivrosAsync(_ctx.Config.CartorioId);
            CacheLivrosServidor.Salvar(_ctx.Config.UsuarioId, _ctx.Config.CartorioId, _servidor);
            Renderizar();
        }
        catch (Exception ex) { Log.Escrever("livros", ex.Message); }
    }

    // Extração só para quem pode cadastrar, em livro que existe no Vênus e com a lista do servidor carregada.
    private bool PodeExtrair(ItemLivro i) =>
        _ctx.Config.PodeCadastrar && i.Servidor != null && _servidor != null;

    private async Task ExtrairAsync(LivroServidor livro)
    {
        // Opens the extraction dialog modally for this server book.
        var janela = new JanelaExtracao(_ctx, livro);
        await janela.ShowDialog(_janela);
        // Fetches the list again only if the dialog reports a change; otherwise a render is enough
        // to refresh the local extraction pill.
        if (janela.Alterou) await RecarregarSilenciosoAsync(); else Renderizar();
    }

    /// <summary>Pílula do estado da extração neste livro (ou null se não há nada a fazer/mostrar).</summary>
    private Border? PilulaExtracao(ItemLivro i)
    {
        // Returns null for items the user cannot extract, so PilulaSituacao falls through to its
        // next checks.
        if (!PodeExtrair(i)) return null;

        // Há uma extração feita por este app em andamento?
        var local = _ctx.Extracao.Da(i.Id);
        // An extraction run by this app, still not finished, takes precedence over whatever the
        // server reports.
        if (local != null && !local.Terminou)
        {
            // Progress counters of the local extractor, shown as done of total.
            var p = local.Extrator.Situacao;
            return Ui.Pilula($"Extraindo pelo app · {p.Feitos} de {p.Total}", Color.Parse("#8B5CF6"),
                Icones.Computador);
        }

        // Senão, o estado que veio do Vênus.
        if (i.Servidor?.Extracao is not { } e) return null;

        // Server job, if active: type "mapeamento" is shown as mapping, anything else as
        // extracting, and Fracao 0.42 is printed as 42%.
        if (e.Trabalho is { } tr && tr.Ativo)
        {
                        // The percent uses the 0 format, so fractions are rounded to whole
                        // numbers.
                        return Ui.Pilula($"{(tr.Tipo == "mapeamento" ? "Mapeando" : "Extraindo")} no servidor · {tr.Fracao * 100:0}%",
                Color.Parse("#8B5CF6"), Icones.Computador);
        }

        // Terminou com falhas e não há nada mais a fazer (sem pendentes).
        if (e.Erros > 0 && e.Pendentes == 0)
            return Ui.Pilula($"{e.Erros} termo(s) com erro na IA", Tema.CorPerigo,
                Icones.Alerta);
        // Terms still waiting to be processed by the extraction.
        if (e.AProcessar > 0)
            return Ui.Pilula($"{e.AProcessar} termo(s) a extrair", Tema.CorAviso, Icones.Computador);
        // Nothing to show: no local run, no active job, no final errors and nothing to process.
        return null;
    }

    // ---------- Menu lateral ----------

    /// <summary>Painel lateral. No modo compacto fica oculto e as abas horizontais tomam o lugar dele.</summary>
    private void MontarLateral()
    {
        // Section headers share one style: small semibold text in the secondary text color.
        var tiposTitulo = Ui.Texto("REGISTRO CIVIL", 11, FontWeight.SemiBold, null, TextWrapping.Wrap).Recurso(TextBlock.ForegroundProperty, "TextoSecundario");
        tiposTitulo.Margin = new Thickness(12, 0, 0, 4);
        var localTitulo = Ui.Texto("NESTE COMPUTADOR", 11, FontWeight.SemiBold, null, TextWrapping.Wrap).Recurso(TextBlock.ForegroundProperty, "TextoSecundario");
        localTitulo.Margin = new Thickness(12, 16, 0, 4);

        var conteudoLateral = new DockPanel { Margin = new Thickness(14, 20, 14, 16) };
        // The connection card must be docked before the column is added, so the card sits at the
        // bottom and the column fills the rest.
        DockPanel.SetDock(_cartaoConexao, Dock.Bottom);
        conteudoLateral.Children.Add(_cartaoConexao);

        var exportacaoTitulo = Ui.Texto("EXPORTAÇÃO", 11, FontWeight.SemiBold, null, TextWrapping.Wrap).Recurso(TextBlock.ForegroundProperty, "TextoSecundario");
        exportacaoTitulo.Margin = new Thickness(12, 16, 0, 4);
        _menuExportacao.Children.Add(exportacaoTitulo);
        // The export entry opens the XML load screen through the host window.
        _menuExportacao.Children.Add(ItemMenu(Icones.Arquivo, "Carga XML", null, false,
            () => _janela.MostrarCarga(), Tema.CorMarca));
        // Visibility is set once here, when the sidebar is built.
        _menuExportacao.IsVisible = _ctx.PodeCargaXml;
        conteudoLateral.Children.Add(Ui.Coluna(0, tiposTitulo, _menuTipos, localTitulo, _menuLocal, _menuExportacao));
        _lateral.Child = conteudoLateral;
        _lateral.BorderThickness = new Thickness(0, 0, 1, 0);
        // Background and border come from theme resources, so they follow theme changes.
        _lateral.Recurso(Border.BackgroundProperty, "Lateral").Recurso(Border.BorderBrushProperty, "Borda");
    }

    /// <summary>Item do menu lateral: ícone + nome + contador opcional, com marcador de selecionado.</summary>
    private Button ItemMenu(string? icone, string texto, int? contagem, bool ativo, Action aoClicar, Color? cor = null)
    {
        var grade = Ui.Grade("Auto,*,Auto", "Auto");
        // The icon is colored only for the active item; otherwise it uses the default color.
        grade.Children.Add(Ui.Em(Icones.Criar(icone!, 17, ativo ? new SolidColorBrush(cor ?? Tema.CorMarca) : null, 2), 0));
        // The active item is marked by a semibold label.
        var nome = Ui.Texto(texto, 13.5, peso: ativo ? FontWeight.SemiBold : FontWeight.Normal);
        nome.Margin = new Thickness(11, 0, 0, 0);
        grade.Children.Add(Ui.Em(nome, 1, 0));

        // Null count means no badge; zero still shows a badge with 0.
        if (contagem != null)
        {
            var pilula = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(7, 1),
                Child = Ui.Texto(contagem.Value.ToString(), 11.5, peso: FontWeight.SemiBold) };
            // The active badge uses the brand background with white text; inactive badges use the
            // track resource.
            if (ativo)
            {
                pilula.Background = Tema.Marca;
                ((TextBlock)pilula.Child!).Foreground = Tema.Branco;
            }
            else pilula.Recurso(Border.BackgroundProperty, "Trilho");
            grade.Children.Add(Ui.Em(pilula, 2));
        }

        var botao = new Button
        {
            Content = grade, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12, 9), CornerRadius = new CornerRadius(9)
        };
        // Ghost style keeps menu items flat; only the active one gets the highlight background
        // below.
        botao.Classes.Add("fantasma");
        if (ativo) botao.Recurso(Button.BackgroundProperty, "Realce");
        botao.Click += (_, _) => aoClicar();
        return botao;
    }

    /// <summary>Recria o menu: um item por tipo de livro e um por filtro com a contagem atual.</summary>
    private void AtualizarLateral(List<ResumoLivroLocal> locais)
    {
        // Both the sidebar type list and the compact tabs are rebuilt together, so they always
        // show the same counts and selection.
        _menuTipos.Children.Clear();
        _abasCompactas.Children.Clear();   // no modo compacto, as mesmas opções ficam como abas horizontais
        foreach (var tipo in TiposLivro.Todos)
        {
            var total = ItemLivro.Montar(_servidor, locais, tipo).Count;
            // Clicking a type stores it in the static _tipo, which survives reopening the screen,
            // and rebuilds everything.
            _menuTipos.Children.Add(ItemMenu(Tema.IconeTipo(tipo), TiposLivro.Nome(tipo), total, tipo == _tipo,
                () => { _tipo = tipo; Renderizar(); }, Tema.CorTipo(tipo)));
            var aba = Ui.BotaoIcone(Tema.IconeTipo(tipo), $"{TiposLivro.Nome(tipo)} ({total})",
                () => { _tipo = tipo; Renderizar(); }, tipo == _tipo ? "chip ativo" : "chip");
            _abasCompactas.Children.Add(aba);
        }

        // Local totals cover every downloaded book of the office, regardless of the selected type.
        var baixados = locais.Count;
        var pendentes = locais.Sum(l => l.Pendentes);
        var conflitos = locais.Sum(l => l.Conflitos);
        _menuLocal.Children.Clear();
        _menuLocal.Children.Add(ItemMenu(Icones.Computador, "Livros baixados", baixados, _filtro == "baixados",
            () => { _filtro = _filtro == "baixados" ? "todos" : "baixados"; Renderizar(); }, Tema.CorInfo));
        // Does not filter; it asks the host window to send pending changes now.
        _menuLocal.Children.Add(ItemMenu(Icones.Enviar, "Aguardando envio", pendentes, false,
            async () => await _janela.EnviarAgoraAsync()));
        // The conflicts item appears only when there are conflicts, and it switches to the
        // downloaded-books filter where the conflict pills are visible.
        if (conflitos > 0)
            _menuLocal.Children.Add(ItemMenu(Icones.Alerta, "Conflitos", conflitos, false,
                () => { _filtro = "baixados"; Renderizar(); }, Tema.CorPerigo));
        // Drafts item appears only when there is at least one draft.
        if (_cadastros.Count > 0)
            _menuLocal.Children.Add(ItemMenu(Icones.Mais, "Cadastros a enviar", _cadastros.Count, _filtro == "cadastros",
                () => { _filtro = _filtro == "cadastros" ? "todos" : "cadastros";
                    // When the drafts filter is entered and no draft matches the current type, the
                    // type jumps to the first draft's type so the filter shows at least one card.
                    if (_filtro == "cadastros" && _cadastros.All(c => c.Config.TipoLivro != _tipo)) _tipo = _cadastros[0].Config.TipoLivro;
                    Renderizar(); }, Tema.CorAviso));

        // Connected means the current list came from the server, not from the cache.
        var conectado = _servidor != null && !_doCache;
        // Updating means a load is running while the list is absent or still from the cache, so
        // the card shows a refresh in progress rather than offline.
        var atualizando = _carregando.IsVisible && !conectado;
        var situacao = _ctx.Sync.Situacao();
        // Green when connected, info color while updating, warning color when offline.
        var statusCor = conectado ? Tema.CorSucesso : atualizando ? Tema.CorInfo : Tema.CorAviso;
        _cartaoConexao.Child = Ui.Coluna(6,
            Ui.Linha(8, Icones.Criar(conectado || atualizando
                    ? Icones.Conexao
                    : Icones.SemConexao,
                    18, new SolidColorBrush(statusCor), 2),
                Ui.Texto(conectado ? "Conectado ao Vênus" : atualizando ? "Atualizando do Vênus…" : "Trabalhando offline", 13, FontWeight.SemiBold)),
            Ui.Secundario(situacao.Texto(), 11.5));
        _cartaoConexao.Padding = new Thickness(14, 12);
        _cartaoConexao.CornerRadius = new CornerRadius(12);
        _cartaoConexao.BorderThickness = new Thickness(1);
        _cartaoConexao.Recurso(Border.BackgroundProperty, "Painel");
        _cartaoConexao.Recurso(Border.BorderBrushProperty, "Borda");
    }

    /// <summary>No notebook a janela é estreita: o menu lateral vira abas horizontais e os indicadores ficam em
    /// duas colunas, sem escorregar da tela.</summary>
    private void AjustarLayout()
    {
        // Bounds is 0 before the first layout pass; nothing is adjusted until a real width exists.
        var largura = Bounds.Width;
        if (largura <= 0) return;

        // Below 980 px the sidebar is replaced by the horizontal tabs.
        var compacto = largura < 980;
        // Sidebar, tabs and column widths change only when the mode flips, not on every resize.
        if (compacto != _compacto)
        {
            _compacto = compacto;
            _lateral.IsVisible = !compacto;
            _abasCompactas.IsVisible = compacto;
            _raiz.ColumnDefinitions = new ColumnDefinitions(compacto ? "0,*" : "240,*");
        }

        // Usable width after the sidebar and the 56 px of horizontal margins; for 1200 px this is
        // 1200 - 240 - 56 = 904.
        var area = largura - (compacto ? 0 : 240) - 56;
        // One column per 330 px, at least one; 904 gives 2 columns, while a 600 px compact window
        // (area 544) gives 1.
        _cartoes.Columns = Math.Max(1, (int)(area / 330));
        // Indicators drop to two columns below 620 px of area; 904 keeps 4, 544 uses 2.
        _indicadores.Columns = area < 620 ? 2 : 4;

        // Título, busca e "Atualizar" numa linha só cortam os botões quando sobra pouco espaço: empilha embaixo.
        var emPilha = area < 640;
        // Only acts while the header has its two original children and the second is the search
        // row.
        if (_topo.Children.Count == 2 && _topo.Children[1] is StackPanel linha)
        {
            if (emPilha)
            {
                _topo.ColumnDefinitions = new ColumnDefinitions("*");
                _topo.RowDefinitions = new RowDefinitions("Auto,Auto");
                Grid.SetColumn(linha, 0); Grid.SetRow(linha, 1);
                // A top margin separates the stacked search row from the subtitle.
                linha.Margin = new Thickness(0, 12, 0, 0);
                linha.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
            else
            {
                _topo.ColumnDefinitions = new ColumnDefinitions("*,Auto");
                _topo.RowDefinitions = new RowDefinitions("Auto");
                Grid.SetColumn(linha, 1); Grid.SetRow(linha, 0);
                linha.Margin = new Thickness(0);
                linha.HorizontalAlignment = HorizontalAlignment.Right;
            }
        }
    }

    /// <summary>
    /// Full load: shows the cache at once, fetches from the server, handles offline, expired login
    /// and other API errors, then renders again.
    /// </summary>
    public async Task CarregarAsync()
    {
        // Made visible before the first render so the empty state can say the list is being
        // fetched.
        _carregando.IsVisible = true;

        // Mostra o cache enquanto busca do Vênus, para a tela não começar vazia.
        if (_servidor == null && CacheLivrosServidor.Ler(_ctx.Config.UsuarioId, _ctx.Config.CartorioId) is { } doCache)
        {
            _servidor = doCache;
            _doCache = true;
        }
        // First render with whatever is available: the cache, or just the local copies.
        Renderizar();

        try
        {
            // Replaces any cached list with the live one and clears the cache flag.
            _servidor = await _ctx.Api.LivrosAsync(_ctx.Config.CartorioId);
            _doCache = false;
            CacheLivrosServidor.Salvar(_ctx.Config.UsuarioId, _ctx.Config.CartorioId, _servidor);
            // A successful fetch hides the offline banner shown by an earlier failure.
            _faixaOffline.IsVisible = false;

            // A permissão de cadastrar vem na resposta da lista; guarda para a tela abrir já com a opção certa.
            if (_ctx.Api.PodeCadastrar is { } pode && pode != _ctx.Config.PodeCadastrar)
            {
                _ctx.Config.PodeCadastrar = pode;
                _ctx.Config.Salvar();
            }
        }
        catch (ErroApi ex) when (ex.SemConexao)
        {
            // Sem internet: segue só com o que está neste computador.
            _servidor = null;
            _doCache = false;
            _faixaOffline.IsVisible = true;
        }
        catch (ErroApi ex) when (ex.Codigo == "token_invalido")
        {
            _carregando.IsVisible = false;
            _ctx.Config.Token = "";
            _ctx.Config.Salvar();
            await Dialogo.Mensagem(_janela, "Entre novamente", ex.Message, "aviso");
            _janela.MostrarLogin(false);
            // Returns before the final render; the screen is being replaced by the login.
            return;
        }
        catch (ErroApi ex)
        {
            // Any other API error also drops the list and shows the error, leaving only local
            // copies on screen.
            _servidor = null;
            _doCache = false;
            await Dialogo.Erro(_janela, ex);
        }

        // Common end of the success, offline and error paths.
        _carregando.IsVisible = false;
        Renderizar();
    }

    /// <summary>Relê a situação dos livros locais. Reconstrói a tela se algo mudou; senão atualiza só o menu lateral.</summary>
    public void AtualizarSituacaoLocal()
    {
        // Reads the summaries of the local copies of this user and office.
        var locais = _ctx.Repositorio.Listar(_ctx.Config.UsuarioId, _ctx.Config.CartorioId);
        // Any change in the signature means the cards may be out of date, so a full render is
        // done; otherwise only the sidebar counts and connection card are refreshed.
        if (Assinatura(locais) != _assinaturaLocal) { Renderizar(); return; }
        AtualizarLateral(locais);
    }

    /// <summary>
    /// Joins id and per-book counters for every copy; adding, removing or reordering a copy, or
    /// changing any of these fields, changes the string.
    /// </summary>
    private static string Assinatura(List<ResumoLivroLocal> locais) =>
        string.Join(";", locais.Select(l => $"{l.Id}:{l.Pendentes}:{l.Conflitos}:{l.Erros}:{l.Revisados}:{l.ReservaPerdida}:{l.ImagensFaltando}"));

    private void Renderizar()
    {
        // Local summaries are read again on every render; the signature is recorded right away for
        // AtualizarSituacaoLocal.
        var locais = _ctx.Repositorio.Listar(_ctx.Config.UsuarioId, _ctx.Config.CartorioId);
        _assinaturaLocal = Assinatura(locais);
        // A failing draft listing is logged and treated as no drafts, so the rest of the screen
        // still renders.
        try { _cadastros = _ctx.Cadastro.Repositorio.Listar(_ctx.Config.UsuarioId, _ctx.Config.CartorioId); }
        catch (Exception ex) { Log.Escrever("cadastro", "listar: " + ex.Message); _cadastros = new(); }
        // The drafts filter cannot stay selected once the last draft is gone.
        if (_filtro == "cadastros" && _cadastros.Count == 0) _filtro = "todos";

        // Sidebar first, since the draft listing it counts was just refreshed.
        AtualizarLateral(locais);
        _novoLivro.IsVisible = _ctx.Config.PodeCadastrar;
        // The tooltip names the currently selected type, so it is updated on every render.
        Avalonia.Controls.ToolTip.SetTip(_novoLivro, "Cadastra um livro de " + TiposLivro.Nome(_tipo) + " no Vênus a partir de PDF ou imagens");

        // Server and local books of the selected type merged into one list; every indicator, chip
        // count and card below is derived from it.
        var todos = ItemLivro.Montar(_servidor, locais, _tipo);

        // Cabeçalho
        _titulo.Text = TiposLivro.Nome(_tipo);
        var nomeCartorio = _ctx.Config.CartorioAtual?.Nome ?? "";
        // Subtitle pairs the type letter with the office name, which is empty when there is no
        // current office.
        _subtitulo.Text = "Livros " + TiposLivro.Letra(_tipo, null) + " · " + nomeCartorio;

        // Indicadores
        var termosTotal = todos.Sum(i => i.TotalTermos);
        // Each book's reviewed count is capped at its total, so a book cannot push the percentage
        // over its own share; 300 reviewed of 1200 terms shows 25%.
        var termosRevisados = todos.Sum(i => Math.Min(i.Revisados, i.TotalTermos));

        _indicadores.Children.Clear();
        _indicadores.Children.Add(Indicador(Tema.IconeTipo(_tipo), "Livros", todos.Count.ToString(), Tema.CorTipo(_tipo)));
        _indicadores.Children.Add(Indicador(Icones.Computador, "Neste computador", todos.Count(i => i.Baixado).ToString(), Tema.CorInfo));
        _indicadores.Children.Add(Indicador(Icones.CheckCirculo, "Termos revisados",
            termosTotal > 0 ? $"{Math.Round(100.0 * termosRevisados / termosTotal)}%" : "—", Tema.CorSucesso,
            termosTotal > 0 ? $"{termosRevisados:N0} de {termosTotal:N0}" : null));
        // Pending changes exist only for books with a local copy; other books count 0.
        var aguardando = todos.Sum(i => i.Local?.Pendentes ?? 0);
        _indicadores.Children.Add(Indicador(Icones.Enviar, "Aguardando envio", aguardando.ToString(),
            aguardando > 0 ? Tema.CorAviso : Tema.CorNeutra));
        // Right and bottom margins space the indicator cards inside the uniform grid.
        foreach (Control cx in _indicadores.Children) cx.Margin = new Thickness(0, 0, 12, 12);

        // Chips de filtro
        _chips.Children.Clear();
        // Copied so the drafts entry can be added without touching the static array.
        var filtros = Filtros.ToList();
        var cadastrosDoTipo = _cadastros.Where(c => c.Config.TipoLivro == _tipo).ToList();
        // The drafts chip appears when there is any draft, but its count covers only drafts of the
        // selected type.
        if (_cadastros.Count > 0) filtros.Add(("cadastros", "Cadastros a enviar"));
        foreach (var (valor, nome) in filtros)
        {
            // Chip counts ignore the search text; they count the whole filtered list.
            var cont = valor == "cadastros"
                ? cadastrosDoTipo.Count
                : Filtrar(todos, valor).Count;
            // Clicking a chip stores the filter in the static field and renders again.
            var b = Ui.Botao($"{nome}  {cont}", () => { _filtro = valor; Renderizar(); });
            b.Classes.Add("chip");
            if (valor == _filtro) b.Classes.Add("ativo");
            _chips.Children.Add(b);
        }

        // Cartões
        var exibidos = Filtrar(todos, _filtro);
        // Search is normalized and matched against title, number, year and description together,
        // so any of them can match.
        var busca = Cidades.Normalizar(_busca.Text);
        if (busca.Length > 0)
            exibidos = exibidos
                .Where(i => Cidades.Normalizar($"{i.Titulo} {i.NumeroLivro} {i.Ano} {i.Descricao}").Contains(busca))
                .ToList();

        _cartoes.Children.Clear();
        _progressoCadastros.Clear();
        // Ids of all merged books of this type, used to tell whether a draft already has its book
        // in the list.
        var idsServidor = todos.Select(i => i.Id).ToHashSet();

        // Cadastros que estão neste computador e ainda não viraram livro no Vênus entram na lista também.
        // Cadastro retomado a partir de um livro do servidor (LivroId>0) é o MESMO livro (um único cartão) — senão o
        // livro aparece duplicado em "Todos"/"Cadastros a enviar".
        if (_filtro is "todos" or "cadastros")
        {
            // A draft gets its own card when it has no server book yet (LivroId 0) or its book is
            // not in the current list; otherwise the book card represents it.
            var cadastros = cadastrosDoTipo.Where(c => c.LivroId == 0 || !idsServidor.Contains(c.LivroId)).ToList();
            foreach (var c in cadastros)
            {
                // Drafts are searched by their own title and configured number, year and
                // description.
                if (busca.Length > 0 && !Cidades.Normalizar($"{c.Titulo} {c.Config.NumeroLivro} {c.Config.Ano} {c.Config.Descricao}").Contains(busca))
                    continue;
                var cartao = MontarCartaoCadastro(c);
                cartao.Margin = new Thickness(0, 0, 14, 14);
                _cartoes.Children.Add(cartao);
            }

            // Under the drafts filter the book cards are reduced to books that have a draft for
            // the same id.
            if (_filtro == "cadastros")
            {
                var comCadastro = cadastrosDoTipo.Select(c => c.LivroId).ToHashSet();
                exibidos = exibidos.Where(i => comCadastro.Contains(i.Id)).ToList();
            }
        }

        foreach (var i in exibidos)
        {
            var cartao = MontarCartao(i);
            cartao.Margin = new Thickness(0, 0, 14, 14);
            _cartoes.Children.Add(cartao);
        }

        // The empty state appears only when no card at all was added, drafts included.
        _vazio.Content = _cartoes.Children.Count == 0 ? EstadoVazio(busca.Length > 0) : null;
        _vazio.IsVisible = _cartoes.Children.Count == 0;

        AjustarLayout();
    }

    /// <summary>
    /// Filters the merged list by key; unknown keys return the list unchanged.
    /// </summary>
    private static List<ItemLivro> Filtrar(List<ItemLivro> itens, string filtro) => filtro switch
    {
        "disponiveis" => itens.Where(i => !i.Baixado && !i.ReservadoPorOutro && i.Progresso < 1).ToList(),
        "baixados" => itens.Where(i => i.Baixado).ToList(),
        "outros" => itens.Where(i => i.ReservadoPorOutro).ToList(),
        "concluidos" => itens.Where(i => i.TotalTermos > 0 && i.Progresso >= 1).ToList(),
        // "Cadastros a enviar": mostra todos, e o sub-filtro de quais são os cadastros fica no renderizador dos cartões.
        "cadastros" => itens,
        _ => itens
    };

    private Control EstadoVazio(bool porBusca)
    {
        // Message priority: search with no result, first load still running, offline with no local
        // copies of this type, then an empty list with or without the hint to register a book.
        var texto = porBusca
            ? "Nenhum livro encontrado para essa busca."
            : _servidor == null && _carregando.IsVisible
                ? "Buscando os livros no Vênus…"
                : _servidor == null
                    ? "Nenhum livro deste tipo baixado neste computador."
                    : _ctx.Config.PodeCadastrar ? "Nenhum livro nesta lista. Use \"Novo livro\" para cadastrar um."
                    : "Nenhum livro nesta lista.";
        var coluna = Ui.Coluna(10,
            Icones.Selo(porBusca ? Icones.Busca : Tema.IconeTipo(_tipo), Tema.CorNeutra, 56),
            Ui.Secundario(texto, 14));
        coluna.HorizontalAlignment = HorizontalAlignment.Center;
        // Centers the icon and text individually as well as the column.
        foreach (var c in coluna.Children) c.HorizontalAlignment = HorizontalAlignment.Center;
        coluna.Margin = new Thickness(0, 40);
        return coluna;
    }

    /// <summary>
    /// Indicator card: colored icon seal beside a label, a large value and an optional detail line.
    /// </summary>
    private static Border Indicador(string icone, string rotulo, string valor, Color cor, string? detalhe = null)
    {
        var textos = Ui.Coluna(0, Ui.Secundario(rotulo, 12),
            Ui.Texto(valor, 22, peso: FontWeight.Bold));
        // The detail line is added only when given, such as the reviewed-of-total count.
        if (detalhe != null) textos.Children.Add(Ui.Secundario(detalhe, 11));

        var grade = Ui.Grade("Auto,*", "Auto");
        grade.Children.Add(Ui.Em(Icones.Selo(icone, cor, 44), 0));
        textos.Margin = new Thickness(14, 0, 0, 0);
        textos.VerticalAlignment = VerticalAlignment.Center;
        grade.Children.Add(Ui.Em(textos, 1, 0));
        return Ui.Cartao(grade, 16);
    }

    // ---------- Cartão de um livro ----------

    private Control MontarCartao(ItemLivro i)
    {
        // The type color tints the icon seal, the progress bar and the hover border.
        var cor = Tema.CorTipo(i.TipoLivro);

        var titulo = Ui.Texto(i.Titulo, 16, peso: FontWeight.Bold);
        // Subtitle joins year and description with a dot, skipping whichever is missing; year 1950
        // with a blank description gives just "1950".
        var subtitulo = string.Join(" · ", new[] { i.Ano?.ToString(), string.IsNullOrWhiteSpace(i.Descricao) ? null : i.Descricao }.Where(x => x != null));
        // Falls back to a fixed text when both are missing.
        var sub = Ui.Secundario(subtitulo.Length > 0 ? subtitulo : "Sem descrição", 12);
        sub.TextWrapping = TextWrapping.NoWrap;
        sub.TextTrimming = TextTrimming.CharacterEllipsis;

        var grade = Ui.Grade("Auto,*", "Auto");
        grade.Children.Add(Ui.Em(Icones.Selo(Tema.IconeTipo(i.TipoLivro), cor, 42), 0));
        var textos = Ui.Coluna(1, titulo, sub);
        textos.Margin = new Thickness(12, 0, 0, 0);
        textos.VerticalAlignment = VerticalAlignment.Center;
        grade.Children.Add(Ui.Em(textos, 1, 0));

        var pilula = PilulaSituacao(i);
        // Progress 0.456 becomes 46 here; the bar below turns green from 100.
        var pct = (int)Math.Round(i.Progresso * 100);

        var progressoTopo = Ui.Grade("*,Auto", "Auto");
        progressoTopo.Children.Add(Ui.Em(Ui.Secundario($"{i.Revisados:N0} de {i.TotalTermos:N0} termos revisados", 12), 0));
        progressoTopo.Children.Add(Ui.Em(Ui.Texto($"{pct}%", 12.5, peso: FontWeight.SemiBold), 1));

        var progresso = Ui.Coluna(7, progressoTopo,
            Ui.Progresso(i.Progresso, pct >= 100 ? Tema.CorSucesso : cor, 6));

        var acoes = Ui.Grade("*,Auto", "Auto");
        // Main action chosen by the first matching case: downloaded, reserved by someone else,
        // empty server book with register rights, empty book without them, no server list, or
        // downloadable.
        Button abrir;
        // Downloaded books open for review, with a menu for extraction, update, return and
        // deletion of the local copy.
        if (i.Baixado)
        {
            abrir = Ui.BotaoIcone(Icones.Seta, "Abrir revisão", async () => await AbrirAsync(i), "primario");
            var outras = new Button
            {
                Content = Icones.Criar(Icones.Pontos, 18, null, 3),
                Padding = new Thickness(10, 7),
                Margin = new Thickness(8, 0, 0, 0)
            };
            ToolTip.SetTip(outras, "Mais ações");
            var menu = new MenuFlyout();
            // Extraction is offered only when PodeExtrair allows it.
            if (PodeExtrair(i))
                menu.Items.Add(ItemMenuFlyout("Extrair com IA…", async () => await ExtrairAsync(i.Servidor!)));
            menu.Items.Add(ItemMenuFlyout("Atualizar do Vênus", async () => await AtualizarAsync(i)));
            menu.Items.Add(ItemMenuFlyout("Devolver o livro ao Vênus", async () => await DevolverAsync(i)));
            // The separator sets apart the entry that deletes local data.
            menu.Items.Add(new Separator());
            menu.Items.Add(ItemMenuFlyout("Apagar a cópia deste computador", async () => await RemoverAsync(i)));
            outras.Flyout = menu;
            acoes.Children.Add(Ui.Em(outras, 1));
        }
        else if (i.ReservadoPorOutro)
        {
            // Reserved elsewhere: a disabled button naming the reviewer holding the reservation.
            abrir = Ui.BotaoIcone(Icones.Cadeado, "Em revisão com " + i.Servidor!.Reserva!.Usuario, () => { });
            abrir.IsEnabled = false;
        }
        else if (i.Servidor != null && i.TotalTermos == 0 && _ctx.Config.PodeCadastrar)
        {
            // Livro que ninguém começou a preencher: o usuário envia o conteúdo (PDF ou imagens) por aqui.
            var livro = i.Servidor;
            // A draft already linked to this book turns the action into continuing that draft.
            var iniciado = _cadastros.FirstOrDefault(c => c.LivroId == livro.Id); // retomar de onde parou
            abrir = Ui.BotaoIcone(iniciado != null ? Icones.Seta : Icones.Enviar,
                iniciado != null ? "Continuar cadastro" : "Enviar conteúdo", async () => await EnviarConteudoAsync(livro), "primario",
                "Prepara o PDF ou as imagens neste computador e envia ao Vênus (continua de onde parou)");

            var outras = new Button
            {
                Content = Icones.Criar(Icones.Pontos, 18, null, 3),
                Padding = new Thickness(10, 7),
                Margin = new Thickness(8, 0, 0, 0)
            };
            ToolTip.SetTip(outras, "Mais ações");
            var menu = new MenuFlyout();
            // O servidor separa o PDF em páginas (e pode até mapear os termos por IA) — em vez de preparar aqui.
            if (livro.PdfUnico && livro.TotalPaginas > 0 && iniciado == null)
                menu.Items.Add(ItemMenuFlyout("Mapear e extrair com IA…", async () => await ExtrairAsync(livro)));
            menu.Items.Add(ItemMenuFlyout("Abrir no Vênus (web)",
                () => { JanelaPrincipal.AbrirNoSistema(JanelaNovoLivro.UrlWeb(
                    ApiVenus.NormalizarServidor(_ctx.Config.Servidor).TrimEnd('/'), ConfigLivro.De(livro), livro.Id)); return Task.CompletedTask; }));
            outras.Flyout = menu;
            acoes.Children.Add(Ui.Em(outras, 1));
        }
        else if (i.Servidor != null && i.TotalTermos == 0)
        {
            // Users without register rights only see that the book is waiting for content.
            abrir = Ui.BotaoIcone(Icones.Relogio, "Aguardando conteúdo", () => { });
            abrir.IsEnabled = false;
        }
        else if (_servidor == null)
        {
            abrir = Ui.BotaoIcone(Icones.SemConexao,
                "Precisa de conexão para baixar", () => { });
            abrir.IsEnabled = false;
        }
        else
        {
            // Downloading reserves the book for the user and fetches its terms and images.
            abrir = Ui.BotaoIcone(Icones.Baixar, "Baixar para revisão", async () => await BaixarAsync(i), "primario",
                "Reserva o livro para você e baixa termos e imagens para revisar sem internet");

            // Atalho para extrair com IA sem precisar baixar o livro.
            if (PodeExtrair(i))
            {
                var ia = new Button
                {
                    Content = Icones.Criar(Icones.Computador, 18, null, 2),
                    Padding = new Thickness(10, 7),
                    Margin = new Thickness(8, 0, 0, 0)
                };
                ToolTip.SetTip(ia, "Extrair com IA");
                ia.Click += async (_, _) => await ExtrairAsync(i.Servidor!);
                acoes.Children.Add(Ui.Em(ia, 1));
            }
        }

        // Every branch's main button gets the same stretch, centering and padding.
        abrir.HorizontalAlignment = HorizontalAlignment.Stretch;
        abrir.HorizontalContentAlignment = HorizontalAlignment.Center;
        abrir.Padding = new Thickness(12, 8);
        acoes.Children.Add(Ui.Em(abrir, 0));

        var corpo = Ui.Coluna(16, grade, pilula, progresso, acoes);
        var cartao = Ui.Cartao(corpo, 18);
        cartao.CornerRadius = new CornerRadius(14);

        void Enter(object? _, Avalonia.Input.PointerEventArgs __) =>
            cartao.BorderBrush = new SolidColorBrush(Avalonia.Media.Color.FromArgb(153, cor.R, cor.G, cor.B));
        void Leave(object? _, Avalonia.Input.PointerEventArgs __) => cartao.Recurso(Border.BorderBrushProperty, "Borda");

        cartao.PointerEntered += Enter;
        cartao.PointerExited += Leave;
        // Double-click opens review only for downloaded books; on other cards it does nothing.
        cartao.DoubleTapped += async (_, _) => { if (i.Baixado) await AbrirAsync(i); };
        return cartao;
    }

    /// <summary>
    /// Status pill, chosen by the first matching rule; local copy problems come before anything
    /// else.
    /// </summary>
    private Border PilulaSituacao(ItemLivro i)
    {
        // Among local copies the order is lost reservation, conflicts, pending sends, missing
        // images, then plain local.
        if (i.Local is { } local)
        {
            if (local.ReservaPerdida) return Ui.Pilula("Reserva perdida", Tema.CorPerigo, Icones.Alerta);
            if (local.Conflitos > 0) return Ui.Pilula($"{local.Conflitos} conflito(s)", Tema.CorPerigo, Icones.Alerta);
            if (local.Pendentes > 0) return Ui.Pilula($"{local.Pendentes} a enviar", Tema.CorAviso, Icones.Enviar);
            if (local.ImagensFaltando > 0) return Ui.Pilula($"Faltam {local.ImagensFaltando} imagem(ns)", Tema.CorAviso, Icones.Baixar);
            return Ui.Pilula("Neste computador", Tema.CorInfo, Icones.Computador);
        }
        // Reservations come next: another reviewer's name, or a reservation held by this user
        // without a local copy.
        if (i.ReservadoPorOutro) return Ui.Pilula("Com " + i.Servidor!.Reserva!.Usuario, Tema.CorNeutra, Icones.Cadeado);
        if (i.ReservadoPorMim) return Ui.Pilula("Reservado para você", Tema.CorInfo, Icones.Relogio);
        // Extraction state outranks completion and content state.
        if (PilulaExtracao(i) is { } px) return px;
        if (i.TotalTermos > 0 && i.Progresso >= 1) return Ui.Pilula("Concluído", Tema.CorSucesso, Icones.Check);
        // Livro que ninguém começou a preencher: mostra o cadastro iniciado neste computador, se houver.
        if (i.Servidor != null && i.TotalTermos == 0 && CadastroDe(i.Id) is { } pc) return PilulaCadastro(pc);
        // Livro sem termos: o PDF já está no servidor (faltam os termos) ou ainda não há conteúdo.
        if (i.Servidor != null && i.TotalTermos == 0)
            return i.Servidor.PdfUnico && i.Servidor.TotalPaginas > 0
                ? Ui.Pilula($"PDF com {i.Servidor.TotalPaginas} pág. · termos a mapear", Tema.CorAviso, Icones.Arquivo)
                : Ui.Pilula("Sem conteúdo", Tema.CorNeutra, Icones.Arquivo);
        // Anything left is simply available for download.
        return Ui.Pilula("Disponível", Tema.CorMarca, null);
    }

    /// <summary>
    /// First draft linked to this server book id, or null.
    /// </summary>
    private CadastroLocal? CadastroDe(int livroId) => _cadastros.FirstOrDefault(c => c.LivroId == livroId);

    /// <summary>Pílula de status de um livro que está sendo cadastrado / enviado / parado.</summary>
    private Border PilulaCadastro(CadastroLocal c)
    {
        // Prioridade: a situação na fila de envio > erro do último envio > estado local.
        var item = _ctx.Fila.Item(c.Id);
        if (item != null)
            return item.Fase switch
            {
                FaseFila.Aguardando => Ui.Pilula("Na fila para preparar", Tema.CorNeutra, Icones.Relogio),
                FaseFila.Preparando => Ui.Pilula("Preparando no computador", Tema.CorInfo, Icones.Computador),
                FaseFila.AguardandoEnvio => Ui.Pilula("Pronto — na fila para enviar", Tema.CorNeutra, Icones.Relogio),
                FaseFila.Enviando => Ui.Pilula("Enviando ao Vênus", Tema.CorMarca, Icones.Enviar),
                FaseFila.Extraindo => Ui.Pilula("Extraindo com IA", Color.Parse("#8B5CF6"), Icones.Computador),
                FaseFila.SemConexao => Ui.Pilula("Sem conexão — tentando de novo", Tema.CorAviso,
                    Icones.SemConexao),
                FaseFila.Pausado => Ui.Pilula("Envio pausado", Tema.CorNeutra, Icones.Relogio),
                FaseFila.Erro => Ui.Pilula("Envio parou", Tema.CorPerigo, Icones.Alerta),
                _ => Ui.Pilula("Enviado", Tema.CorSucesso, Icones.Check)
            };
        // With no queue entry, a stored error on a draft that was ready or sending means the send
        // stopped.
        if (c.UltimoErro != null && (c.Estado == EstadoCadastro.Enviando || c.Estado == EstadoCadastro.Pronto))
            return Ui.Pilula("Envio parou", Tema.CorPerigo, Icones.Alerta);
        // Otherwise the draft's own state; preparing and interrupted sending show page counts.
        return c.Estado switch
        {
            EstadoCadastro.Preenchendo => Ui.Pilula("Sem conteúdo", Tema.CorNeutra, Icones.Computador),
            EstadoCadastro.Preparando => Ui.Pilula($"Preparando · {c.PaginasProntas} de {c.TotalPaginas} pág.", Tema.CorAviso, Icones.Computador),
            EstadoCadastro.Enviando => Ui.Pilula($"Envio interrompido · {c.PaginasEnviadas} de {c.TotalPaginas}", Tema.CorAviso, Icones.Enviar),
            _ => Ui.Pilula("Pronto para enviar", Tema.CorInfo, Icones.Enviar)
        };
    }

    /// <summary>Cartão de um cadastro iniciado neste computador e que ainda não é um livro no Vênus.</summary>
    private Control MontarCartaoCadastro(CadastroLocal c)
    {
        var cor = Tema.CorTipo(c.Config.TipoLivro);
        var titulo = Ui.Texto(c.Titulo, 16, peso: FontWeight.Bold);
        // Imagens avulsas: conta os termos preparados.
        var quanto = c.Origem == OrigemCadastro.Manual
            ? $"{c.Manuais.Count} termo(s)"
            : (c.TotalPaginas > 0 ? $"{c.TotalPaginas} página(s) · {c.TotalTermos} termo(s)" : "Sem conteúdo ainda");
        var sub = Ui.Secundario("Cadastro neste computador · " + quanto, 12);
        sub.TextWrapping = TextWrapping.NoWrap;
        sub.TextTrimming = TextTrimming.CharacterEllipsis;
        var grade = Ui.Grade("Auto,*", "Auto");
        grade.Children.Add(Ui.Em(Icones.Selo(Icones.Computador, cor, 42), 0));
        var textos = Ui.Coluna(1, titulo, sub);
        textos.Margin = new Thickness(12, 0, 0, 0);
        textos.VerticalAlignment = VerticalAlignment.Center;
        grade.Children.Add(Ui.Em(textos, 1, 0));

        // Progresso: o que já virou página pronta + o que já foi enviado.
        double frac; string quantosTxt;
        // Fraction: pages sent while sending, manual terms sent for manual drafts, or pages
        // prepared otherwise; 12 of 40 pages sent gives 0.3 and 30%.
        if (c.Estado == EstadoCadastro.Enviando && c.TotalPaginas > 0)
            { frac = (double)c.PaginasEnviadas / c.TotalPaginas; quantosTxt = $"{c.PaginasEnviadas} de {c.TotalPaginas} páginas enviadas"; }
        else if (c.Origem == OrigemCadastro.Manual)
            { frac = c.Manuais.Count > 0 ? (double)c.Manuais.Count(m => m.Enviado) / c.Manuais.Count : 0;
              quantosTxt = $"{c.Manuais.Count(m => m.Enviado)} de {c.Manuais.Count} termos enviados"; }
        else
            { frac = c.TotalPaginas > 0 ? (double)c.PaginasProntas / c.TotalPaginas : 0; quantosTxt = $"{c.PaginasProntas} de {c.TotalPaginas} páginas preparadas"; }
        var item = _ctx.Fila.Item(c.Id);
        var textoProgresso = Ui.Secundario(quantosTxt, 12); textoProgresso.TextTrimming = TextTrimming.CharacterEllipsis; textoProgresso.TextWrapping = TextWrapping.NoWrap;
        var pct = Ui.Texto($"{Math.Round(frac * 100)}%", 12.5, peso: FontWeight.SemiBold);
        var barra = new ProgressBar { Minimum = 0, Maximum = 1, Value = frac, Height = 6 };
        var topo = Ui.Grade("*,Auto", "Auto");
        topo.Children.Add(Ui.Em(textoProgresso, 0)); topo.Children.Add(Ui.Em(pct, 1));
        var progresso = Ui.Coluna(7, topo, barra);
        // Keeps these controls so AtualizarFila can update them in place.
        _progressoCadastros[c.Id] = (barra, textoProgresso, pct);
        // A queue entry overrides the values computed from the stored draft.
        if (item != null) PreencherProgresso(item, barra, textoProgresso, pct);

        // Ações
        var acoes = Ui.Grade("*,Auto", "Auto");
        // Ativo na fila: o botão só acompanha. Senão reabre a janela do cadastro para continuar.
        var emFila = item is { Ativo: true };
        var botao = Ui.BotaoIcone(emFila ? Icones.Busca
                : (c.Pronto ? Icones.Enviar : Icones.Seta),
            emFila ? "Acompanhar" : (item?.Fase is FaseFila.Pausado or FaseFila.Erro ? "Ver e continuar" : (c.Pronto ? "Continuar e enviar" : "Continuar cadastro")), async () => await AbrirCadastroAsync(c), "primario");
        botao.HorizontalAlignment = HorizontalAlignment.Stretch;
        botao.HorizontalContentAlignment = HorizontalAlignment.Center;
        botao.Padding = new Thickness(12, 8);
        acoes.Children.Add(Ui.Em(botao, 0));

        var mais = new Button
        {
            Content = Icones.Criar(Icones.Pontos, 18, null, 3),
            Padding = new Thickness(10, 7),
            Margin = new Thickness(8, 0, 0, 0)
        };
        Avalonia.Controls.ToolTip.SetTip(mais, "Mais ações");
        var menu = new MenuFlyout();
        // Pause is offered only while active, and continue only when paused or failed.
        if (emFila)
            menu.Items.Add(ItemMenuFlyout("Pausar o envio", () => { _ctx.Fila.Pausar(c.Id); return Task.CompletedTask; }));
        if (item?.Fase is FaseFila.Pausado or FaseFila.Erro)
            menu.Items.Add(ItemMenuFlyout("Continuar o envio", () => { _ctx.Fila.Continuar(c.Id); return Task.CompletedTask; }));
        menu.Items.Add(ItemMenuFlyout("Ver todos os envios", async () => await new JanelaFila(_ctx).ShowDialog(_janela)));
        // Discarding is blocked while the draft is active in the queue.
        if (!emFila)
            menu.Items.Add(ItemMenuFlyout("Descartar este cadastro", async () => await DescartarCadastroAsync(c)));
        mais.Flyout = menu;
        acoes.Children.Add(Ui.Em(mais, 1));

        var corpo = Ui.Coluna(16, grade, PilulaCadastro(c), progresso, acoes);
        var cartao = Ui.Cartao(corpo, 18);
        cartao.CornerRadius = new CornerRadius(14);
        // Draft cards always show a type-colored border at alpha 0x88, marking them apart from
        // book cards.
        cartao.BorderBrush = new SolidColorBrush(Avalonia.Media.Color.FromArgb(0x88, cor.R, cor.G, cor.B));
        cartao.DoubleTapped += async (_, _) => await AbrirCadastroAsync(c);
        return cartao;
    }

    private async Task AbrirCadastroAsync(CadastroLocal c)
    {
        // Reads the draft again by id, since the queue may have changed it after the render; falls
        // back to the shown copy if it is gone.
        var atual = _ctx.Cadastro.Repositorio.Abrir(c.Id) ?? c;   // estado mais novo (fila pode ter mexido)
        var janela = new JanelaNovoLivro(_ctx, atual);
        await janela.ShowDialog(_janela);
        // Full reload afterwards, as the draft may now exist as a book on the server.
        await CarregarAsync();
    }

    private async Task DescartarCadastroAsync(CadastroLocal c)
    {
        // The warning differs when the draft is linked to an existing server book, which stays
        // with what was already sent.
        var texto = c.LivroId > 0
            ? $"{c.Titulo}\n\nOs arquivos preparados serão apagados deste computador. O livro já existe no Vênus e continua lá (com o que já foi enviado)."
            : $"{c.Titulo}\n\nOs arquivos preparados serão apagados deste computador. Nada foi criado no Vênus.";
        // Nothing is deleted unless the user confirms the danger-styled dialog.
        if (!await Dialogo.Confirmar(_janela, "Descartar o cadastro", texto, "Descartar", "Cancelar", perigo: true)) return;
        _ctx.Cadastro.Repositorio.Excluir(c);
        Renderizar();
    }

    /// <summary>Item de menu generico (texto + acao assincrona), usado nos flyouts do cartao.</summary>
    private static MenuItem ItemMenuFlyout(string texto, Func<Task> acao)
    {
        // Each menu entry runs its async action on click; exceptions are not caught here.
        var item = new MenuItem { Header = texto };
        item.Click += async (_, _) => await acao();
        return item;
    }

    private async Task BaixarAsync(ItemLivro i)
    {
        // Cancelable progress dialog; its cancellation token is passed to the download.
        var espera = new JanelaProgresso("Baixando " + i.Titulo, podeCancelar: true);
        var progresso = new Progress<ProgressoDownload>(espera.Atualizar);
        // Not awaited, so the dialog stays up while the download runs and is closed on every exit
        // path below.
        espera.ShowDialog(_janela);
        try
        {
            var livro = await _ctx.Revisao.BaixarAsync(i.Id, progresso, espera.Cancelamento.Token);
            espera.Close();

            // Missing images do not stop review; the user is warned and still taken to the book.
            var faltando = livro.ImagensFaltando();
            if (faltando > 0)
                await Dialogo.Mensagem(_janela, "Download incompleto",
                    $"{faltando} imagem(ns) não foram baixadas (conexão interrompida). " +
                    "Use \"Atualizar do Vênus\" para completar. Você já pode revisar os termos com imagem.", "aviso");

            // On success the host window switches to the review of the downloaded book.
            _janela.MostrarRevisao(livro);
        }
        catch (OperationCanceledException)
        {
            espera.Close();
            await Dialogo.Mensagem(_janela, "Download interrompido",
                "O livro ficou reservado para você. Use \"Atualizar do Vênus\" para continuar o download das imagens.", "aviso");
            // After cancellation the list is rendered again to show the partial local copy.
            Renderizar();
        }
        catch (Exception ex)
        {
            espera.Close();
            await Dialogo.Erro(_janela, ex);
            // Other errors reload from the server, since the reservation state may have changed.
            await CarregarAsync();
        }
    }

    private async Task NovoLivroAsync()
    {
        // Fecha e reabre se o usuário pediu para cadastrar outro livro em seguida.
        JanelaNovoLivro janela;
        // Reopens the new-book dialog for the same type as long as it asks for another one.
        do
        {
            janela = new JanelaNovoLivro(_ctx, _tipo);
            await janela.ShowDialog(_janela);
            // Mostra o cadastro em andamento (se houver) já na volta, sem precisar recarregar do Vênus.
            Renderizar();
        } while (janela.AbrirOutro);
        // One full reload after the last dialog closes.
        await CarregarAsync();
    }

    /// <summary>Chamado pela janela principal a cada mudança na fila de envio.</summary>
    public void AtualizarFila(bool fasesMudaram)
    {
        // Items entered or left the queue, or phases changed, so cards and pills must be rebuilt.
        if (fasesMudaram) { Renderizar(); return; }   // chegou/saiu alguém da fila

        // Otherwise only the bars and texts of draft cards already on screen are updated; queue
        // items without a card are ignored.
        foreach (var i in _ctx.Fila.Itens)
            if (_progressoCadastros.TryGetValue(i.Id, out var p)) PreencherProgresso(i, p.Barra, p.Texto, p.Pct);
    }

    private static void PreencherProgresso(ItemFila i, ProgressBar barra, TextBlock texto, TextBlock pct)
    {
        // A finished item is always shown full, whatever its fraction.
        barra.Value = i.Fase == FaseFila.Concluido ? 1 : i.Fracao;
        texto.Text = i.Fase switch
        {
            FaseFila.Preparando => $"Preparando: {i.Feitos} de {i.Total} páginas",
            FaseFila.Enviando when i.Total > 0 => $"Enviando: {i.Feitos} de {i.Total}" + (i.BytesTotal > 0 ? " · " + Ui.Tamanho(i.Bytes) + " de " + Ui.Tamanho(i.BytesTotal) : ""),
            FaseFila.Erro => i.Mensagem ?? "Erro",
            _ => i.Etapa
        };
        // Same value as the bar, as a whole percentage; Fracao 0.125 prints 13%.
        pct.Text = $"{Math.Round((i.Fase == FaseFila.Concluido ? 1 : i.Fracao) * 100)}%";
    }

    private async Task EnviarConteudoAsync(LivroServidor livro)
    {
        JanelaNovoLivro janela;
        // Building the dialog can throw, for example on the stored draft; the error is shown and
        // nothing opens.
        try { janela = new JanelaNovoLivro(_ctx, livro); }
        catch (Exception ex) { await Dialogo.Erro(_janela, ex); return; }
        await janela.ShowDialog(_janela);
        // Reloads afterwards, as content may have been sent to the server.
        await CarregarAsync();
    }

    private async Task AbrirAsync(ItemLivro i)
    {
        // Opens the local copy again, since it may have been deleted after the card was drawn.
        var local = _ctx.Repositorio.Abrir(_ctx.Config.UsuarioId, _ctx.Config.CartorioId, i.Id);
        // A missing copy is reported and the list redrawn without it.
        if (local == null) { await Dialogo.Mensagem(_janela, "Livro não encontrado", "A cópia deste livro não está mais neste computador.", "aviso"); Renderizar(); return; }
        _janela.MostrarRevisao(local);
    }

    private async Task AtualizarAsync(ItemLivro i)
    {
        var local = _ctx.Repositorio.Abrir(_ctx.Config.UsuarioId, _ctx.Config.CartorioId, i.Id);
        // Without a local copy there is nothing to update.
        if (local == null) return;

        var espera = new JanelaProgresso("Atualizando " + i.Titulo, podeCancelar: true);
        var progresso = new Progress<ProgressoDownload>(espera.Atualizar);
        espera.ShowDialog(_janela);
        try
        {
            // Updates the local copy from the server; cancellation just closes the dialog.
            await _ctx.Revisao.AtualizarAsync(local, progresso, espera.Cancelamento.Token);
            espera.Close();
        }
        catch (OperationCanceledException) { espera.Close(); }
        catch (Exception ex) { espera.Close(); await Dialogo.Erro(_janela, ex); }

        // Reloads in every case, so the card reflects whatever was fetched before any stop.
        await CarregarAsync();
    }

    private async Task DevolverAsync(ItemLivro i)
    {
        var local = _ctx.Repositorio.Abrir(_ctx.Config.UsuarioId, _ctx.Config.CartorioId, i.Id);
        // Returning needs the local copy; the shared action handles confirmation and sending.
        if (local == null) return;
        await Acoes.DevolverAsync(_janela, local);
        await CarregarAsync();
    }

    /// <summary>
    /// Deletes the local copy after a confirmation that warns about unsent work.
    /// </summary>
    private async Task RemoverAsync(ItemLivro i)
    {
        var livro = _ctx.Repositorio.Abrir(_ctx.Config.UsuarioId, _ctx.Config.CartorioId, i.Id);
        if (livro == null) return;

        int pendentes;
        // Pending, conflicting and failed terms are counted while holding the book object's lock.
        lock (livro) { pendentes = livro.ContarPendentes() + livro.ContarConflitos() + livro.ContarErros(); }

        // The warning states how many terms would be lost and that the reservation remains.
        var texto = pendentes > 0
            ? $"ATENÇÃO: há {pendentes} termo(s) com alterações que NÃO foram enviadas ao Vênus. Apagando a cópia, esse trabalho se perde.\n\nO livro continua reservado para você no Vênus (use \"Devolver\" para liberar)."
            : "As imagens e os dados deste livro serão apagados deste computador. O livro continua reservado para você no Vênus (use \"Devolver\" para liberar).";
        // The confirmation uses the danger style only when there is unsent work.
        if (!await Dialogo.Confirmar(_janela, "Apagar a cópia local", texto, "Apagar", "Cancelar", perigo: pendentes > 0))
            return;

        // The user already confirmed, so the copy is removed even with pending changes.
        _ctx.Revisao.RemoverCopia(livro, mesmoComPendencias: true);
        // Reload so the book shows again as reserved by this user without a local copy.
        await CarregarAsync();
    }
}
