/*
 * A window for editing one local book. It shows the terms in a list with inline term and folio
 * fields, filter chips built from a sequence diagnosis, and a detail panel with an image viewer
 * and action buttons. Each action goes through Executar, which calls the context's edit service,
 * sets Alterou, redraws and puts a message on the count line. Renderizar reads terms, diagnosis
 * and the edit queue under a lock on the book, and rebinds the list only when a signature of the
 * visible rows changes. A repository event flags outside changes for this book, and a 350 ms timer
 * redraws when that flag is set and no inline field has focus.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalraRio.Controles;
using GalraRio.Nucleo;
using GalraRio.Telas.Painel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalraRio.Telas.Edicao;

/// <summary>
/// Edição precisa de um livro no aplicativo: renumerar termo/folha (em cadeia, como o "Todos posteriores"
/// da web), subir/descer termos, inserir, excluir, trocar frente/verso, remover o verso,
/// anexar/alterar imagens, alterar o ano das datas e os dados do livro. Cada alteração gera uma edição
/// na fila do Vênus.
/// </summary>
public sealed class JanelaEdicaoLivro : Window
{
    private readonly Contexto _ctx;
    private readonly LivroLocal _livro;
    /// <summary>
    /// Read from the shared context on every access rather than stored.
    /// </summary>
    private ServicoEdicao Edicao => _ctx.Edicao;

    private readonly TextBlock _titulo, _subtitulo;
    private readonly Button _desfazer;
    private readonly ContentControl _faixaErro;
    private readonly WrapPanel _filtros;
    private readonly TextBox _busca;
    private readonly CheckBox _cascata;
    private readonly ComboBox _ordem;
    private readonly ListBox _lista;
    private readonly TextBlock _contagem;
    private readonly VisualizadorImagem _visualizador;
    private readonly StackPanel _detalhe;
    private readonly TextBlock _selecaoTexto;
    /// <summary>
    /// Buttons in the first list are enabled only when exactly one term is selected; those in the
    /// second when at least one is. BotaoAcao fills them and MostrarSelecao toggles them.
    /// </summary>
    private readonly List<Control> _acoesUm = new(), _acoesVarios = new();

    private string _filtro = "todos";
    /// <summary>
    /// Replaced on every Renderizar. Linha, Passa, ContarFiltro and the detail panel all read the
    /// latest one.
    /// </summary>
    private DiagnosticoSequencia _diag = new();
    /// <summary>
    /// The filtered, ordered list bound to the ListBox. Linha takes its 1-based index for the "#"
    /// column, and Selecionar can only select terms in it, so terms hidden by a filter or search
    /// cannot be selected.
    /// </summary>
    private List<TermoLocal> _visiveis = new();
    /// <summary>
    /// Set while code swaps ItemsSource or changes the selection, so the SelectionChanged handler
    /// does not run MostrarSelecao on a half-updated list.
    /// </summary>
    private bool _ignorarSelecao;
    /// <summary>
    /// Signature of the rows last bound. Renderizar rebinds the list only when a newly computed
    /// signature differs from it.
    /// </summary>
    private string _assinatura = "";
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Set by the repository's LivroAlterado handler when the event is for this book, and cleared
    /// by the timer tick just before it redraws.
    /// </summary>
    private volatile bool _mudou;
    /// <summary>
    /// True while an inline number field has focus. The timer skips its redraw meanwhile, so the
    /// field being typed into is not replaced.
    /// </summary>
    private bool _digitando;
    /// <summary>
    /// Id of the term whose images are in the viewer; 0 means none. Actions that change images
    /// reset it to 0 to force a reload.
    /// </summary>
    private int _ultimoMostrado;

    /// <summary>Se o livro foi alterado (para a tela de revisão recarregar).</summary>
    public bool Alterou { get; private set; }

    /// <summary>
    /// The array order is the order the filter chips appear in.
    /// </summary>
    private static readonly (string Id, string Rotulo)[] FiltrosDef = {
        ("todos", "Todos"), ("problemas", "Com problema"), ("repetidos", "Repetidos"),
        ("saltos", "Saltos"), ("ordem", "Fora de ordem"), ("folha", "Folha irregular"),
        ("semimagem", "Sem imagem"), ("novos", "Inseridos aqui")
    };

    /// <summary>
    /// Eight column widths, used by both the header row and every term row through LinhaGrade, so
    /// the columns line up. There is one width per cell.
    /// </summary>
    private const string Colunas = "44,52,96,84,2*,104,118,1.4*";

    public JanelaEdicaoLivro(Contexto ctx, LivroLocal livro)
    {
        _ctx = ctx;
        _livro = livro;
        Title = "Editar livro — " + livro.Titulo;
        Width = 1320; Height = 860; MinWidth = 960; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowState = WindowState.Maximized;
        this.Recurso(BackgroundProperty, "Fundo");

        _titulo = Ui.Titulo("", 17);
        _subtitulo = Ui.Secundario("", 12);
        _faixaErro = new ContentControl();
        _filtros = new WrapPanel { Orientation = Orientation.Horizontal };
        _busca = new TextBox { Watermark = "Buscar termo, folha, página ou nome…", Width = 260 };
        _cascata = new CheckBox { Content = "Ajustar os seguintes", IsChecked = true };
        _ordem = new ComboBox { Width = 190 };
        _lista = new ListBox { SelectionMode = SelectionMode.Multiple };
        _contagem = Ui.Secundario("", 11.5);
        _visualizador = new VisualizadorImagem();
        _detalhe = Ui.Coluna(8);
        _selecaoTexto = Ui.Texto("", 12.5, FontWeight.SemiBold, null, TextWrapping.NoWrap);

        // Enabled state and tooltip are refreshed by each Renderizar from ProximoDesfazer.
        _desfazer = Ui.BotaoIcone(Icones.Desfazer, "Desfazer", Desfazer, null, "Desfaz a última edição (Ctrl+Z)");
        // Passing null renumbers from the start of the book; the detail panel's button passes the
        // selected term's Id instead.
        var btRenumerar = Ui.BotaoIcone(Icones.Grade,
            "Renumerar sequência…", async () => await RenumerarSequenciaAsync(null), "primario",
            "Numera termos e folhas em ordem, do começo do livro (ou a partir do termo selecionado)");
        var btInserir = Ui.BotaoIcone(Icones.Mais, "Inserir termos…", async () => await InserirAsync(true), null, "Insere termos em branco depois do selecionado");
        var btAno = Ui.BotaoIcone(Icones.Relogio, "Ano das datas…", async () => await AnoDatasAsync(), null, "Troca o ano da data de registro de vários termos");
        var btDados = Ui.BotaoIcone(Icones.Livro,
            "Dados do livro…", async () => await DadosLivroAsync(), null, "Termo e folha iniciais, termos por folha, descrição e ano");

        // ---- cabeçalho ----
        var cabec = Ui.Grade("Auto,*,Auto", "Auto");
        cabec.Children.Add(Ui.Em(Icones.Selo(Tema.IconeTipo(livro.TipoLivro), Tema.CorTipo(livro.TipoLivro), 40), 0, 0));
        var tituloCol = Ui.Coluna(2, _titulo, _subtitulo);
        tituloCol.Margin = new(12, 0, 0, 0);
        tituloCol.VerticalAlignment = VerticalAlignment.Center;
        cabec.Children.Add(Ui.Em(tituloCol, 1, 0));
        var botoesCabec = Ui.Linha(8, _desfazer, btDados, btAno, btInserir, btRenumerar);
        botoesCabec.VerticalAlignment = VerticalAlignment.Center;
        cabec.Children.Add(Ui.Em(botoesCabec, 2, 0));

        var faixaCabec = new Border
        {
            Child = cabec, Padding = new(16, 12), BorderThickness = new(0, 0, 0, 1)
        };
        faixaCabec.Recurso(Border.BackgroundProperty, "Painel").Recurso(Border.BorderBrushProperty, "Borda");

        // ---- lista de termos ----
        _busca.InnerLeftContent = new Border
        {
            Padding = new(10, 0, 0, 0),
            Child = Icones.Criar(Icones.Busca, 15, null, 2)
        };
        // Each keystroke runs a full Renderizar. The signature check keeps the list from being
        // rebound when the visible rows did not change.
        _busca.TextChanged += (_, _) => Renderizar();

        // Index 0 sorts by term number, index 1 by physical page order. Renderizar and the
        // renumber dialog both check SelectedIndex == 1.
        _ordem.Items.Add("Ordem da sequência");
        _ordem.Items.Add("Ordem das páginas");
        _ordem.SelectedIndex = 0;
        _ordem.SelectionChanged += (_, _) => Renderizar();
        ToolTip.SetTip(_ordem, "Sequência: pelo número do termo. Páginas: na ordem das imagens do livro (mostra o que está fora de lugar).");
        ToolTip.SetTip(_cascata, "Ao mudar o número ou a folha de um termo, os seguintes mudam a mesma diferença (como o \"Todos posteriores\" da web)");

        var barra = Ui.Grade("*,Auto", "Auto");
        barra.Children.Add(Ui.Em(_filtros, 0, 0, 1));
        var opcoesBarra = Ui.Linha(10, _cascata, _ordem, _busca);
        opcoesBarra.VerticalAlignment = VerticalAlignment.Top;
        barra.Children.Add(Ui.Em(opcoesBarra, 1, 0));
        Ui.Espacar(barra, 12);
        barra.Margin = new(16, 10, 16, 6);

        // Each TermoLocal becomes a row built by Linha; a null item becomes an empty TextBlock.
        _lista.ItemTemplate = new FuncDataTemplate<TermoLocal>((t, _) => t != null ? Linha(t) : new TextBlock(), false);
        // Only selection changes made by the user reach MostrarSelecao here. Code-driven changes
        // call it themselves once they finish.
        _lista.SelectionChanged += (_, _) => { if (!_ignorarSelecao) MostrarSelecao(); };

        var cabLinha = LinhaGrade(Cab("#"), Cab("Pág."), Cab("Termo"), Cab("Folha"), Cab("Nome"), Cab("Data registro"), Cab("Situação"), Cab("Conferir"));
        cabLinha.Margin = new(14, 0, 14, 4);

        var listaArea = new DockPanel();
        DockPanel.SetDock(cabLinha, Dock.Top);
        DockPanel.SetDock(_contagem, Dock.Bottom);
        _contagem.Margin = new(14, 4);
        listaArea.Children.Add(cabLinha);
        listaArea.Children.Add(_contagem);
        listaArea.Children.Add(_lista);

        // ---- detalhe do termo ----
        var acoes = Ui.Coluna(8);

        var guias = Ui.Grade("*,*", "Auto");
        // Passing false for varios puts Subir and Descer among the single-selection buttons.
        guias.Children.Add(Ui.Em(BotaoAcao(Icones.Cima, "Subir", () => Mover(-1), "Troca número e folha com o termo de cima (Alt+↑)", false), 0, 0));
        guias.Children.Add(Ui.Em(BotaoAcao(Icones.Baixo, "Descer", () => Mover(1), "Troca número e folha com o termo de baixo (Alt+↓)", false), 1, 0));
        Ui.Espacar(guias, 6);

        var inserir = Ui.Grade("*,*", "Auto");
        inserir.Children.Add(Ui.Em(BotaoAcao(Icones.Mais, "Inserir antes", async () => await InserirAsync(false), "Insere termos em branco antes deste", false), 0, 0));
        inserir.Children.Add(Ui.Em(BotaoAcao(Icones.Mais, "Inserir depois", async () => await InserirAsync(true), "Insere termos em branco depois deste", false), 1, 0));
        Ui.Espacar(inserir, 6);

        acoes.Children.Add(guias);
        // Selecionado returns the first selected term in sequence order, or null when nothing is
        // selected; null means the whole book.
        acoes.Children.Add(BotaoAcao(Icones.Grade,
            "Renumerar a partir daqui…", async () => await RenumerarSequenciaAsync(Selecionado()?.Id),
            "Numera em ordem deste termo até o fim", false));
        acoes.Children.Add(inserir);
        // Passing true keeps this button enabled for any non-empty selection; TrocarFaces receives
        // every selected Id.
        acoes.Children.Add(BotaoAcao(Icones.Atualizar, "Inverter frente e verso",
            InverterFaces, "Troca a frente com o verso (vale para todos os selecionados)", true));
        acoes.Children.Add(BotaoAcao(Icones.Fechar, "Remover o verso", RemoverVerso,
            "O verso deixa de fazer parte do termo (a imagem continua no Vênus)", false));
        acoes.Children.Add(BotaoAcao(Icones.Imagem, "Anexar imagem…", async () => await AnexarImagemAsync(),
            "Põe uma imagem neste termo (frente, verso ou extra)", false));
        acoes.Children.Add(BotaoAcao(Icones.Lixeira, "Excluir", async () => await ExcluirAsync(), "Exclui os termos selecionados (Delete)", true, "perigo"));

        _visualizador.MinHeight = 260;
        var direita = Ui.Grade("*", "*,Auto");
        direita.Children.Add(Ui.Em(_visualizador, 0, 0));
        var detalheCol = Ui.Coluna(10, _selecaoTexto, _detalhe, acoes);
        detalheCol.Margin = new(14, 12);
        direita.Children.Add(Ui.Em(new ScrollViewer
        {
            Content = detalheCol,
            MaxHeight = 430
        }, 0, 1));
        var direitaBorda = new Border { Child = direita, BorderThickness = new(1, 0, 0, 0) };
        direitaBorda.Recurso(Border.BackgroundProperty, "Painel").Recurso(Border.BorderBrushProperty, "Borda");

        // The list takes the remaining width, the splitter sits in the Auto column, and the detail
        // panel starts 420 wide.
        var meio = Ui.Grade("*,Auto,420", "*");
        meio.Children.Add(Ui.Em(listaArea, 0, 0));
        meio.Children.Add(Ui.Em(new GridSplitter { Width = 5, ResizeDirection = GridResizeDirection.Columns, Background = Brushes.Transparent }, 1, 0));
        meio.Children.Add(Ui.Em(direitaBorda, 2, 0));

        var raiz = new DockPanel();
        // Docked top in this order: header, error band (empty unless the queue has a refused
        // edit), then filter bar. The middle grid fills the rest.
        foreach (var faixa in new Control[] { faixaCabec, _faixaErro, barra })
        {
            DockPanel.SetDock(faixa, Dock.Top);
            raiz.Children.Add(faixa);
        }
        raiz.Children.Add(meio);
        Content = raiz;

        KeyDown += AoTeclar;
        // A named local function, so the exact same delegate can be removed from the repository
        // event on Closed. Events for other books are ignored.
        void aoAlterar(int id) { if (id == _livro.Id) _mudou = true; }
        _ctx.Repositorio.LivroAlterado += aoAlterar;
        _timer.Tick += (_, _) =>
        {
            // Redraws are deferred while an inline field has focus; the flag stays set and a later
            // tick picks it up.
            if (!_mudou || _digitando) return;
            _mudou = false;
            Renderizar();
        };
        // The timer runs only while the window is open, and it stops together with the event
        // unsubscription.
        Opened += (_, _) => _timer.Start();
        Closed += (_, _) => { _timer.Stop(); _ctx.Repositorio.LivroAlterado -= aoAlterar; };
        // The first render binds _visiveis before any selection. Selecionar can only select terms
        // already in that list.
        Renderizar();
        // Selects the book's current term if one with that Id exists; otherwise the window opens
        // with nothing selected.
        var seguir = _livro.Termos.FirstOrDefault(x => x.Id == _livro.TermoAtualId);
        if (seguir != null) Selecionar(new[] { seguir.Id });
    }

    private static Grid LinhaGrade(params Control[] celulas)
    {
        var g = Ui.Grade(Colunas, "Auto");
        for (int i = 0; i < celulas.Length; i++)
        {
            // Cell i goes into column i of the Colunas grid, centred vertically in the row.
            celulas[i].VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(Ui.Em(celulas[i], i, 0));
        }
        Ui.Espacar(g, 8);
        return g;
    }

    private static TextBlock Cab(string t) => PainelUi.CabecalhoCelula(t);

    /// <summary>Botão do painel de detalhe, habilitado conforme a seleção (um termo ou vários).</summary>
    private Button BotaoAcao(string icone, string texto, Action acao, string dica, bool varios, string? classe = null)
    {
        var b = Ui.BotaoIcone(icone, texto, acao, classe, dica);
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        (varios ? _acoesVarios : _acoesUm).Add(b);
        return b;
    }

    /// <summary>Campo numérico editado em linha: confirma com Enter ou ao sair do campo, e aí renumera em cadeia.</summary>
    private TextBox CampoNumero(TermoLocal t, string campo)
    {
        // The original value is captured when the field is built. Confirmar compares against it,
        // and Escape or a failed edit restores it.
        string valor = campo == "folha" ? t.Folha : t.NumeroTermo;
        var tb = new TextBox { Text = valor };
        tb.Padding = new(6, 3);
        tb.FontSize = 12.5;
        tb.MinHeight = 0;
        ToolTip.SetTip(tb, campo == "folha" ? "Folha (Enter confirma)" : "Número do termo (Enter confirma)");
        // Latch so that Enter followed by the loss of focus does not apply the same edit twice
        // from this field instance.
        bool confirmado = false;
        void Confirmar()
        {
            if (confirmado) return;
            string novo = (tb.Text ?? "").Trim();
            // Unchanged text returns before the latch is set, so the field still accepts a later
            // edit.
            if (novo == valor) return;
            confirmado = true;
            try
            {
                // The last argument is the "Ajustar os seguintes" checkbox; per its tooltip,
                // following terms then shift by the same difference. The return value is the
                // number of terms changed, and 0 produces no message.
                int afetados = Edicao.Renumerar(_livro, t.Id, campo, novo, _cascata.IsChecked == true);
                if (afetados > 0)
                {
                    Alterou = true;
                    Avisar($"{(afetados == 1 ? "1 termo alterado" : afetados + " termos alterados")}.");
                }
            }
            catch (Exception ex)
            {
                tb.Text = valor; // devolve — consistência acima de tudo
                Dialogo.Mensagem(this, "Não foi possível alterar", ex.Message);
            }
            // Posted rather than run inline, so the list is rebuilt after the current key or focus
            // event finishes, not while the field raising it is still being handled.
            Dispatcher.UIThread.Post(() => Renderizar());
        }
        tb.KeyDown += (_, e) =>
        {
            // Marking Enter and Escape handled keeps them from reaching the window's handler,
            // where Escape would close the window.
            if (e.Key == Key.Enter) { e.Handled = true; Confirmar(); }
            else if (e.Key == Key.Escape) { e.Handled = true; tb.Text = valor; }
        };
        // só quando alguém não está digitando é que a lista pode ser refeita sem roubar o dedo
        tb.GotFocus += (_, _) => _digitando = true;
        // Leaving the field both re-enables timer redraws and confirms whatever was typed.
        tb.LostFocus += (_, _) => { _digitando = false; Confirmar(); };
        return tb;
    }

    private Control Linha(TermoLocal t)
    {
        // 1-based position in the current filtered list, so the number shown changes with filter,
        // search and sort order.
        int posicao = _visiveis.IndexOf(t) + 1;
        string nome = t.NomePrincipal(_livro.TipoLivro);
        string reg = t.Campo("data_registro");
        // First match wins: a negative Id (inserted locally) is "novo · a enviar", then missing,
        // reviewed and pending sync; otherwise the server status in lower case, or "pendente" when
        // it is empty.
        var (status, cor) = t.Id < 0 ? ("novo · a enviar", Tema.CorAviso)
            : t.Faltante ? ("faltante", Tema.CorNeutra)
            : t.Revisado ? ("revisado", Tema.CorSucesso)
            : t.Estado == EstadoSync.Pendente ? ("a enviar", Tema.CorAviso)
            : (string.IsNullOrEmpty(t.Status) ? "pendente" : t.Status.ToLowerInvariant(), Tema.CorMarca);
        string desc = _diag.Descrever(t.Id);
        bool problema = _diag.Tem(t.Id);
        // The Conferir column shows the diagnosis text, in the danger colour when the term has any
        // problem, with the full text as a tooltip.
        var celulaConferir = PainelUi.Celula(desc, false, false, problema ? Tema.CorPerigo : Tema.CorNeutra, 11.5);
        if (desc.Length > 0) ToolTip.SetTip(celulaConferir, desc);
        var linha = LinhaGrade(
            PainelUi.Celula(posicao.ToString(), false, false, Tema.CorNeutra, 11.5),
            PainelUi.Celula(t.PaginaNumero?.ToString() ?? "—", false, false, null, 12),
            CampoNumero(t, "numero_termo"),
            CampoNumero(t, "folha"),
            PainelUi.Celula(string.IsNullOrWhiteSpace(nome) ? (t.Id < 0 ? "(termo inserido)" : "(sem nome)") : nome, false, false, null, 12.5),
            PainelUi.Celula(reg.Length > 0 ? reg : "—", false, false, null, 12),
            Ui.Pilula(status, cor, null),
            celulaConferir);
        var borda = new Border
        {
            Child = linha, Padding = new(4, 3), BorderThickness = new(3, 0, 0, 0)
        };
        // Rows with a problem get a red 3-pixel left edge; other rows keep the edge without a
        // brush.
        if (problema) borda.BorderBrush = Tema.Perigo;
        return borda;
    }

    /// <summary>
    /// Chip counts. The diagnosis-based filters count the size of their set, "problemas" and
    /// "novos" count terms, and anything else counts all terms.
    /// </summary>
    private int ContarFiltro(string f, List<TermoLocal> todos) => f switch
    {
        "problemas" => todos.Count(t => _diag.Tem(t.Id)),
        "repetidos" => _diag.Duplicados.Count,
        "saltos" => _diag.DepoisDeSalto.Count,
        "ordem" => _diag.ForaDeOrdem.Count,
        "folha" => _diag.FolhaIrregular.Count,
        "semimagem" => _diag.SemImagem.Count,
        "novos" => todos.Count(t => t.Id < 0),
        _ => todos.Count
    };

    /// <summary>
    /// The per-term test behind the chip counts: membership in the matching diagnosis set, or a
    /// negative Id for "novos".
    /// </summary>
    private bool Passa(TermoLocal t) => _filtro switch
    {
        "problemas" => _diag.Tem(t.Id),
        "repetidos" => _diag.Duplicados.Contains(t.Id),
        "saltos" => _diag.DepoisDeSalto.Contains(t.Id),
        "ordem" => _diag.ForaDeOrdem.Contains(t.Id),
        "folha" => _diag.FolhaIrregular.Contains(t.Id),
        "semimagem" => _diag.SemImagem.Contains(t.Id),
        "novos" => t.Id < 0,
        _ => true
    };

    /// <summary>Redesenha os termos, os filtros e o diagnóstico. Mantém o que era visível intacto se nada mudou
    /// (digitando no campo Número dentro da lista, a lista nunca pode ser refeita no meio da edição).</summary>
    private void Renderizar(bool manterSelecao = true)
    {
        List<TermoLocal> todos;
        int pendentes, comErro;
        List<OperacaoEdicao> erros;
        // The book object is the lock shared with the other reads in this window. Terms, diagnosis
        // and queue counts are taken together so they describe the same state.
        lock (_livro)
        {
            todos = _ordem.SelectedIndex == 1 ? EdicaoLivro.OrdemFisica(_livro.Termos) : EdicaoLivro.Ordenados(_livro.Termos);
            _diag = EdicaoLivro.Diagnosticar(_livro);
            pendentes = _livro.ContarEdicoesPendentes();
            comErro = _livro.ContarEdicoesComErro();
            // Copied into a list inside the lock, so the band below works on a snapshot.
            erros = _livro.Edicoes.Where(e => e.Estado == EstadoSync.Erro).ToList();
        }

        _titulo.Text = _livro.Titulo + (string.IsNullOrWhiteSpace(_livro.Descricao) ? "" : "  ·  " + _livro.Descricao);
        var partes = new List<string>
        {
            $"{todos.Count} termo(s)"
            , $"começa no termo {_livro.TermoInicial}, folha {_livro.FolhaInicial}"
            , $"{_livro.TermosPorFolha} termo(s) por folha"
        };
        // With pending edits, shows their count. With none pending and no errors, says everything
        // was sent. With errors but none pending, adds an empty part that the Where below drops.
        partes.Add(pendentes > 0 ? $"{pendentes} edição(ões) aguardando envio" : comErro == 0 ? "edições enviadas ao Vênus" : "");
        // Missing numbers are summarised as ranges by Faixas, e.g. "faltam os números 3-5, 9".
        if (_diag.NumerosFaltando.Count > 0) partes.Add("faltam os números " + Faixas(_diag.NumerosFaltando));
        _subtitulo.Text = string.Join("  ·  ", partes.Where(p => p.Length > 0));

        var proximo = Edicao.ProximoDesfazer(_livro);
        _desfazer.IsEnabled = proximo != null;
        ToolTip.SetTip(_desfazer, proximo == null ? "Nada para desfazer" : "Desfazer: " + proximo + " (Ctrl+Z)");

        // Only the first refused edit is shown. Per its own message, the edits after it wait until
        // it is resolved.
        if (erros.Count > 0)
        {
            var op = erros[0];
            var sp = Ui.Coluna(6,
                Ui.Texto("O Vênus recusou uma edição: " + op.Descricao, 13, FontWeight.SemiBold, Tema.Perigo, Avalonia.Media.TextWrapping.Wrap),
                Ui.Texto(op.Mensagem, 12.5, null, null, Avalonia.Media.TextWrapping.Wrap),
                Ui.Secundario("As edições seguintes esperam esta ser resolvida.", 11.5),
                Ui.Linha(8,
                    Ui.Botao("Tentar de novo", () => { Edicao.TentarDeNovo(_livro); Renderizar(); }),
                    Ui.Botao("Descartar esta edição", async () =>
                    {
                        if (!await Dialogo.Confirmar(this, "Descartar a edição",
                            "\"" + op.Descricao + "\" sai da fila e não será aplicada no Vênus. Depois, use \"Atualizar\" na tela de revisão para ver o livro como está no Vênus.",
                            "Descartar", "Cancelar", true)) return;
                        // The refused edit is removed from the queue, then TentarDeNovo runs for
                        // what remains, and Alterou is set so the review screen reloads.
                        Edicao.DescartarEdicao(_livro, op.Id);
                        Edicao.TentarDeNovo(_livro);
                        Alterou = true;
                        Renderizar();
                    })));
            var faixa = Ui.Cartao(sp, 12);
            faixa.Margin = new(16, 10, 16, 0);
            _faixaErro.Content = faixa;
        }
        else _faixaErro.Content = null;

        // filtros
        _filtros.Children.Clear();
        foreach (var (id, rotulo) in FiltrosDef)
        {
            int n = ContarFiltro(id, todos);
            if (id != "todos" && id != "problemas" && n == 0 && _filtro != id) continue; // esconde os que não se aplicam
            // Clicking a chip stores its Id and redraws. Each loop iteration captures its own id.
            var chip = Ui.Botao($"{rotulo} ({n})", () => { _filtro = id; Renderizar(); }, "chip");
            if (id == _filtro) chip.Classes.Add("ativo");
            chip.Margin = new(0, 0, 6, 6);
            _filtros.Children.Add(chip);
        }

        // lista filtrada
        string busca = Cidades.Normalizar(_busca.Text);
        // A term matches when its normalised "number fl folio pag page name" text contains the
        // search, or when its number equals the normalised search exactly. For example, "fl 3"
        // matches folio 3 and also folio 30.
        _visiveis = todos.Where(Passa).Where(t => busca.Length == 0
            || Cidades.Normalizar($"{t.NumeroTermo} fl {t.Folha} pag {t.PaginaNumero} {t.NomePrincipal(_livro.TipoLivro)}").Contains(busca)
            || t.NumeroTermo == busca).ToList();

        // assinatura simples para so refazer quando algo relevante mudou
        string assinaturaLinhas = string.Join(",", _visiveis.Select(t => $"{t.Id}:{t.NumeroTermo}:{t.Folha}:{t.ImagemTermo}:{t.ImagemTermoVerso}:{t.Status}:{t.Campo("data_registro")}:{(int)t.Estado}:{(_diag.Tem(t.Id) ? 1 : 0)}"));
        string ext = "|" + _ordem.SelectedIndex;
        string assinatura = assinaturaLinhas + ext;
        if (assinatura != _assinatura)
        {
            // Selected Ids are captured before the rebind and reapplied after it through
            // Selecionar, which keeps only those still visible.
            var antes = manterSelecao ? SelecionadosIds() : new List<int>();
            // Suppresses the SelectionChanged handler while the new list replaces the old one.
            _ignorarSelecao = true;
            _lista.ItemsSource = _visiveis;
            _ignorarSelecao = false;
            _assinatura = assinatura;
            Selecionar(antes);
        }
        // Shows "N de M" only when a filter or search hides terms. Executar may overwrite this
        // text with its message right after.
        _contagem.Text = _visiveis.Count == todos.Count ? $"{todos.Count} termo(s)" : $"{_visiveis.Count} de {todos.Count} termo(s)";
        // Runs even when the list was not rebound, so the buttons and detail panel reflect the
        // latest data.
        MostrarSelecao();
    }

    private static string Faixas(List<int> nums)
    {
        var grupos = new List<string>();
        int i = 0;
        // Emits at most six groups. The outer loop's increment moves i past the end of the
        // previous run.
        for (; i < nums.Count && grupos.Count < 6; i++)
        {
            int inicio = nums[i];
            while (i + 1 < nums.Count && nums[i + 1] == nums[i] + 1) i++;
            grupos.Add(inicio == nums[i] ? inicio.ToString() : $"{inicio}-{nums[i]}");
        }
        // The ellipsis marks numbers left out after the sixth group.
        return string.Join(", ", grupos) + (i < nums.Count ? "…" : "");
    }

    /// <summary>
    /// Returns an empty list when SelectedItems is null.
    /// </summary>
    private List<int> SelecionadosIds() => _lista.SelectedItems?.OfType<TermoLocal>().Select(t => t.Id).ToList() ?? new();

    /// <summary>Termos selecionados, em ordem de sequência.</summary>
    private List<TermoLocal> Selecionados()
    {
        var ids = SelecionadosIds().ToHashSet();
        // Looks the live terms up in the book by Id under the lock, instead of using the list's
        // item objects.
        lock (_livro) return EdicaoLivro.Ordenados(_livro.Termos.Where(t => ids.Contains(t.Id)));
    }

    /// <summary>
    /// With several selected, single-term actions reached from the keyboard (Alt+↑/↓) act on the
    /// first one in sequence order.
    /// </summary>
    private TermoLocal? Selecionado() => Selecionados().FirstOrDefault();

    private void Selecionar(IEnumerable<int> ids)
    {
        // Ids not present in _visiveis are silently dropped; an empty set clears the selection.
        var alvo = ids.ToHashSet();
        _ignorarSelecao = true;
        _lista.SelectedItems?.Clear();
        TermoLocal? primeiro = null;
        foreach (var t in _visiveis.Where(t => alvo.Contains(t.Id)))
        {
            _lista.SelectedItems?.Add(t);
            primeiro ??= t;
        }
        // Scrolls to the first matching term in list order.
        if (primeiro != null) _lista.ScrollIntoView(primeiro);
        _ignorarSelecao = false;
        // Called once here because the handler was suppressed during the individual additions.
        MostrarSelecao();
    }

    private void MostrarSelecao()
    {
        var sel = Selecionados();
        foreach (var b in _acoesUm) b.IsEnabled = sel.Count == 1;
        foreach (var b in _acoesVarios) b.IsEnabled = sel.Count >= 1;

        _detalhe.Children.Clear();
        if (sel.Count == 0)
        {
            _selecaoTexto.Text = "Selecione um termo";
            _detalhe.Children.Add(Ui.Secundario("Clique num termo para ver a imagem. Ctrl e Shift selecionam vários.", 12));
            _visualizador.Limpar("Selecione um termo na lista.");
            _ultimoMostrado = 0;
            return;
        }
        // With several selected, the detail shows the term range, then execution falls through to
        // load the first term's images.
        if (sel.Count > 1)
        {
            _selecaoTexto.Text = $"{sel.Count} termos selecionados";
            _detalhe.Children.Add(Ui.Secundario($"Do termo {sel[0].NumeroTermo} ao {sel[^1].NumeroTermo}. Dá para inverter frente/verso ou excluir todos de uma vez.", 12));
        }
        var t = sel[0];
        if (sel.Count == 1)
        {
            // For example "Termo 12 · folha 3 · página 25"; the folio and page parts are left out
            // when empty.
            _selecaoTexto.Text = "Termo " + t.NumeroTermo + (string.IsNullOrEmpty(t.Folha) ? "" : " · folha " + t.Folha) + (t.PaginaNumero is int p ? $" · página {p}" : "");
            string nome = t.NomePrincipal(_livro.TipoLivro);
            if (!string.IsNullOrWhiteSpace(nome)) _detalhe.Children.Add(Ui.Texto(nome, 13, null, null, Avalonia.Media.TextWrapping.Wrap));
            string desc = _diag.Descrever(t.Id);
            if (desc.Length > 0) _detalhe.Children.Add(Ui.Faixa("Conferir: " + desc + ".", "aviso"));
            if (t.Id < 0) _detalhe.Children.Add(Ui.Faixa("Termo inserido aqui: vai para o Vênus na próxima sincronização.", "info"));
        }

        // The viewer reloads only when the first selected term changes. Callers that change images
        // reset _ultimoMostrado to 0 first.
        if (_ultimoMostrado == t.Id) return;
        _ultimoMostrado = t.Id;
        var imgs = new List<(string Rotulo, string Caminho)>();
        int n = 0;
        foreach (var nome in t.Imagens())
        {
            n++;
            // The first image is "Frente", an image whose name equals the back image is "Verso",
            // and the rest are numbered. Three images with the second as back give Frente, Verso,
            // Imagem 3.
            imgs.Add((n == 1 ? "Frente" : nome == t.ImagemTermoVerso ? "Verso" : $"Imagem {n}",
                _ctx.Repositorio.CaminhoImagem(_livro, "termo", nome)));
        }
        // With no images, the viewer message depends on whether the term is marked as missing.
        if (imgs.Count == 0) { _visualizador.Limpar(t.Faltante ? "Registro faltante: lançado sem imagem." : "Este termo não tem imagem."); return; }
        _visualizador.Mostrar(imgs, t.RotacaoVisual);
    }

    /// <summary>
    /// The message uses the count line, so the next Renderizar replaces it.
    /// </summary>
    private void Avisar(string texto) => _contagem.Text = texto;

    private void Executar(Func<string?> acao)
    {
        try
        {
            // The action returns the message to show, or null to leave the count line as the
            // redraw left it.
            string? mensagem = acao();
            Alterou = true;
            Renderizar();
            // The message is shown after the redraw, because Renderizar rewrites the count line.
            if (mensagem != null) Avisar(mensagem);
        }
        catch (Exception ex)
        {
            // On an exception the dialog shows its message; Alterou is not set and no redraw
            // happens.
            Dialogo.Mensagem(this, "Não foi possível", ex.Message);
        }
    }

    private void Desfazer()
    {
        // The selection is captured before the undo and restored afterwards, limited to terms
        // still visible.
        var manter = SelecionadosIds();
        Executar(() => Edicao.Desfazer(_livro) is { } d ? "Desfeito: " + d : "Nada para desfazer.");
        // The undo may have changed the images of the term still selected: the viewer reloads.
        _ultimoMostrado = 0;
        Selecionar(manter);
    }

    private void Mover(int direcao)
    {
        var t = Selecionado();
        if (t == null) return;
        // TrocarComVizinho returns false when no term exists in that direction; null leaves no
        // message.
        Executar(() => Edicao.TrocarComVizinho(_livro, t.Id, direcao) ? null : "Não há termo nessa direção.");
        // Reselects the same term Id, which after the swap carries the neighbour's number and
        // folio.
        Selecionar([t.Id]);
    }

    private void InverterFaces()
    {
        // Captured before Executar, whose redraw can rebind the list, so the same terms are
        // reselected afterwards.
        var sel = Selecionados();
        Executar(() =>
        {
            // The return value is the number of terms whose faces were swapped; the message treats
            // 0 as none having a back image.
            int n = Edicao.TrocarFaces(_livro, sel.Select(t => t.Id));
            return n > 0 ? $"Frente e verso invertidos em {n} termo(s)." : "Nenhum dos termos selecionados tem verso.";
        });
        _ultimoMostrado = 0;
        Selecionar(sel.Select(t => t.Id));
    }

    private void RemoverVerso()
    {
        var t = Selecionado();
        if (t == null) return;
        Executar(() => Edicao.RemoverVerso(_livro, t.Id) ? "Verso removido do termo." : "Este termo não tem verso.");
        _ultimoMostrado = 0;
        Selecionar([t.Id]);
    }

    private async System.Threading.Tasks.Task ExcluirAsync()
    {
        var sel = Selecionados();
        if (sel.Count == 0) return;
        // Reviewed terms and terms with unsent changes are counted only to add warnings to the
        // confirmation text.
        int revisados = sel.Count(t => t.Revisado);
        int naoEnviadas = sel.Count(t => t.Estado == EstadoSync.Pendente);
        string msg = (sel.Count == 1
            ? $"Excluir o termo {sel[0].NumeroTermo}" + (string.IsNullOrEmpty(sel[0].Folha) ? "" : " (folha " + sel[0].Folha + ")") + "?"
            : $"Excluir {sel.Count} termos (do {sel[0].NumeroTermo} ao {sel[^1].NumeroTermo})?") +
                   (revisados > 0 ? $"\n\n{revisados} deles já foi(ram) revisado(s)." : "") +
                   (naoEnviadas > 0 ? $"\n{naoEnviadas} tem revisão ainda não enviada, que será perdida." : "") +
                   "\n\nOs números dos outros termos não mudam (use \"Renumerar\" se precisar). A exclusão não pode ser desfeita.";
        if (!await Dialogo.Confirmar(this, "Excluir termos", msg, "Excluir", "Cancelar", true)) return;

        // termo seguinte à seleção (ou o último que sobrar) para recolocar a seleção depois
        List<TermoLocal> todos;
        lock (_livro) todos = EdicaoLivro.Ordenados(_livro.Termos);
        var ids = sel.Select(t => t.Id).ToHashSet();
        // Picks the first unselected term after the first selected one in sequence, or else the
        // last unselected term. With terms 1–10, deleting 4 and 6 selects 5; deleting 9 and 10
        // selects 8.
        var seguir = todos.SkipWhile(t => !ids.Contains(t.Id)).FirstOrDefault(t => !ids.Contains(t.Id))
                     ?? todos.LastOrDefault(t => !ids.Contains(t.Id));
        Executar(() => $"{Edicao.Excluir(_livro, ids)} termo(s) excluído(s).");
        // When every term was deleted, nothing is selected.
        if (seguir != null) Selecionar([seguir.Id]);
    }

    private async System.Threading.Tasks.Task InserirAsync(bool depois)
    {
        var refT = Selecionado();
        List<TermoLocal> todos;
        lock (_livro) todos = EdicaoLivro.Ordenados(_livro.Termos);
        // With no selection, "depois" refers to the last term and "antes" to the first; in an
        // empty book refT stays null.
        if (refT == null && todos.Count > 0) refT = depois ? todos[^1] : todos[0];
        // Uses the reference number when it parses. Otherwise it uses TermoInicial, minus 1 for
        // "depois", so an empty book starting at 1 suggests 1 either way.
        long baseNum = EdicaoLivro.Numero(refT?.NumeroTermo) ?? (_livro.TermoInicial - (depois ? 1 : 0));
        // With reference 12, "depois" suggests 13 and "antes" suggests 12.
        long sugestaoNum = depois ? baseNum + 1 : baseNum;

        var form = new Formulario(depois ? "Inserir termos depois" : "Inserir termos antes",
            refT == null ? "O livro não tem termos: os novos começam a sequência." :
            (depois ? "Depois" : "Antes") + " do termo " + refT.NumeroTermo + (string.IsNullOrEmpty(refT.Folha) ? "" : ", folha " + refT.Folha) +
            ". Os termos entram em branco (sem imagem): dá para anexar a imagem e revisar depois.", 500);
        var qtd = form.Numero("Quantos termos", 1);
        var num = form.Numero("Número do primeiro", sugestaoNum);
        form.Juntar(2);
        // Defaults to the reference term's folio, or the book's initial folio when there is no
        // reference.
        var folha = form.Texto("Folha", refT?.Folha ?? _livro.FolhaInicial.ToString());
        var desl = form.Marcar("Avançar a numeração dos termos seguintes", true,
            "Os termos depois deste avançam a quantidade inserida (evita números repetidos).");
        var deslFolhas = form.Numero("Avançar as folhas seguintes em", 0, "Use quando inserir uma folha inteira que faltava (ex.: 1).");
        // Quantity 1–200, first number at least 1, folio advance 0–50; the form is only accepted
        // when this returns null.
        form.Validar = () =>
        {
            if (Formulario.LerNumero(qtd) is < 1 or > 200) return "Quantidade de 1 a 200.";
            if (Formulario.LerNumero(num) < 1) return "Número inicial inválido.";
            if (Formulario.LerNumero(deslFolhas) is < 0 or > 50) return "Avanço das folhas de 0 a 50.";
            return null;
        };
        if (!await form.Mostrar(this, "Inserir")) return;

        // The filter is reset to all before inserting. Otherwise new terms hidden by the active
        // filter could not be selected; Executar then redraws and keeps its message on the count line.
        _filtro = "todos";
        // This redraw makes _visiveis include every term before the new Ids are selected.
        Renderizar();
        // Assigned inside the action. If Inserir throws, the list stays empty and Selecionar
        // clears the selection.
        var novos = new List<int>();
        Executar(() =>
        {
            // Id 0 is passed as the reference when the book had no terms.
            novos = Edicao.Inserir(_livro, refT?.Id ?? 0, depois, (int)Formulario.LerNumero(qtd), (int)Formulario.LerNumero(num),
                folha.Text ?? "", desl.IsChecked == true, (int)Formulario.LerNumero(deslFolhas));
            return $"{novos.Count} termo(s) inserido(s).";
        });
        Selecionar(novos);
    }

    private async System.Threading.Tasks.Task RenumerarSequenciaAsync(int? aPartirDe)
    {
        TermoLocal? t;
        // A null start, or an Id not found in the book, leaves t null, and the dialog then offers
        // the whole-book renumbering.
        lock (_livro) t = aPartirDe == null ? null : _livro.Termos.FirstOrDefault(x => x.Id == aPartirDe);
        var form = new Formulario(t == null ? "Renumerar a sequência" : "Renumerar a partir do termo " + t.NumeroTermo,
            t == null ? "Numera todos os termos do livro em ordem. Bom depois de inserir, excluir ou mover termos."
                      : "Numera este termo e todos os seguintes em ordem; os anteriores não mudam.", 520);
        // From a term, the defaults are its own number and folio when they parse, else 1; for the
        // whole book, the book's initial values.
        var ti = form.Numero(t == null ? "Primeiro termo" : "Número deste termo", t == null ? _livro.TermoInicial : EdicaoLivro.Numero(t.NumeroTermo) ?? 1);
        var fi = form.Numero(t == null ? "Primeira folha" : "Folha deste termo", t == null ? _livro.FolhaInicial : EdicaoLivro.Numero(t.Folha) ?? 1);
        // Shows at least 1 even if the book stores 0 or less, which also keeps the default inside
        // the 1–20 check below.
        var tpf = form.Numero("Termos por folha", Math.Max(1, _livro.TermosPorFolha));
        form.Juntar(3);
        // The default order follows the list's current sort combobox.
        var ordem = form.Opcoes("Ordem", new[] { "Ordem atual da sequência (número do termo)", "Ordem das páginas do livro (imagens)" }, _ordem.SelectedIndex,
            "Pelas páginas: corrige termos que estão numerados fora do lugar.");
        var numerar = form.Marcar("Numerar os termos", true);
        var folhas = form.Marcar("Numerar as folhas", true);
        form.Juntar(2);
        if (t != null) form.Adicionar(Ui.Secundario("Dica: a contagem de folha começa neste termo — se ele está no meio de uma folha, os termos por folha contam a partir dele.", 11));
        form.Validar = () =>
        {
            if (Formulario.LerNumero(ti) < 1 || Formulario.LerNumero(fi) < 1) return "Termo e folha devem ser maiores que zero.";
            if (Formulario.LerNumero(tpf) is < 1 or > 20) return "Termos por folha de 1 a 20.";
            // At least one of the two checkboxes must be ticked.
            if (numerar.IsChecked != true && folhas.IsChecked != true) return "Marque o que numerar.";
            return null;
        };
        if (!await form.Mostrar(this, "Renumerar")) return;

        var manter = SelecionadosIds();
        Executar(() =>
        {
            // Index 1 of the order option renumbers by page order. The return value is the count
            // of terms changed, and 0 gets its own message.
            int n = Edicao.RenumerarSequencia(_livro, (int)Formulario.LerNumero(ti), (int)Formulario.LerNumero(fi), (int)Formulario.LerNumero(tpf),
                ordem.SelectedIndex == 1, aPartirDe, numerar.IsChecked == true, folhas.IsChecked == true);
            return n > 0 ? $"{n} termo(s) renumerado(s)." : "A numeração já estava assim.";
        });
        Selecionar(manter);
    }

    private async System.Threading.Tasks.Task AnoDatasAsync()
    {
        var sel = Selecionados();
        var form = new Formulario("Ano das datas de registro", "Troca só o ano (dd/mm/AAAA) da data de registro. Termos sem data ficam como estão; não marca nada como revisado.", 480);
        var ano = form.Numero("Novo ano", _livro.Ano ?? DateTime.Now.Year);
        // With no selection the only option is "all terms", so index 0 means the whole book in
        // that case.
        var escopo = form.Opcoes("Aplicar em", sel.Count > 0
            ? new[] { $"Termos selecionados ({sel.Count})", "Todos os termos do livro" } : new[] { "Todos os termos do livro" }, 0);
        // The year must be within 1800–2100; the form is not accepted otherwise.
        form.Validar = () => Formulario.LerNumero(ano) is < 1800 or > 2100 ? "Ano de 1800 a 2100." : null;
        if (!await form.Mostrar(this, "Aplicar")) return;

        List<int> ids;
        lock (_livro)
            ids = sel.Count > 0 && escopo.SelectedIndex == 0 ? sel.Select(t => t.Id).ToList() : _livro.Termos.Select(t => t.Id).ToList();
        Executar(() =>
        {
            int n = Edicao.AlterarAnoDatas(_livro, (int)Formulario.LerNumero(ano), ids);
            return n > 0 ? $"Ano alterado em {n} data(s). A matrícula CNJ é refeita no Vênus." : "Nenhuma data precisava mudar.";
        });
    }

    private async System.Threading.Tasks.Task DadosLivroAsync()
    {
        // Only when this is true are the description and year fields built; others edit just the
        // numbering fields.
        bool admin = _ctx.Config.PodeCadastrar;
        var form = new Formulario("Dados do livro", admin ? null : "Descrição e ano do livro são alterados por administradores.", 480);
        var ti = form.Numero("Termo inicial", _livro.TermoInicial);
        var fi = form.Numero("Folha inicial", _livro.FolhaInicial);
        var tpf = form.Numero("Termos por folha", Math.Max(1, _livro.TermosPorFolha));
        form.Juntar(3);
        TextBox? desc = null, ano = null;
        if (admin)
        {
            desc = form.Texto("Descrição", _livro.Descricao);
            ano = form.Texto("Ano do livro", _livro.Ano?.ToString() ?? "", "Vazio = sem ano. O Vênus move a pasta das imagens junto.");
        }
        form.Validar = () =>
        {
            if (Formulario.LerNumero(ti) < 1 || Formulario.LerNumero(fi) < 1) return "Termo e folha iniciais devem ser maiores que zero.";
            if (Formulario.LerNumero(tpf) is < 1 or > 20) return "Termos por folha de 1 a 20.";
            // The year is checked only when non-empty, since an empty field means no year.
            if (ano != null && (ano.Text ?? "").Trim().Length > 0 && Formulario.LerNumero(ano) is < 1800 or > 2100) return "Ano de 1800 a 2100.";
            return null;
        };
        if (!await form.Mostrar(this, "Salvar")) return;

        var mud = new DadosLivroEdicao
        {
            TermoInicial = (int)Formulario.LerNumero(ti),
            FolhaInicial = (int)Formulario.LerNumero(fi),
            TermosPorFolha = (int)Formulario.LerNumero(tpf)
        };
        if (admin)
        {
            // The description is set only when its trimmed text differs from the current one; null
            // means unchanged.
            if ((desc!.Text ?? "").Trim() != _livro.Descricao) mud.Descricao = (desc.Text ?? "").Trim();
            // An empty field becomes null, so clearing the year counts as a change when the book
            // had one.
            int? novoAno = (ano!.Text ?? "").Trim().Length == 0 ? null : (int)Formulario.LerNumero(ano);
            // AlteraAno separates "set the year to null" from "leave the year alone", which a null
            // Ano alone cannot express.
            if (novoAno != _livro.Ano) { mud.AlteraAno = true; mud.Ano = novoAno; }
        }
        // Values equal to the current ones become null, so only changed fields are sent.
        if (mud.TermoInicial == _livro.TermoInicial) mud.TermoInicial = null;
        if (mud.FolhaInicial == _livro.FolhaInicial) mud.FolhaInicial = null;
        if (mud.TermosPorFolha == _livro.TermosPorFolha) mud.TermosPorFolha = null;
        // Nothing changed, so no edit is queued and the window is not marked as changed.
        if (mud.Descricao == null && !mud.AlteraAno && mud.TermoInicial == null && mud.FolhaInicial == null && mud.TermosPorFolha == null) return;

        Executar(() =>
        {
            Edicao.AlterarDadosLivro(_livro, mud);
            return "Dados do livro alterados (os termos não são renumerados: use \"Renumerar sequência\").";
        });
    }

    private async System.Threading.Tasks.Task AnexarImagemAsync()
    {
        var t = Selecionado();
        if (t == null) return;
        var arquivos = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Imagem para o termo " + t.NumeroTermo, AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Imagens") { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.webp" } } }
        });
        // Returns when the dialog was cancelled or the picked file has no local path.
        string? caminho = arquivos.FirstOrDefault()?.TryGetLocalPath();
        if (caminho == null) return;

        // Without a front image, the only choice is "frente" and no dialog appears; otherwise
        // front, back or extra are offered.
        var faces = string.IsNullOrEmpty(t.ImagemTermo)
            ? new[] { ("frente", "Frente (o termo não tem imagem)") }
            : new[] { ("frente", "Trocar a frente"), ("verso", string.IsNullOrEmpty(t.ImagemTermoVerso) ? "Usar como verso" : "Trocar o verso"),
                      ("extra", "Acrescentar como imagem extra") };
        string face = faces[0].Item1;
        if (faces.Length > 1)
        {
            var form = new Formulario("Anexar imagem", Path.GetFileName(caminho), 440);
            // Preselects "Usar como verso" when there is no back image, otherwise "extra".
            var escolha = form.Opcoes("Como usar a imagem", faces.Select(x => x.Item2),
                string.IsNullOrEmpty(t.ImagemTermoVerso) ? 1 : 2);
            if (!await form.Mostrar(this, "Anexar")) return;
            // Math.Max maps an index of -1 (nothing chosen) to the first option.
            face = faces[Math.Max(0, escolha.SelectedIndex)].Item1;
        }
        Executar(() =>
        {
            Edicao.AnexarImagem(_livro, t.Id, caminho, face);
            return "Imagem anexada (vai para o Vênus na fila).";
        });
        // Forces the viewer to reload the term's images after the attachment.
        _ultimoMostrado = 0;
        Selecionar([t.Id]);
    }

    private async void AoTeclar(object? sender, KeyEventArgs e)
    {
        // Meta counts as Ctrl, so Cmd+Z and Cmd+F work where that key is the modifier.
        bool ctrl = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
        bool alt = (e.KeyModifiers & KeyModifiers.Alt) != 0;
        // Keys typed in any text box are ignored here unless Ctrl or Meta is held, so Delete,
        // Escape and Alt+arrows only act on the list outside the fields.
        if (e.Source is TextBox && !ctrl) return; // não atrapalha a digitação do Número/Folha/busca
        if (ctrl && e.Key == Key.Z) { e.Handled = true; Desfazer(); }
        else if (alt && e.Key == Key.Up) { e.Handled = true; Mover(-1); }
        else if (alt && e.Key == Key.Down) { e.Handled = true; Mover(1); }
        else if (e.Key == Key.Delete) { e.Handled = true; await ExcluirAsync(); }
        else if (ctrl && e.Key == Key.F) { e.Handled = true; _busca.Focus(); }
        else if (e.Key == Key.Escape) { e.Handled = true; Close(); }
    }
}
