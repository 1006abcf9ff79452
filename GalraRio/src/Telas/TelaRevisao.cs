/*
 * Runs the screen for reviewing one local book term by term. A header shows counters, the term
 * list can be filtered and searched, an image viewer shows the pages, and an editable form holds
 * the fields. Every switch of term (from the list, the arrows, the keyboard or after saving) goes
 * through IrParaAsync. IrParaAsync first guards unsaved edits with ConfirmarSaidaDoTermoAsync,
 * then loads the images and rebuilds the form with MontarFormulario. Each form field registers a
 * reader closure in _leitores. LerFormulario snapshots those readers into _valoresAbertos right
 * after each build, and TemAlteracao compares the live values against that snapshot. Save, discard
 * and conflict actions go through _ctx.Revisao and then refresh the header, list and form.
 * AtualizarEstadoSync redraws only when its signature strings change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using GalraRio.Nucleo;

namespace GalraRio.Telas;

/// <summary>
/// Revisão termo a termo: o operador abre a página (imagem à esquerda, campos à direita), confere contra a
/// imagem e corrige. As alterações ficam só no PC até ele mandar — a barra mostra o que está pendente.
/// </summary>
public sealed class TelaRevisao : UserControl
{
    /// <summary>
    /// Filters in display order. The position of each entry is the SelectedIndex that Filtrados and
    /// Proximo switch on (1 = to review, 3 = pending, 5 = missing), so reordering or inserting
    /// entries changes which filter runs.
    /// </summary>
    private static readonly string[] Filtros =
        ["Todos os termos", "A revisar", "Revisados", "Aguardando envio", "Com conflito ou erro", "Registros faltantes"];

    private readonly JanelaPrincipal _janela;
    private readonly Contexto _ctx;
    /// <summary>
    /// Not readonly because AtualizarDoServidorAsync replaces it with the book returned by
    /// AtualizarAsync. Term collections and counters are read under lock on this object.
    /// </summary>
    private LivroLocal _livro;
    private readonly ListBox _lista;
    private readonly TextBox _busca;
    private readonly ComboBox _filtro;
    private readonly TextBlock _contagem;
    /// <summary>
    /// Set to true while code itself changes the list's ItemsSource or SelectedItem. The
    /// SelectionChanged handler then skips IrParaAsync, which would otherwise prompt for unsaved
    /// edits or reload the term being shown.
    /// </summary>
    private bool _ignorarSelecao;
    private readonly TextBlock _titulo, _estatisticas;
    private readonly Border _faixaReserva;
    private readonly TextBlock _faixaReservaTexto;
    private readonly Controles.VisualizadorImagem _visualizador;
    private readonly StackPanel _formulario;
    private readonly ScrollViewer _rolagemFormulario;
    private readonly Button _salvar, _salvarProximo, _descartar;
    private readonly Grid _principal;
    private readonly ContentControl _progressoLivro;
    /// <summary>
    /// Label TextBlocks of the header buttons, collected by BotaoCab so that AjustarLayout can hide
    /// them all together when the window is narrow.
    /// </summary>
    private readonly List<TextBlock> _textosCabecalho = [];
    private Border? _bordaLista;
    /// <summary>
    /// Assigned in the constructor before any layout pass can call AjustarLayout; that method still
    /// checks it for null.
    /// </summary>
    private GridSplitter _divisorLista = null!;
    /// <summary>
    /// Largura do formulário à direita: só o divisor entre imagem e campos a muda, e ela fica guardada
    /// para a próxima vez.
    /// </summary>
    private double _larguraForm = 420;
    /// <summary>null = a lista de termos aparece de acordo com o tamanho da janela.</summary>
    private bool? _listaVisivelManual;
    /// <summary>
    /// Term currently shown. It is null until the first IrParaAsync and stays null for a book
    /// without terms; the form, save and discard paths return early in that case.
    /// </summary>
    private TermoLocal? _termo;
    /// <summary>Leitura dos campos editáveis, na ordem do catálogo.</summary>
    private readonly Dictionary<string, Func<string>> _leitores = [];
    /// <summary>Valores como estavam ao abrir o termo — base do "houve alteração".</summary>
    private Dictionary<string, string> _valoresAbertos = [];
    /// <summary>Estado da lista e do termo no último render — o timer só redesenha quando isso muda.</summary>
    private string _assinaturaLista = "", _assinaturaTermo = "";

    /// <summary>
    /// Builds the whole control tree once: header, reservation banner, term list, action bar and
    /// the five-column main grid. It then fills the header and list, and defers opening a term
    /// until the control is attached to the visual tree.
    /// </summary>
    public TelaRevisao(JanelaPrincipal janela, LivroLocal livro)
    {
        _janela = janela;
        _ctx = janela.Ctx;
        _livro = livro;

        _lista = new ListBox();
        _busca = new TextBox { Watermark = "Buscar termo, folha ou nome…" };
        _filtro = new ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        _contagem = Ui.Secundario("", 11.5);
        _titulo = Ui.Titulo("", 17);
        _estatisticas = Ui.Secundario("", 12.0);
        _faixaReservaTexto = Ui.Texto("", 12.5);
        _visualizador = new Controles.VisualizadorImagem();
        _formulario = new StackPanel { Spacing = 10 };
        _rolagemFormulario = new ScrollViewer();
        _principal = new Grid();
        _progressoLivro = new ContentControl();

        var cabecalho = Ui.Grade("Auto,Auto,*,Auto", "Auto");
        // Each header action is wrapped in an async lambda so it can be awaited inside the
        // button's plain Action callback.
        var voltar = BotaoCab(Icones.Voltar, "Livros", async () => await VoltarAsync(), null, "Voltar para a lista de livros");
        var btnLista = Ui.BotaoIcone(Icones.Painel, null, AlternarLista,
            dica: "Mostrar ou ocultar a lista de termos");
        var enviar = BotaoCab(Icones.Enviar, "Enviar agora", async () => await _janela.EnviarAgoraAsync(),
            null, "Envia ao Vênus o que foi salvo neste computador");
        var atualizar = BotaoCab(Icones.Atualizar, "Atualizar", async () => await AtualizarDoServidorAsync(),
            null, "Baixa a versão atual do livro sem perder o que você ainda não enviou");
        var editarLivro = BotaoCab(Icones.Grade,
            "Editar livro", async () => await EditarLivroAsync(),
            null, "Corrige a sequência: número e folha dos termos, inserir, excluir, mover, frente/verso e dados do livro");
        // Returning the book first asks about unsaved edits in the open term. It goes back to the
        // book list only when DevolverAsync reports true.
        var devolver = BotaoCab(Icones.Devolver, "Devolver livro",
            async () =>
            {
                if (!await ConfirmarSaidaDoTermoAsync()) return;
                if (await Acoes.DevolverAsync(_janela, _livro)) _janela.MostrarLivros();
            }, null, "Envia tudo e libera o livro no Vênus");

        var seloTipo = Icones.Selo(Tema.IconeTipo(_livro.TipoLivro), Tema.CorTipo(_livro.TipoLivro), 40);
        var textosLivro = Ui.Grade("Auto,*", "Auto");
        textosLivro.Children.Add(Ui.Em(seloTipo, 0, 0, 1));
        var coluna = Ui.Coluna(4, _titulo, _estatisticas, _progressoLivro);
        coluna.Margin = new Avalonia.Thickness(12, 0, 0, 0);
        coluna.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        textosLivro.Children.Add(Ui.Em(coluna, 1, 0, 1));
        _progressoLivro.MaxWidth = 360;
        _progressoLivro.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        cabecalho.Children.Add(Ui.Em(voltar, 0, 0, 1));
        cabecalho.Children.Add(Ui.Em(btnLista, 1, 0, 1));
        cabecalho.Children.Add(Ui.Em(textosLivro, 2, 0, 1));
        cabecalho.Children.Add(Ui.Em(Ui.Linha(8, editarLivro, enviar, atualizar, devolver), 3, 0, 1));
        // Spacing is applied before vertical centring, and the centring loop touches every child
        // added to the header grid.
        Ui.Espacar(cabecalho, 10, 0);
        foreach (var c in cabecalho.Children)
            if (c is Control ctl) ctl.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;

        var topo = new Border
        {
            Child = cabecalho, Padding = new Thickness(16, 12), BorderThickness = new Thickness(0, 0, 0, 1),
        };
        // Background and border come from theme resources by key, so they follow theme changes.
        topo.Recurso(Border.BackgroundProperty, "Painel").Recurso(Border.BorderBrushProperty, "Borda");

        // Faixa de aviso em destaque: aparece quando a reserva foi perdida (o livro voltou para a lista).
        var faixaReserva = new Border
        {
            Child = _faixaReservaTexto, Padding = new Thickness(14, 8),
            BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Tema.Perigo,
        };
        _faixaReserva = faixaReserva;
        // Visibility and text of this banner are set in AtualizarCabecalho from ReservaPerdida, so
        // it appears or disappears on each header refresh.
        _faixaReserva.Recurso(Border.BackgroundProperty, "FundoPerigo");

        // ── Lista de termos (à esquerda) ──
        foreach (var f in Filtros) _filtro.Items.Add(f);
        _filtro.SelectedIndex = 0;
        // Both the filter and the search box rebuild the list on every change, including each
        // keystroke in the search box.
        _filtro.SelectionChanged += (_, _) => RenderizarLista();
        _busca.TextChanged += (_, _) => RenderizarLista();
        // Each list item is built by MontarItemLista from the TermoLocal itself; a null item
        // renders as an empty TextBlock.
        _lista.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<TermoLocal>(
            (t, _) => t is not null ? MontarItemLista(t) : new TextBlock());
        // Reacts only to user selection. Programmatic changes are filtered by _ignorarSelecao, and
        // reselecting the term already open does nothing. IrParaAsync may ask about unsaved edits
        // and put the old selection back.
        _lista.SelectionChanged += async (_, _) =>
        {
            if (_ignorarSelecao) return;
            if (_lista.SelectedItem is TermoLocal t && t != _termo) await IrParaAsync(t);
        };
        // Rows are search, filter, count and list. The star row lets the ListBox take the
        // remaining height and scroll.
        var painelLista = Ui.Grade("*", "Auto,Auto,Auto,*");
        painelLista.Margin = new Thickness(10);
        painelLista.Children.Add(Ui.Em(_busca, 0, 0, 1));
        painelLista.Children.Add(Ui.Em(_filtro, 0, 1, 1));
        painelLista.Children.Add(Ui.Em(_contagem, 0, 2, 1));
        painelLista.Children.Add(Ui.Em(_lista, 0, 3, 1));
        Ui.Espacar(painelLista, 0, 6);
        var bordaLista = new Border { Child = painelLista, BorderThickness = new Thickness(0, 0, 1, 0) };
        bordaLista.Recurso(Border.BackgroundProperty, "Painel").Recurso(Border.BorderBrushProperty, "Borda");

        // ── Barra de ações: página a página, descartar, salvar ──
        _salvar = Ui.BotaoIcone(Icones.Salvar, "Salvar",
            async () => await SalvarAsync(false), dica: "Salvar (Ctrl+S)");
        // The "primario" class marks save-and-next as the main action of the bar.
        _salvarProximo = Ui.BotaoIcone(Icones.Check, "Salvar e próximo", async () => await SalvarAsync(true), "primario",
            "Salvar e ir para o próximo (Ctrl+Enter)");
        _descartar = Ui.BotaoIcone(Icones.Desfazer, null,
            async () => await DescartarAsync(), dica: "Desfazer: volta o termo para o que está no Vênus");
        // Columns are previous (0), next (1), a star spacer (2) that pushes the rest to the right,
        // then discard (3), save (4) and save-and-next (5).
        var barra = Ui.Grade("Auto,Auto,*,Auto,Auto,Auto", "Auto");
        barra.Children.Add(Ui.Em(Ui.BotaoIcone(Icones.Anterior, null, async () => await NavegarAsync(-1), dica: "Termo anterior (Page Up)"), 0, 0, 1));
        barra.Children.Add(Ui.Em(Ui.BotaoIcone(Icones.Proximo, null, async () => await NavegarAsync(1), dica: "Próximo termo (Page Down)"), 1, 0, 1));
        barra.Children.Add(Ui.Em(_descartar, 3, 0, 1));
        barra.Children.Add(Ui.Em(_salvar, 4, 0, 1));
        barra.Children.Add(Ui.Em(_salvarProximo, 5, 0, 1));
        Ui.Espacar(barra, 6, 0);

        var dicas = Ui.Secundario("Ctrl+S salva · Ctrl+Enter salva e avança · Page Up/Down navega · Ctrl+roda dá zoom", 11);
        var areaAcoes = Ui.Coluna(6, barra, dicas);
        var bordaAcoes = new Border
        {
            Child = areaAcoes, Padding = new Thickness(12, 10), BorderThickness = new Thickness(0, 1, 0, 0),
        };
        bordaAcoes.Recurso(Border.BackgroundProperty, "Painel").Recurso(Border.BorderBrushProperty, "Borda");

        _formulario.Margin = new Thickness(14, 12, 18, 12);
        _rolagemFormulario.Content = _formulario;
        var colunaFormulario = new DockPanel();
        DockPanel.SetDock(bordaAcoes, Dock.Bottom);
        colunaFormulario.Children.Add(bordaAcoes);
        colunaFormulario.Children.Add(_rolagemFormulario);
        var bordaFormulario = new Border
        {
            Child = colunaFormulario,
            BorderThickness = new Thickness(1, 0, 0, 0),
        };
        bordaFormulario.Recurso(Border.BackgroundProperty, "Painel").Recurso(Border.BorderBrushProperty, "Borda");

        // Lista, imagem e campos em colunas; o divisor entre imagem e campos pode ser arrastado e a
        // largura do formulário fica guardada na configuração.
        _visualizador.RotacaoAlterada += g =>
        {
            // Persists the rotation chosen in the viewer against the open term's id, so
            // IrParaAsync can reopen the image at the same angle. Rotations made with no term open
            // are not stored.
            if (_termo is not null) _ctx.Revisao.DefinirRotacao(_livro, _termo.Id, g);
        };
        // The saved form width is clamped to 340–700; a stored 900 opens at 700 and a stored 200
        // at 340.
        var larguraForm = Math.Clamp(_ctx.Config.TamanhoPainelFormulario, 340.0, 700.0);
        _larguraForm = larguraForm;
        var principal = _principal;
        // The grid has five columns: list, list splitter, image, form splitter and form. Invariant
        // culture keeps a width such as 420.5 written as "420.5" instead of "420,5", which the
        // column parser would split at the comma.
        principal.ColumnDefinitions = new ColumnDefinitions(string.Concat("270,Auto,*,Auto,",
            larguraForm.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        _bordaLista = bordaLista;
        principal.Children.Add(Ui.Em(bordaLista, 0, 0, 1));
        _divisorLista = new GridSplitter { Width = 5, ResizeDirection = GridResizeDirection.Columns, Background = Avalonia.Media.Brushes.Transparent };
        principal.Children.Add(Ui.Em(_divisorLista, 1, 0, 1));
        principal.Children.Add(Ui.Em(_visualizador, 2, 0, 1));
        var divisorForm = new GridSplitter
        {
            Width = 5, ResizeDirection = GridResizeDirection.Columns, Background = Avalonia.Media.Brushes.Transparent,
        };
        divisorForm.DragCompleted += (_, _) =>
        {
            // After a drag, the real width of column 4 becomes both the in-memory limit used by
            // AjustarLayout and the stored configuration value, which is written to disk
            // immediately.
            _ctx.Config.TamanhoPainelFormulario = _larguraForm = principal.ColumnDefinitions[4].ActualWidth;
            _ctx.Config.Salvar();
        };
        principal.Children.Add(Ui.Em(divisorForm, 3, 0, 1));
        principal.Children.Add(Ui.Em(bordaFormulario, 4, 0, 1));

        // In a DockPanel the last child fills the rest, so the header and banner are docked on top
        // and the main grid takes what is left.
        var raiz = new DockPanel();
        DockPanel.SetDock(topo, Dock.Top);
        DockPanel.SetDock(_faixaReserva, Dock.Top);
        raiz.Children.Add(topo);
        raiz.Children.Add(_faixaReserva);
        raiz.Children.Add(principal);
        Content = raiz;

        // Each resize recomputes list visibility, column widths and header labels.
        SizeChanged += (_, _) => AjustarLayout();  // lista e formulário recolhem com a janela estreita
        AtualizarCabecalho();
        RenderizarLista();

        // A página aberta é a do termo que estava aberto antes (se ainda existir); senão, o primeiro
        // ainda por revisar.
        var inicial = _livro.Termos.FirstOrDefault(t => t.Id == _livro.TermoAtualId)
            ?? _livro.Termos.FirstOrDefault(t => !t.Faltante && !t.Revisado)
            ?? _livro.Termos.FirstOrDefault();
        // Runs on each attach to the visual tree and opens the term chosen at construction.
        // perguntar is false because no form has been built yet, so there is nothing to lose.
        AttachedToVisualTree += async (_, _) =>
        {
            if (inicial is not null) await IrParaAsync(inicial, perguntar: false);
            else _visualizador.Limpar("Este livro não tem termos.");
        };
    }

    // ===================================================================
    // Cabeçalho e estatísticas
    // ===================================================================

    /// <summary>
    /// Botão do cabeçalho com ícone e rótulo; o rótulo é guardado para sumir em janela estreita.
    /// </summary>
    private Button BotaoCab(string icone, string texto, Action acao, string? classe, string dica)
    {
        // A label is collected only when the button content is a StackPanel whose second child is
        // a TextBlock, as with an icon followed by text. Buttons built with a null text add
        // nothing.
        var b = Ui.BotaoIcone(icone, texto, acao, classe, dica);
        if (b.Content is StackPanel sp && sp.Children.Count > 1 && sp.Children[1] is TextBlock t)
            _textosCabecalho.Add(t);
        return b;
    }

    /// <summary>Mostra ou oculta a lista de termos (efêmero, não vale para a próxima sessão).</summary>
    private void AlternarLista()
    {
        // The new manual state is the opposite of what is visible now; a null border counts as
        // visible, so the first toggle hides. After the first toggle the value never returns to
        // null, so automatic hiding by width stops for the life of this screen.
        _listaVisivelManual = !(_bordaLista?.IsVisible ?? true);
        AjustarLayout();
    }

    /// <summary>
    /// Recolhe a lista de termos e o formulário e esconde os rótulos do cabeçalho em janela estreita,
    /// deixando a imagem do termo com a largura essencial. Chamado no SizeChanged e ao alternar a lista.
    /// </summary>
    private void AjustarLayout()
    {
        // Bounds.Width is zero before the first layout, so the method waits. With no manual
        // choice, the list shows only when the window is at least 1180 wide.
        var largura = Bounds.Width;
        if (largura <= 0 || _bordaLista is null || _divisorLista is null) return;
        var mostrarLista = _listaVisivelManual ?? largura >= 1180;
        _bordaLista.IsVisible = mostrarLista;
        _divisorLista.IsVisible = mostrarLista;
        // The list column is 230 below 1300 of width, 270 from there up, and 0 when hidden.
        var listaW = mostrarLista ? (largura < 1300 ? 230.0 : 270.0) : 0.0;
        // Quando a janela é estreita a área da imagem fica espremida: o formulário fica limitado a uma
        // fração da janela.
        var formW = Math.Min(_larguraForm, Math.Max(320, largura * (largura < 1000 ? 0.46 : 0.36)));
        // The form width just computed never exceeds the remembered width and never goes below
        // 320. At 900 wide: 900 × 0.46 = 414, so min(420, 414) = 414. At 1400: 504, so it stays at
        // 420. At 600: 276 is raised to 320.
        var coluna = _principal.ColumnDefinitions;
        coluna[0].Width = new GridLength(listaW);
        coluna[4].Width = new GridLength(formW);
        // Header button labels hide below 1150, leaving only the icons.
        foreach (var txt in _textosCabecalho) txt.IsVisible = largura >= 1150;
    }

    private void AtualizarCabecalho()
    {
        int revisaveis;
        int revisados;
        int pendentes;
        int conflitos;
        int erros;
        int faltando;
        // All counters are read in one lock so the title line shows numbers from the same moment,
        // even while the upload changes the book.
        lock (_livro)
        {
            revisaveis = _livro.ContarRevisaveis();
            revisados = _livro.ContarRevisados();
            pendentes = _livro.ContarPendentes();
            conflitos = _livro.ContarConflitos();
            erros = _livro.ContarErros();
            faltando = _livro.ImagensFaltando();
        }
        _titulo.Text = _livro.Titulo + (string.IsNullOrWhiteSpace(_livro.Descricao) ? "" : "  ·  " + _livro.Descricao);
        // Only the "reviewed" part is always present; the other parts appear only when their count
        // is non-zero and are joined with a middle dot.
        var partes = new List<string> { $"{revisados} de {revisaveis} revisados" };
        if (pendentes > 0) partes.Add($"{pendentes} aguardando envio");
        if (conflitos > 0) partes.Add($"{conflitos} com conflito");
        if (erros > 0) partes.Add($"{erros} recusado(s)");
        if (faltando > 0) partes.Add($"{faltando} imagem(ns) por baixar");
        _estatisticas.Text = string.Join("  ·  ", partes);
        // Fraction reviewed, for example 30 of 40 gives 0.75. It is 0 when nothing is reviewable,
        // and it switches to the success colour once every reviewable term is reviewed.
        _progressoLivro.Content = Ui.Progresso(revisaveis > 0 ? (double)revisados / revisaveis : 0,
            revisaveis > 0 && revisados >= revisaveis ? Tema.CorSucesso : Tema.CorTipo(_livro.TipoLivro), 5);
        _faixaReserva.IsVisible = _livro.ReservaPerdida;
        // The server's reservation message is appended after the fixed explanation, and the text
        // is cleared when the reservation is not lost.
        _faixaReservaTexto.Text = _livro.ReservaPerdida
            ? "A reserva deste livro foi liberada no Vênus e outra pessoa o pegou. Você pode continuar revisando: tudo fica guardado aqui e é enviado quando o livro voltar a ficar livre. " + _livro.MensagemReserva
            : "";
    }

    /// <summary>
    /// Termos conforme o filtro escolhido e a busca.
    /// </summary>
    private IEnumerable<TermoLocal> Filtrados()
    {
        List<TermoLocal> lista;
        // Copies the term list under lock, so the filtering below runs on a snapshot without
        // holding the lock.
        lock (_livro) lista = [.. _livro.Termos];

        // Filter indexes follow the order of Filtros. Filters 1 and 2 exclude missing records;
        // filter 3 is pending upload; filter 4 is conflict or error; filter 5 is missing records
        // only.
        IEnumerable<TermoLocal> termos = _filtro.SelectedIndex switch
        {
            1 => lista.Where(t => !t.Faltante && !t.Revisado),
            2 => lista.Where(t => !t.Faltante && t.Revisado),
            3 => lista.Where(t => t.Estado == EstadoSync.Pendente),
            4 => lista.Where(t => t.Estado is EstadoSync.Conflito or EstadoSync.Erro),
            5 => lista.Where(t => t.Faltante),
            _ => lista,
        };

        // The search is normalized with the same function applied to the candidate text "number fl
        // sheet name". It matches as a substring or as an exact term number, so typing "12" also
        // matches term 120 or sheet 12. Blank input keeps every term.
        var busca = Cidades.Normalizar(_busca.Text);
        if (busca.Length > 0)
            termos = termos.Where(t => Cidades.Normalizar($"{t.NumeroTermo} fl {t.Folha} {t.NomePrincipal(_livro.TipoLivro)}").Contains(busca)
                || t.NumeroTermo == busca);
        // Returned lazily; every caller materializes it with ToList.
        return termos;
    }

    /// <summary>Lista da esquerda, conforme o filtro e a busca.</summary>
    private void RenderizarLista()
    {
        // Replaces the items while selection events are muted. The open term stays selected only
        // if it survives the filter. The signature is stored so AtualizarEstadoSync does not
        // redraw the same list again.
        var itens = Filtrados().ToList();
        _ignorarSelecao = true;
        _lista.ItemsSource = itens;
        _lista.SelectedItem = _termo is not null && itens.Contains(_termo) ? _termo : null;
        _assinaturaLista = AssinaturaLista(itens);
        _ignorarSelecao = false;
        _contagem.Text = $"{itens.Count} termo(s)";
    }

    private Control MontarItemLista(TermoLocal t)
    {
        // Sync state wins: conflict, refused and pending show before missing or reviewed. A term
        // with none of these gets an empty label and no pill.
        var (rotulo, cor, icone) = t.Estado switch
        {
            EstadoSync.Conflito => ("conflito", Tema.CorPerigo, Icones.Alerta),
            EstadoSync.Erro => ("recusado", Tema.CorPerigo, Icones.Alerta),
            EstadoSync.Pendente => ("a enviar", Tema.CorAviso, Icones.Enviar),
            _ when t.Faltante => ("faltante", Tema.CorNeutra, (string?)null),
            _ when t.Revisado => ("revisado", Tema.CorSucesso, Icones.Check),
            _ => ("", Tema.CorMarca, (string?)null),
        };
        var topo = Ui.Grade("*,Auto", "Auto");
        topo.Children.Add(Ui.Em(Ui.Texto("Termo " + t.NumeroTermo + (string.IsNullOrEmpty(t.Folha) ? "" : " · fl. " + t.Folha), 13, FontWeight.SemiBold, null, TextWrapping.NoWrap), 0, 0, 1));
        // No pill is added when the label is empty.
        if (rotulo.Length > 0)
            topo.Children.Add(Ui.Em(Ui.Pilula(rotulo, cor, icone), 1, 0, 1));
        var nome = t.NomePrincipal(_livro.TipoLivro);
        // Terms without a main name show "(sem nome)". The name is kept on one line and cut with
        // an ellipsis.
        var sub = Ui.Secundario(string.IsNullOrWhiteSpace(nome) ? "(sem nome)" : nome, 11.5);
        sub.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
        sub.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        return new Border { Child = Ui.Coluna(3, topo, sub), Padding = new Thickness(4, 5) };
    }

    // ===================================================================
    // Página do termo
    // ===================================================================

    private async Task IrParaAsync(TermoLocal t, bool perguntar = true)
    {
        // If the operator chooses to keep editing, the list selection goes back to the term still
        // open and nothing else changes.
        if (perguntar && !await ConfirmarSaidaDoTermoAsync())
        {
            _ignorarSelecao = true;
            _lista.SelectedItem = _termo;
            _ignorarSelecao = false;
            return;
        }
        // The new term is remembered on the book through Revisao so the screen can reopen it
        // later. Then the list is selected and scrolled with events muted.
        _termo = t;
        _ctx.Revisao.LembrarTermoAtual(_livro, t.Id);
        _ignorarSelecao = true;
        _lista.SelectedItem = t;
        _lista.ScrollIntoView(t);
        _ignorarSelecao = false;

        var imagens = new List<(string Rotulo, string Caminho)>();
        var contagem = 0;
        // Image labels: the first is always "Frente", one equal to ImagemTermoVerso is "Verso",
        // and others are numbered. With images a, b, c and verso b, the labels are Frente, Verso,
        // Imagem 3.
        foreach (var f in t.Imagens())
        {
            contagem++;
            var rotulo = contagem == 1 ? "Frente" : f == t.ImagemTermoVerso ? "Verso" : $"Imagem {contagem}";
            imagens.Add((rotulo, _ctx.Repositorio.CaminhoImagem(_livro, "termo", f)));
        }
        // With no images the viewer shows a message that depends on whether the term is a missing
        // record.
        if (imagens.Count == 0)
            _visualizador.Limpar(t.Faltante ? "Registro faltante: lançado sem imagem." : "Este termo não tem imagem.");
        else
            _visualizador.Mostrar(imagens, t.RotacaoVisual);  // a rotação salva reabre na mesma posição

        // The form is rebuilt last, after _termo is set, because MontarFormulario reads _termo.
        MontarFormulario();
    }

    /// <summary>
    /// Campos do termo na ordem do catálogo, agrupados nos quadros do formulário.
    /// </summary>
    private void MontarFormulario()
    {
        // Controls and readers are cleared first so closures from the previous term are never
        // read. With no term the form stays empty.
        _formulario.Children.Clear();
        _leitores.Clear();
        var t = _termo;
        if (t is null) return;

        var cabecalho = Ui.Grade("*,Auto", "Auto");
        cabecalho.Children.Add(Ui.Em(Ui.Coluna(2,
            Ui.Titulo("Termo " + t.NumeroTermo + (string.IsNullOrEmpty(t.Folha) ? "" : "  ·  Folha " + t.Folha), 18),
            Ui.Secundario(string.IsNullOrEmpty(t.MatriculaCnj) ? "Matrícula CNJ: gerada ao enviar" : "Matrícula CNJ: " + t.MatriculaCnj, 11.5)), 0, 0, 1));
        // Status badge priority: missing record, then reviewed, then the raw Status. An empty
        // Status shows as "Pendente".
        var (estado, cor) = t.Faltante ? ("Registro faltante", Tema.Aviso)
            : t.Revisado ? ("Revisado", Tema.Sucesso)
            : (t.Status == "" ? "Pendente" : t.Status, Tema.Marca);
        cabecalho.Children.Add(Ui.Em(Ui.Selo(estado, cor), 1, 0, 1));
        _formulario.Children.Add(cabecalho);

        var painelEstado = MontarPainelEstado(t);
        if (painelEstado is not null) _formulario.Children.Add(painelEstado);
        if (t.Faltante)
            _formulario.Children.Add(Ui.Faixa("Este é um registro faltante (termo que não existe no livro físico). Não há o que revisar aqui.", "info"));
        // The extraction error banner needs Status "Erro" and a message. The check warning shows
        // only for Status "Extraido" with a message starting with "Conferir".
        if (!string.IsNullOrEmpty(t.ErroMensagem) && t.Status == "Erro")
            _formulario.Children.Add(Ui.Faixa("Erro na extração pela IA: " + t.ErroMensagem, "aviso"));
        else if (t.Status == "Extraido")
        {
            // Aviso de conferência deixado pela extração.
            if (t.ErroMensagem?.StartsWith("Conferir", StringComparison.Ordinal) == true)
                _formulario.Children.Add(Ui.Faixa(t.ErroMensagem, "aviso"));
        }

        // Field definitions are keyed by name for lookup from the layout cells. The editable set
        // decides which cells appear at all.
        var defs = GalraRio.Nucleo.CamposTermo.Para(_livro.TipoLivro).ToDictionary(d => d.Nome);
        var editaveis = _livro.CamposEditaveis.ToHashSet();
        StackPanel? grupo = null;
        string? quadroAtual = null;
        foreach (var linha in GalraRio.Nucleo.CamposTermo.Layout(_livro.TipoLivro))
        {
            // A cell is kept if its name starts with '_' (book-level display cells) or if it is
            // both editable for this book and defined for its type. Rows left empty are skipped
            // whole.
            var celulas = linha.Celulas.Where(c => c.Campo.StartsWith('_') || (editaveis.Contains(c.Campo) && defs.ContainsKey(c.Campo))).ToList();
            if (celulas.Count == 0) continue;
            // Cell weights become star columns, for example weights 2 and 1 give "2*,1*", so
            // fields share the row in that ratio.
            var grade = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions(string.Join(",", celulas.Select(c => c.Peso.ToString(System.Globalization.CultureInfo.InvariantCulture) + "*"))),
            };
            for (var i = 0; i < celulas.Count; i++)
            {
                var c = celulas[i];
                // The two special cells show book data read-only and register no reader, so they
                // never count as changes. Every other cell builds an input from its definition.
                Control bloco = c.Campo switch
                {
                    CamposTermo.CampoLivro => BlocoCampo("Livro", CampoSomenteLeitura(_livro.NumeroLivro)),
                    CamposTermo.CampoTipoCasamento => BlocoCampo("Tipo Casamento", CampoSomenteLeitura(NomeTipoCasamento(_livro.TipoCasamento))),
                    _ => BlocoCampo(defs[c.Campo].Rotulo, CriarCampo(defs[c.Campo], t)),
                };
                grade.Children.Add(Ui.Em(bloco, i, 0, 1));
            }
            Ui.Espacar(grade, 12, 0);
            // A new bordered box starts whenever the group name differs from the previous row.
            // Consecutive rows with the same group share one box, and rows without a group go
            // straight into the form.
            if (linha.Quadro != quadroAtual)
            {
                grupo = null;
                quadroAtual = linha.Quadro;
                if (linha.Quadro is not null)
                {
                    grupo = new StackPanel { Spacing = 10 };
                    var cabecalhoQuadro = Ui.Texto(linha.Quadro, 12.5, FontWeight.SemiBold);
                    grupo.Children.Add(cabecalhoQuadro);
                    var caixa = new Border
                    {
                        Child = grupo,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new Avalonia.CornerRadius(8),
                        Padding = new Thickness(12, 8, 12, 12),
                        Margin = new Thickness(0, 4, 0, 0),
                    };
                    caixa.Recurso(Border.BorderBrushProperty, "Borda");
                    _formulario.Children.Add(caixa);
                }
            }
            (grupo ?? _formulario).Children.Add(grade);
        }

        // The extractor's raw text is shown in a collapsible, selectable block only when it is not
        // blank.
        if (!string.IsNullOrWhiteSpace(t.TextoBruto))
        {
            var bruto = new Avalonia.Controls.SelectableTextBlock { Text = t.TextoBruto, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12 };
            _formulario.Children.Add(new Avalonia.Controls.Expander
            {
                Header = "Texto extraído pela IA", Content = bruto,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, Margin = new Thickness(0, 8, 0, 0),
            });
        }

        // Taken after every reader is registered, so the baseline covers all fields, including the
        // IBGE codes fed by city fields.
        _valoresAbertos = LerFormulario();  // base do "houve alteração": o que o operador corrigir a partir daqui conta como mudança
        // The signature records the state this page was drawn from. Save is disabled for missing
        // records, and discard only makes sense when the term differs from the synchronized state.
        _assinaturaTermo = AssinaturaTermo(t);
        var faltante = t.Faltante;
        _salvar.IsEnabled = !faltante;
        _salvarProximo.IsEnabled = !faltante;
        _descartar.IsEnabled = t.Estado != EstadoSync.Sincronizado;
        // Each new term opens scrolled to the top of the form.
        _rolagemFormulario.Offset = new Avalonia.Vector(0, 0);
    }

    /// <summary>
    /// Painel de conflito ou recusa, com as ações próprias de cada estado.
    /// </summary>
    private Control? MontarPainelEstado(TermoLocal t)
    {
        // Only pending, refused and conflict states get a panel; any other state returns null and
        // no panel is added.
        switch (t.Estado)
        {
            case EstadoSync.Pendente:
                return Ui.Faixa("Salvo neste computador · aguardando envio ao Vênus.", "info");
            case EstadoSync.Erro:
                var tentar = Ui.Botao("Tentar de novo", () =>
                {
                    // Retry hands the term back to Revisao, then refreshes. The form is rebuilt
                    // only if there are no unsaved edits.
                    _ctx.Revisao.TentarDeNovo(_livro, t.Id);
                    AtualizarDepoisDeMudar();
                });
                return Ui.Cartao(Ui.Coluna(8,
                    Ui.Texto("O Vênus recusou este termo", 13, FontWeight.SemiBold, Tema.Perigo),
                    Ui.Texto(t.Mensagem, 12.5),
                    Ui.Linha(6, tentar)));
            case EstadoSync.Conflito:
                var campos = Ui.Coluna(4);
                var rotulos = GalraRio.Nucleo.CamposTermo.Para(_livro.TipoLivro).ToDictionary(d => d.Nome, d => d.Rotulo);
                // Lists only the editable fields whose local value differs from the server value;
                // a field absent from ConflitoCampos counts as "". The label falls back to the
                // field's own name.
                foreach (var c in _livro.CamposEditaveis)
                {
                    var mao = t.Campo(c);
                    var serv = t.ConflitoCampos is not null && t.ConflitoCampos.TryGetValue(c, out var v) ? v : "";
                    if (mao != serv)
                        campos.Children.Add(Ui.Texto(
                            $"{(rotulos.TryGetValue(c, out var r) ? r : c)}:  sua versão \"{mao}\"  ·  no Vênus \"{serv}\"", 12));
                }
                var manter = Ui.Botao("Manter a minha", () =>
                {
                    // Keeping the local version refreshes without forcing a reload, so edits in
                    // progress survive.
                    _ctx.Revisao.ManterMinhaVersao(_livro, t.Id);
                    AtualizarDepoisDeMudar();
                }, "primario");
                var usar = Ui.Botao("Usar a do Vênus", async () =>
                {
                    // Using the server version discards local typing, so it asks first and then
                    // forces the form to reload from the updated term.
                    if (!await Dialogo.Confirmar(_janela, "Usar a versão do Vênus",
                            "O que você digitou neste termo será descartado.", "Usar a do Vênus")) return;
                    _ctx.Revisao.UsarVersaoDoServidor(_livro, t.Id);
                    AtualizarDepoisDeMudar(recarregarCampos: true);
                });
                return Ui.Cartao(Ui.Coluna(8,
                    Ui.Texto("Conflito: este termo também foi alterado no Vênus", 13, FontWeight.SemiBold, Tema.Perigo),
                    Ui.Secundario("Escolha qual versão deve ficar. As diferenças:", 12),
                    campos,
                    Ui.Linha(6, manter, usar)));
        }
        return null;
    }

    /// <summary>Célula do formulário: rótulo compacto, com o complemento entre parênteses menor, ao lado.</summary>
    private static Control BlocoCampo(string rotulo, Control controle)
    {
        // 'NOME (IBGE)': o nome vai em destaque e a parte entre parênteses, menor, ao lado.
        var abre = rotulo.IndexOf(" (", StringComparison.Ordinal);
        // Splits only at " (" found after position 0. "NOME (IBGE)" gives "NOME" in bold and
        // "(IBGE)" smaller beside it; the +1 drops the space. A label without the pattern is shown
        // whole, upper-cased.
        var rotuloPrincipal = Ui.Texto((abre > 0 ? rotulo[..abre] : rotulo).ToUpperInvariant(), 11.5, FontWeight.SemiBold, null, TextWrapping.NoWrap);
        rotuloPrincipal.Recurso(TextBlock.ForegroundProperty, "TextoSecundario");
        Control topo = rotuloPrincipal;
        if (abre > 0)
        {
            var sufixo = Ui.Texto(rotulo[(abre + 1)..].ToUpperInvariant(), 9.5, null, null, TextWrapping.NoWrap);
            sufixo.Recurso(TextBlock.ForegroundProperty, "TextoSecundario");
            sufixo.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom;
            topo = Ui.Linha(4, rotuloPrincipal, sufixo);
        }
        return Ui.Coluna(5, topo, controle);
    }

    private static Control CampoSomenteLeitura(string valor)
    {
        var tb = new TextBox { Text = valor, IsReadOnly = true };
        tb.Opacity = 0.65;  // visual só — a leitura (IsReadOnly) é o que bloqueia, não o estilo sobre ela
        // Read-only cells are also skipped by Tab, so keyboard navigation moves only between
        // editable fields.
        Avalonia.Input.KeyboardNavigation.SetIsTabStop(tb, false);
        ToolTip.SetTip(tb, "Não editável");
        return tb;
    }

    /// <summary>
    /// Matching ignores case: "civil" shows as "Civil". Null or empty gives "", and any other value
    /// is returned unchanged.
    /// </summary>
    private static string NomeTipoCasamento(string? tipo) => tipo?.ToUpperInvariant() switch
    {
        "CIVIL" => "Civil", "RELIGIOSO" => "Religioso", "" or null => "", _ => tipo!,
    };

    /// <summary>
    /// Every branch registers a reader under the field's name. Those readers are the only way
    /// LerFormulario and saving see the value.
    /// </summary>
    private Control CriarCampo(GalraRio.Nucleo.DefinicaoCampo def, TermoLocal t)
    {
        var atual = t.Campo(def.Nome);
        var faltante = t.Faltante;
        switch (def.Tipo)
        {
            case TipoCampo.Sexo:
            {
                // The empty option is shown as "—". A stored value not in the options is appended
                // and selected so it is not lost. The reader maps "—" back to "".
                var cb = new ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, IsEnabled = !faltante };
                foreach (var op in GalraRio.Nucleo.CamposTermo.OpcoesSexo)
                    cb.Items.Add(op.Length == 0 ? "—" : op);
                var idx = Array.IndexOf(GalraRio.Nucleo.CamposTermo.OpcoesSexo, atual);
                if (idx < 0 && atual.Length > 0) { cb.Items.Add(atual); idx = cb.Items.Count - 1; }
                cb.SelectedIndex = Math.Max(0, idx);
                _leitores[def.Nome] = () => cb.SelectedItem is string s && s != "—" ? s : "";
                return cb;
            }
            case TipoCampo.Cidade:
                return CriarCampoCidade(def, t, faltante);
            default:
            {
                // For missing records the text is read-only, while the sex and city inputs are
                // disabled instead.
                var tb = new TextBox { Text = atual, IsReadOnly = faltante };
                var erro = Ui.Texto("", 11, null, Tema.Perigo);
                erro.IsVisible = false;
                if (def.Tipo == TipoCampo.Data)
                {
                    tb.Watermark = "dd/mm/aaaa";
                    // On leaving a date field it is normalized and validated. The red message is
                    // display only; the reader does not refuse an invalid date.
                    tb.LostFocus += (_, _) =>
                    {
                        tb.Text = GalraRio.Nucleo.CamposTermo.FormatarData(tb.Text);
                        erro.IsVisible = !GalraRio.Nucleo.CamposTermo.DataValida(tb.Text, out var msg);
                        erro.Text = msg;
                    };
                }
                else if (def.Tipo == TipoCampo.Hora)
                {
                    tb.Watermark = "hh:mm";
                    tb.LostFocus += (_, _) =>
                    {
                        tb.Text = GalraRio.Nucleo.CamposTermo.FormatarHora(tb.Text);
                    };
                }
                // The reader formats again, so a date or time typed and saved with Ctrl+S before
                // the field loses focus is still normalized. Every text value is trimmed.
                _leitores[def.Nome] = () => (def.Tipo == TipoCampo.Data ? GalraRio.Nucleo.CamposTermo.FormatarData(tb.Text)
                    : def.Tipo == TipoCampo.Hora ? GalraRio.Nucleo.CamposTermo.FormatarHora(tb.Text) : tb.Text ?? "").Trim();
                // Only date fields get the extra error line under the box.
                return def.Tipo == TipoCampo.Data ? Ui.Coluna(2, tb, erro) : tb;
            }
        }
    }

    /// <summary>
    /// Campo de cidade com sugestões do catálogo IBGE enquanto o operador digita, e o código IBGE abaixo.
    /// </summary>
    private Control CriarCampoCidade(GalraRio.Nucleo.DefinicaoCampo def, TermoLocal t, bool somenteLeitura)
    {
        var atual = t.Campo(def.Nome);
        // codigo is a captured local shared by the handlers below and the IBGE reader, so it
        // always reflects the last resolution made in this field.
        var codigo = def.CampoIbge is null ? "" : t.Campo(def.CampoIbge);
        var cidades = _ctx.Cidades;
        // Suggestions start after two characters and use the custom filter; the example hint shows
        // only when the city catalog is loaded.
        var ac = new AutoCompleteBox
        {
            Text = atual, MinimumPrefixLength = 2, FilterMode = AutoCompleteFilterMode.Custom,
            MaxDropDownHeight = 280, IsEnabled = !somenteLeitura,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            Watermark = cidades.Carregadas ? "Digite para buscar (ex.: Coroatá)" : "Cidade/UF",
        };
        ac.ItemFilter = (busca, item) => item is GalraRio.Nucleo.Municipio m && cidades.Corresponde(m, busca);
        // Without a loaded catalog the box has no items and works as plain text.
        if (cidades.Carregadas) ac.ItemsSource = cidades.Todas;
        var info = Ui.Secundario(CodigoTexto(codigo), 11);
        ac.SelectionChanged += (_, _) =>
        {
            // Picking a suggestion sets the code at once and updates the line below.
            if (ac.SelectedItem is GalraRio.Nucleo.Municipio m) { codigo = m.Id.ToString(); info.Text = CodigoTexto(codigo); }
        };
        ac.LostFocus += (_, _) =>
        {
            // On leaving, an exact catalog match sets the code and the catalog's spelling. Blank
            // text clears the code. If the text no longer matches the label of the current code,
            // the code is cleared too, but only when the catalog is loaded; otherwise the old code
            // stays.
            var texto = ac.Text ?? "";
            var achado = cidades.Encontrar(texto);
            if (achado is not null)
            {
                codigo = achado.Id.ToString();
                // O campo passa a mostrar o nome como está no catálogo.
                if (ac.Text != achado.Label) ac.Text = achado.Label;
            }
            else if (string.IsNullOrWhiteSpace(texto)) codigo = "";
            else if (cidades.Carregadas && cidades.PorCodigo(codigo)?.Label != ac.Text) codigo = "";
            info.Text = CodigoTexto(codigo);
        };
        // The name and the IBGE code are registered as separate fields, so changing the city
        // changes two values in the snapshot and both are saved.
        _leitores[def.Nome] = () => (ac.Text ?? "").Trim();
        if (def.CampoIbge is not null) _leitores[def.CampoIbge] = () => codigo;
        return Ui.Coluna(2, ac, info);
    }

    private static string CodigoTexto(string? codigo) => !string.IsNullOrEmpty(codigo) ? "Código IBGE: " + codigo : "Código IBGE: —";

    private Dictionary<string, string> LerFormulario()
    {
        var valores = new Dictionary<string, string>();
        // Calls every reader in registration order; keys are field names, so each field appears
        // once.
        foreach (var (chave, leitura) in _leitores)
            valores[chave] = leitura();
        return valores;
    }

    private bool TemAlteracao()
    {
        // Missing records and an empty screen never count as changed. A key absent from the
        // baseline or any different string counts as a change.
        if (_termo is null || _termo.Faltante) return false;
        return LerFormulario().Any(kv => !_valoresAbertos.TryGetValue(kv.Key, out var antes) || antes != kv.Value);
    }

    // ===================================================================
    // Salvar, descartar e navegar
    // ===================================================================

    private async Task<bool> SalvarAsync(bool avancar)
    {
        var t = _termo;
        // Reports success without saving when there is nothing to save, so the "Salvar" choice in
        // ConfirmarSaidaDoTermoAsync lets navigation continue.
        if (t is null || t.Faltante) return true;
        var campos = LerFormulario();
        // Warnings are shown as bullet lines, and cancelling them returns false, which keeps the
        // operator on the term.
        var avisos = GalraRio.Nucleo.CamposTermo.Avisos(_livro.TipoLivro, campos);
        if (avisos.Count > 0 && !await Dialogo.Confirmar(_janela, "Conferir antes de salvar",
            string.Join("\n", avisos.Select(a => "• " + a)) + "\n\nSalvar mesmo assim?", "Salvar"))
            return false;
        // Salvar um termo em conflito, depois de confirmar, mantém a versão do operador.
        var emConflito = t.Estado == EstadoSync.Conflito;
        if (emConflito && !await Dialogo.Confirmar(_janela, "Termo em conflito",
            "Este termo também foi alterado no Vênus. Salvar a sua versão por cima da que está lá?", "Salvar a minha"))
            return false;

        // The fields are saved first, then a conflict is resolved in favour of the local version.
        _ctx.Revisao.SalvarTermo(_livro, t.Id, campos);
        if (emConflito) _ctx.Revisao.ManterMinhaVersao(_livro, t.Id);
        // The new baseline stops the just-saved values from triggering the unsaved-changes prompt.
        _valoresAbertos = LerFormulario();
        AtualizarCabecalho();

        if (avancar)
        {
            // Vai para o próximo termo depois deste (com o filtro "A revisar", o próximo ainda não revisado).
            var proximo = Proximo(1, preferirNaoRevisado: true);
            // Under the "A revisar" filter, Proximo walks the book order from the saved term.
            // Otherwise it takes the next item of the freshly filtered list; if the saved term has
            // left that list, IndexOf gives -1 and the first item is chosen.
            RenderizarLista();
            if (proximo is not null) await IrParaAsync(proximo, perguntar: false);
            else MontarFormulario();  // último termo da lista: fica no próprio termo mesmo
        }
        else
        {
            RenderizarLista();
            MontarFormulario();
        }
        return true;
    }

    private async Task DescartarAsync()
    {
        var t = _termo;
        if (t is null) return;
        // Discarding always asks, then lets Revisao restore the term and forces the form to
        // reload.
        if (!await Dialogo.Confirmar(_janela, "Desfazer alterações",
                "O termo volta a ficar como está no Vênus. O que foi digitado e ainda não enviado se perde.", "Desfazer"))
            return;
        _ctx.Revisao.DescartarAlteracoes(_livro, t.Id);
        AtualizarDepoisDeMudar(recarregarCampos: true);
    }

    private void AtualizarDepoisDeMudar(bool recarregarCampos = false)
    {
        // After a state change the header and list are redrawn. The form is rebuilt only when
        // forced or when there is no unsaved typing to lose.
        AtualizarCabecalho();
        RenderizarLista();
        if (recarregarCampos || !TemAlteracao()) MontarFormulario();
    }

    /// <summary>Termo seguinte (ou anterior, com direção -1) na lista filtrada atual.</summary>
    private TermoLocal? Proximo(int direcao, bool preferirNaoRevisado = false)
    {
        // Moves by index in the filtered list: with A, B, C open at B, direction -1 gives A, and
        // from C direction +1 gives null.
        var itens = Filtrados().ToList();
        if (itens.Count == 0) return null;
        var i = _termo is null ? -1 : itens.IndexOf(_termo);
        // Revisando com o filtro "A revisar": depois de salvar, vai direto para o próximo termo ainda não
        // revisado na ordem do livro (pulando os já revisados), não para o seguinte da lista filtrada.
        if (preferirNaoRevisado && direcao > 0 && _filtro.SelectedIndex == 1)
            lock (_livro)
                return _livro.Termos.SkipWhile(x => x != _termo).Skip(1)
                    .FirstOrDefault(x => !x.Faltante && !x.Revisado) ?? itens.FirstOrDefault(x => x != _termo);
        var j = i + direcao;
        return j < 0 || j >= itens.Count ? null : itens[j];
    }

    private async Task NavegarAsync(int direcao)
    {
        // Nothing happens at either end of the list; IrParaAsync still guards unsaved edits.
        if (Proximo(direcao) is { } t) await IrParaAsync(t);
    }

    private async Task<bool> ConfirmarSaidaDoTermoAsync()
    {
        // Choice 0 keeps editing, 1 discards (returns true and lets the next rebuild drop the
        // edits), and 2 saves. Any other result, such as closing the dialog, counts as staying.
        if (!TemAlteracao()) return true;
        var escolha = await Dialogo.Escolher(_janela, "Alterações não salvas",
            "Você alterou o termo " + _termo!.NumeroTermo + " e não salvou.", "aviso",
            ("Continuar editando", null), ("Descartar", null), ("Salvar", "primario"));
        return escolha switch
        {
            1 => true,
            2 => await SalvarAsync(avancar: false),
            _ => false,
        };
    }

    // ===================================================================
    // Ações da barra de cima
    // ===================================================================

    private async Task VoltarAsync()
    {
        // Leaves for the book list only after unsaved edits are settled.
        if (!await ConfirmarSaidaDoTermoAsync()) return;
        _janela.MostrarLivros();
    }

    /// <summary>
    /// Editor de sequência do livro (termos, inserir, excluir, mover, frente/verso e dados do livro).
    /// </summary>
    private async Task EditarLivroAsync()
    {
        if (!await ConfirmarSaidaDoTermoAsync()) return;
        // Volta para o termo em que estava; se ele não existir mais, para o primeiro do livro.
        var idAtual = _termo?.Id;
        // The open term's id is stored on the book before the editor opens. After the editor, the
        // same id is looked up, or the first term if it was removed.
        if (idAtual is not null) _livro.TermoAtualId = idAtual.Value;
        var janela = new Edicao.JanelaEdicaoLivro(_ctx, _livro);
        await janela.ShowDialog(_janela);
        // If the editor reports no change, the screen is left as it was.
        if (!janela.Alterou) return;
        AtualizarCabecalho();
        RenderizarLista();
        TermoLocal? alvo;
        lock (_livro)
            alvo = _livro.Termos.FirstOrDefault(x => x.Id == idAtual)
                ?? _livro.Termos.FirstOrDefault();
        if (alvo is not null) await IrParaAsync(alvo, perguntar: false);
        else MontarFormulario();
    }

    private async Task AtualizarDoServidorAsync()
    {
        if (!await ConfirmarSaidaDoTermoAsync()) return;
        // The progress dialog is shown without awaiting it and is closed on success, on
        // cancellation and on error. Errors are reported in a dialog.
        var espera = new JanelaProgresso("Atualizando do Vênus", podeCancelar: true);
        _ = espera.ShowDialog(_janela);
        try
        {
            // The refresh returns a book object that replaces _livro, so every later lock and
            // lookup uses the new instance.
            _livro = await _ctx.Revisao.AtualizarAsync(_livro, new Progress<ProgressoDownload>(espera.Atualizar),
                espera.Cancelamento.Token);
            espera.Close();
        }
        catch (OperationCanceledException) { espera.Close(); }
        catch (Exception ex) { espera.Close(); await Dialogo.Erro(_janela, ex); }
        // Header and list are redrawn even after a cancellation or error.
        AtualizarCabecalho();
        RenderizarLista();
        // The open term is found again by id in the new book and reopened without asking; if it no
        // longer exists, nothing is reopened.
        if (_termo is { } t)
        {
            // Mesmo id (termo continua no livro), mas o objeto na coleção é o novo (_livro foi substituído pelo AtualizarAsync).
            TermoLocal? novo;
            lock (_livro) novo = _livro.Termos.FirstOrDefault(x => x.Id == t.Id);
            if (novo is not null) await IrParaAsync(novo, perguntar: false);
        }
    }

    // ===================================================================
    // Acompanhamento do envio e ações de teclado
    // ===================================================================

    /// <summary>
    /// Atualiza o cabeçalho sempre (os contadores mudam durante o envio) e redesenha só o que mudou:
    /// a lista quando algum termo muda de estado, e a página do termo quando o estado dele muda.
    /// </summary>
    public void AtualizarEstadoSync()
    {
        // The header is refreshed on every call. The list is replaced only when the signature of
        // the filtered list changed, and the selected object is kept.
        AtualizarCabecalho();
        var itens = Filtrados().ToList();
        var assinatura = AssinaturaLista(itens);
        if (assinatura != _assinaturaLista)
        {
            _ignorarSelecao = true;
            var sel = _lista.SelectedItem;
            _lista.ItemsSource = itens;
            _lista.SelectedItem = sel;
            _assinaturaLista = assinatura;
            _ignorarSelecao = false;
        }

        // Redesenha a página do termo se o estado dele mudou desde o último render — nunca por cima de
        // alteração do operador que ainda não foi salva.
            if (_termo is not null && AssinaturaTermo(_termo) != _assinaturaTermo && !TemAlteracao())
                MontarFormulario();
    }

    /// <summary>
    /// One token per term: id, numeric state and a 1/0 reviewed flag, joined by commas. Id 7, state
    /// 2, reviewed gives "721".
    /// </summary>
    private static string AssinaturaLista(List<TermoLocal> itens) =>
        string.Join(",", itens.Select(t => $"{t.Id}{(int)t.Estado}{(t.Revisado ? 1 : 0)}"));

    /// <summary>
    /// Estado de que o painel da direita depende: sincronização e o que o Vênus respondeu.
    /// </summary>
    private static string AssinaturaTermo(TermoLocal t) => $"{t.Estado}|{t.Mensagem}|{t.Status}|{t.MatriculaCnj}|{t.ConflitoHash}";

    /// <summary>
    /// async void because it is called as a key handler. Ctrl and Meta count the same. Save keys
    /// and page keys are handled here; any other key goes to the image viewer, which decides
    /// whether it was used.
    /// </summary>
    public async void Teclar(KeyEventArgs e)
    {
        var ctrl = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
        if (ctrl && e.Key == Key.S) { e.Handled = true; await SalvarAsync(false); return; }
        if (ctrl && e.Key == Key.Enter) { e.Handled = true; await SalvarAsync(true); return; }
        if (e.Key == Key.PageDown) { e.Handled = true; await NavegarAsync(1); return; }
        if (e.Key == Key.PageUp) { e.Handled = true; await NavegarAsync(-1); return; }
        if (_visualizador.Teclar(e)) e.Handled = true;
    }
}
