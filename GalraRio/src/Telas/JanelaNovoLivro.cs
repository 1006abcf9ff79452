/*
 * A window that walks one book registration through four steps: book data, content source, local
 * preparation, and upload. Every screen is rebuilt into the shared content area, header timeline
 * and footer, and the steps talk to each other only through the window's fields. Config and file
 * edits are kept in _cfg, _c and the file lists, and the local registration is created lazily on
 * first need. Preparation and upload are handed to the background queue, whose change event drives
 * the progress screen until the item leaves the queue, fails or finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalraRio.Nucleo;

namespace GalraRio.Telas;

/// <summary>
/// Cadastro de um livro: 1) dados do livro; 2) o que o livro contém; 3) preparação; 4) envio.
/// Pode ser reaberta a qualquer momento pela lista de livros.
/// </summary>
public sealed class JanelaNovoLivro : Window
{
    /// <summary>
    /// Shared application context; it provides the registration service, its repository, the
    /// background queue and the saved app configuration used by every step.
    /// </summary>
    private readonly Contexto _ctx;
    private readonly ContentControl _area = new();
    private readonly StackPanel _passos;
    private readonly StackPanel _rodape;
    /// <summary>
    /// Two-column grids created through Par on the current screen; AjustarColunas reflows them, and
    /// each screen clears the list before building so stale grids from earlier screens are not
    /// touched.
    /// </summary>
    private readonly List<UniformGrid> _pares = new();
    private readonly TextBlock _tituloJanela;

    /// <summary>
    /// Working copy of the book plan; screens write into it directly, so callers that need to undo
    /// must keep a deep clone (see ClonarConfig).
    /// </summary>
    private ConfigLivro _cfg;
    /// <summary>
    /// Local registration; null until the user continues from step 1, adds the first manual term,
    /// or prepares files, and each of those paths creates it on demand.
    /// </summary>
    private CadastroLocal? _c;

    /// <summary>Passo visível no topo: 1 dados, 2 conteúdo, 3 preparação, 4 envio.</summary>
    private int _passo = 1;
    /// <summary>True depois de criar/alterar algo: fechar dispara o refresh da lista no pai.</summary>
    public bool Alterou { get; private set; }
    /// <summary>Envia ao terminar a preparação, salvo se o usuário pedir para conferir os recortes antes.</summary>
    private bool _enviarAoTerminar = true;
    /// <summary>Extração com a IA escolhida para ESTE cadastro, clonada do padrão do app.</summary>
    private readonly OpcoesExtracao _extracao;
    /// <summary>O painel de extração visível — guardado para validar a escolha antes de enfileirar.</summary>
    private Extracao.PainelExtracaoCadastro? _painelExtr;

    /// <summary>
    /// Files chosen for PDF/images mode, in the order they will be joined; Mover and the sort in
    /// AdicionarArquivosAsync define that order.
    /// </summary>
    private readonly List<string> _arquivos = new();
    /// <summary>
    /// Page count per path, kept across list clears as a cache so re-adding a file does not count
    /// it again; a path missing here means counting is still pending.
    /// </summary>
    private readonly Dictionary<string, int> _paginasPorArquivo = new();
    /// <summary>
    /// Sheet typed for the last manual term, reused as the suggestion for the next one even after
    /// the panel is rebuilt.
    /// </summary>
    private string? _ultimaFolhaManual;

    /// <summary>
    /// New book of the given type, starting at step 1 with no registration yet.
    /// </summary>
    public JanelaNovoLivro(Contexto ctx, string tipo) : this(ctx, NovaConfig(tipo), null) { }

    /// <summary>Cadastrar por aqui um livro que veio do Vênus (importado): traz os dados existentes e deixa completar as imagens.</summary>
    public JanelaNovoLivro(Contexto ctx, LivroServidor livro)
        : this(ctx, ConfigLivro.De(livro), ctx.Cadastro.Repositorio.DoLivro(ctx.Config.UsuarioId, ctx.Config.CartorioId, livro.Id)
               ?? ctx.Cadastro.Novo(ctx.Config.UsuarioId, ctx.Config.CartorioId, ConfigLivro.De(livro), livro.Id)) { }

    public JanelaNovoLivro(Contexto ctx, CadastroLocal cadastro) : this(ctx, cadastro.Config, cadastro) { }

    /// <summary>
    /// Marriage books start as civil with 2 terms per page and 1 sheet per page, which is estrutura
    /// option 0 in MostrarDados; other types take ConfigLivro defaults.
    /// </summary>
    private static ConfigLivro NovaConfig(string tipo)
    {
        if (tipo == TiposLivro.Casamento)
            return new ConfigLivro { TipoLivro = TiposLivro.Casamento, TipoCasamento = "CIVIL", TermosPorPagina = 2, TermosPorFolha = 1 };
        else return new ConfigLivro { TipoLivro = tipo };
    }

    private JanelaNovoLivro(Contexto ctx, ConfigLivro cfg, CadastroLocal? cadastro)
    {
        _ctx = ctx;
        _c = cadastro;
        // When a registration exists its stored config wins over the cfg argument, so both public
        // constructors that pass a cadastro end up editing the same object the registration holds.
        _cfg = cadastro?.Config ?? cfg;
        if (_cfg.TipoLivro == TiposLivro.Casamento)
            _cfg.TipoCasamento ??= "CIVIL";
        // A copy, so changes in the extraction panel stay local until ColocarNaFila writes them to
        // the book and to the app default.
        _extracao = (cadastro?.Extracao ?? ctx.Config.ExtracaoPadrao).Copia();
        Title = cadastro == null
            ? "Novo livro"
            : "Cadastro — " + cadastro.Titulo;

        _tituloJanela = Ui.Titulo(Title);
        Width = 780;
        Height = 720;
        MinWidth = 480;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        this.Recurso(BackgroundProperty, "Fundo");

        _passos = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var topo = Ui.Coluna(12, _tituloJanela, _passos);
        topo.Margin = new Thickness(24, 20, 24, 14);
        var cabecalho = new Border { Child = topo, BorderThickness = new Thickness(0, 0, 0, 1) };
        cabecalho.Recurso(Border.BackgroundProperty, "Painel");
        cabecalho.Recurso(Border.BorderBrushProperty, "Borda");

        _rodape = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        var rodape = new Border { Child = _rodape, Padding = new Thickness(24, 12), BorderThickness = new Thickness(0, 1, 0, 0) };
        rodape.Recurso(Border.BackgroundProperty, "Painel");
        rodape.Recurso(Border.BorderBrushProperty, "Borda");

        var scroll = new ScrollViewer { Content = _area, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        _area.Margin = new Thickness(24, 18, 24, 24);

        var raiz = new DockPanel();
        DockPanel.SetDock(cabecalho, Dock.Top);
        DockPanel.SetDock(rodape, Dock.Bottom);
        raiz.Children.Add(cabecalho);
        raiz.Children.Add(rodape);
        raiz.Children.Add(scroll);
        Content = raiz;

        // Every resize re-evaluates the one/two column threshold for the paired fields on the
        // current screen.
        SizeChanged += (_, _) => AjustarColunas();
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        // A new book opens on the data step; an existing one is routed by its saved or queue
        // state.
        if (cadastro == null) MostrarDados();
        else Retomar();
    }

    // ------------------------------------------------------------------ estado inicial

    /// <summary>Para onde ir ao reabrir um cadastro já existente.</summary>
    /// <remarks>Na fila → andamento; com erro ou interrompido → tela de interrupção; pronto → tela de pronto; senão → conteúdo.</remarks>
    private void Retomar()
    {
        // Rebuilds the file list and page cache from the saved sources so the content step shows
        // the same files, already counted, that the registration holds.
        var c = _c!;
        _arquivos.Clear();
        foreach (var f in c.Fontes)
        {
            _arquivos.Add(f.Arquivo);
            _paginasPorArquivo[f.Arquivo] = f.Paginas;
        }
        // Manual origin maps to "manual"; a non-empty source list made only of images maps to
        // "imagens"; anything else, including no sources, falls back to "pdf".
        _origem = c.Origem == OrigemCadastro.Manual ? "manual" : (c.Fontes.Count > 0 && c.Fontes.All(f => ServicoCadastro.EhImagem(f.Arquivo)) ? "imagens" : "pdf");

        // Queue state takes priority over saved state: an item in error shows the interruption
        // screen, and any other queued item shows live progress.
        var item = _ctx.Fila.Item(c.Id);
        if (item?.Fase == FaseFila.Erro) { MostrarInterrompido("O envio parou", item.Mensagem ?? "Erro desconhecido."); return; }
        // Na fila (pausado, esperando a vez de preparar, preparando, esperando a vez de enviar ou enviando): mostra o que está acontecendo e deixa pausar/continuar lá de dentro.
        if (item != null) { MostrarNaFila(); return; }

        // Checked in order, so an error with something already prepared beats every other state;
        // e.g. a book with UltimoErro set and 3 prepared pages shows "O envio parou" even if it is
        // also marked ready.
        if (c.UltimoErro != null && (c.Pronto || c.PaginasProntas > 0))
            MostrarInterrompido("O envio parou", c.UltimoErro);
        else if (c.Estado == EstadoCadastro.Enviando)
            MostrarPronto("O envio foi interrompido. Continue de onde parou.", "aviso");
        else if (c.Pronto && c.Origem != OrigemCadastro.Manual)
            // Livro pronto mostra a tela de pronto ao reabrir, sem conduzir de volta para o conteúdo.
            MostrarPronto(null, null);
        else if (c.Estado == EstadoCadastro.Preparando && c.PaginasProntas > 0)
            MostrarInterrompido("Preparação pausada", $"{c.PaginasProntas} de {c.TotalPaginas} página(s) já estão prontas neste computador.");
        else
            MostrarConteudo();
    }

    /// <summary>Desenha a linha do tempo do topo, numerada a partir de 1.</summary>
    private void MarcarPasso(int passo)
    {
        // Remembered so the queue listener can tell whether a progress screen is still the one on
        // display (it only refreshes when the step is 3 or more).
        _passo = passo;
        _passos.Children.Clear();
        string[] nomes = { "Dados do livro", "Conteúdo", "Preparação", "Envio" };
        for (int i = 0; i < nomes.Length; i++)
        {
            int numero = i + 1;
            // Steps below the current one count as done and steps above as pending; passing 5
            // marks all four as done.
            bool feito = numero < passo, atual = numero == passo;
            var cor = feito ? Tema.CorSucesso : atual ? Tema.CorMarca : Tema.CorNeutra;

            var bolha = new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(feito || atual ? cor : Color.FromArgb(51, cor.R, cor.G, cor.B)),
                Child = feito
                    // Concluído: check — sem número por cima do verde.
                    ? Icones.Criar(Icones.Check, 14, Tema.Branco, 3)
                    : Ui.Texto(numero.ToString(), 12, FontWeight.Bold, atual ? Tema.Branco : new SolidColorBrush(cor), TextWrapping.NoWrap),
            };
            // Centres whichever child was built, the number text or the check icon.
            if (bolha.Child is TextBlock tb) tb.HorizontalAlignment = HorizontalAlignment.Center;
            else if (bolha.Child is { } ic) ic.HorizontalAlignment = HorizontalAlignment.Center;
            var rotulo = Ui.Texto(nomes[i], 12.5, atual ? FontWeight.SemiBold : FontWeight.Normal, null, TextWrapping.NoWrap);
            if (!atual) rotulo.Recurso(TextBlock.ForegroundProperty, "TextoSecundario");
            _passos.Children.Add(Ui.Linha(7, bolha, rotulo));
            // A short connector bar between bubbles, none after the last step.
            if (i < nomes.Length - 1)
                _passos.Children.Add(new Border { Width = 28, Height = 2, VerticalAlignment = VerticalAlignment.Center }
                    .Recurso(Border.BackgroundProperty, "Borda"));
        }
    }

    // ------------------------------------------------------------------ rodapé e pares responsivos

    /// <summary>Troca os botões do rodapé.</summary>
    private void Rodape(params Button[] botoes)
    {
        // Footer buttons belong to the current screen, so every screen replaces the whole set.
        _rodape.Children.Clear();
        foreach (var b in botoes) _rodape.Children.Add(b);
    }

    /// <summary>Duas colunas que viram uma quando a janela estreita.</summary>
    private UniformGrid Par(Control a, Control b)
    {
        // Margins leave a 16-pixel gutter between the two columns; AjustarColunas rewrites them
        // when the grid collapses.
        var grade = new UniformGrid { Columns = 2 };
        a.Margin = new Thickness(0, 0, 8, 0);
        b.Margin = new Thickness(8, 0, 0, 0);
        grade.Children.Add(a);
        grade.Children.Add(b);
        _pares.Add(grade);
        return grade;
    }

    private void AjustarColunas()
    {
        // Below 600 pixels wide each pair stacks: one column, with a 12-pixel gap under the first
        // control instead of the side gutter.
        bool estreita = Bounds.Width < 600;
        foreach (var g in _pares)
        {
            g.Columns = estreita ? 1 : 2;
            if (g.Children.Count == 2)
            {
                g.Children[0].Margin = estreita ? new Thickness(0, 0, 0, 12) : new Thickness(0, 0, 8, 0);
                g.Children[1].Margin = estreita ? new Thickness(0) : new Thickness(8, 0, 0, 0);
            }
        }
    }

    private static Control Campo(string rotulo, Control entrada, string? ajuda = null)
    {
        var s = Ui.Coluna(5, Ui.Texto(rotulo, 12.5, FontWeight.SemiBold), entrada);
        if (ajuda != null) s.Children.Add(Ui.Secundario(ajuda, 11));
        return s;
    }

    private static ComboBox Combo(IEnumerable<string> itens, int selecionado)
    {
        var c = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var i in itens) c.Items.Add(i);
        c.SelectedIndex = selecionado;
        return c;
    }

    /// <summary>
    /// Trims the text and returns null for empty or non-numeric input, so callers can tell
    /// "invalid" apart from a real 0.
    /// </summary>
    private static int? Inteiro(TextBox t) => int.TryParse((t.Text ?? "").Trim(), out var n) ? n : null;

    /// <summary>
    /// Title built from the type letter (which for marriage also depends on civil/religious) and
    /// the book number, e.g. letter plus "-" plus "A42".
    /// </summary>
    private string TituloLivro => "Livro " + TiposLivro.Letra(_cfg.TipoLivro, _cfg.TipoCasamento) + "-" + _cfg.NumeroLivro;
    private int Usuario => _ctx.Config.UsuarioId; // usuário que cadastra (o mesmo logado no Vênus)
    private int Cartorio => _ctx.Config.CartorioId;

    // ------------------------------------------------------------------ 1. dados do livro

    private void MostrarDados()
    {
        MarcarPasso(1);
        // Clears the pairs from the previous screen before new ones are registered through Par.
        _pares.Clear();

        // Plano como estava ao abrir — a tela pode voltar atrás sem mudar nada do cadastro em andamento.
        var planoAntes = ClonarConfig(_cfg);
        var tipos = TiposLivro.Todos;
        string[] etiquetas = tipos.Select(TiposLivro.Nome).ToArray();
        // An unknown type gives IndexOf -1, so the selection falls back to the first type.
        var tipo = Combo(etiquetas, Math.Max(0, Array.IndexOf(tipos, _cfg.TipoLivro)));
        var numero = new TextBox { Text = _cfg.NumeroLivro, Watermark = "Ex.: A42, B15, 001…" };
        var ano = new TextBox { Text = _cfg.Ano?.ToString() ?? "", Watermark = "Ex.: 2006" };
        var descricao = new TextBox { Text = _cfg.Descricao, Watermark = "Opcional" };

        var tipoCasamento = Combo(new[] { "Civil", "Religioso" }, _cfg.TipoCasamento == "RELIGIOSO" ? 1 : 0);
        // Cada modo é uma escolha do que o livro contém.
        string? modo = _cfg.PdfUnico ? "pdf" : (_cfg.ModoLivre ? "livre" : "normal");

        var linhaModos = new UniformGrid { Columns = 3 };
        var descModo = Ui.Secundario("", 11.5);

        // Termos por página no modo normal.
        var tppNormal = Combo(new[] { "1 termo por página", "2 termos por página", "3 termos por página" }, Math.Clamp(_cfg.TermosPorPagina, 1, 3) - 1);
        var folhaNormal = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }; // opções dependem de quantos termos por página: ver abaixo.
        // Rebuilds the sheet options for the current terms per page k: option 0 means a sheet
        // every 2k terms, option 1 a sheet every k. With k = 2 and TermosPorFolha = 4 option 0
        // stays selected; with TermosPorFolha = 2 option 1 does.
        void AjustarFolhaNormal()
        {
            int k = tppNormal.SelectedIndex + 1;
            var fn = _cfg.TermosPorFolha;
            folhaNormal.Items.Clear();
            folhaNormal.Items.Add($"Folha a cada {k * 2} termos (frente e verso)");
            folhaNormal.Items.Add($"Folha a cada {k} termo(s) (cada página = 1 folha)");
            folhaNormal.SelectedIndex = fn == k ? 1 : 0;
        }
        AjustarFolhaNormal();
        // Modo livre / PDF único: controles próprios.
        var tppLivre = Combo(new[] { "1 termo por imagem", "2 termos por imagem", "3 termos por imagem", "4 termos por imagem" }, Math.Clamp(_cfg.TermosPorPagina, 1, 4) - 1);
        var folhaLivre = Combo(new[] { "Frente e verso (2 imagens = 1 folha)", "Cada imagem = 1 folha" }, _cfg.TermosPorFolha == 1 ? 1 : 0);
        var paginasFolha = Combo(new[] { "2 páginas = 1 folha (frente e verso)", "1 página = 1 folha" }, _cfg.PaginasPorFolha == 1 ? 1 : 0);
        var estrutura = Combo(new[]
        {
            "1 termo = 2 páginas (frente e verso) — 2 imagens por termo",
            "1 termo = 1 página — folha muda a cada 2 termos",
            "1 termo = 1 página = 1 folha",
        }, _cfg.TermosPorPagina == 2 ? 0 : _cfg.TermosPorFolha == 2 ? 1 : 2);

        var termoInicial = new TextBox { Text = _cfg.TermoInicial.ToString() };
        var folhaInicial = new TextBox { Text = _cfg.FolhaInicial.ToString() };

        Control blocoCasamento = Campo("Tipo de casamento *", tipoCasamento);
        var blocoNormal = Par(Campo("Termos por página *", tppNormal), Campo("Contagem de folha *", folhaNormal));
        Control blocoEstrutura = Campo("Estrutura do livro *", estrutura);
        var blocoLivre = Par(Campo("Termos por imagem *", tppLivre), Campo("Contagem de folha *", folhaLivre));
        Control blocoPdf = Campo("Páginas por folha *", paginasFolha, "Envie o livro inteiro num PDF só. A IA encontra onde cada termo começa e termina; a folha gravada é a da página em que o termo começa.");
        // Mostra só os controles do modo escolhido e explica o modo.
        void ModoDivisao()
        {
            // SelectedIndex can be -1 while the combo updates; the Max guard keeps the array
            // lookup in range.
            bool casamento = tipos[Math.Max(0, tipo.SelectedIndex)] == TiposLivro.Casamento;
            blocoCasamento.IsVisible = casamento;
            // Normal mode shows the terms-per-page pair for ordinary books and the fixed structure
            // list for marriage books; free and PDF modes ignore the type.
            blocoNormal.IsVisible = modo == "normal" && !casamento;
            blocoEstrutura.IsVisible = modo == "normal" && casamento;
            blocoLivre.IsVisible = modo == "livre";
            blocoPdf.IsVisible = modo == "pdf";
            descModo.Text = modo switch
            {
                "livre" => "Cada imagem vira um ou mais termos com a página inteira, para ajustar o recorte depois na web.",
                "pdf" => "O PDF inteiro fica no Vênus, sem recorte; a IA mapeia os termos.",
                _ => "O app divide cada página em termos e numera termo e folha automaticamente.",
            };
        }

        var explicacao = Ui.Faixa("", "info");
        var erros = Ui.Texto("", 12.5, null, Tema.Perigo);
        erros.IsVisible = false;

        // Copies every control into _cfg; only the fields of the active mode are written, so
        // values from the other modes stay as they were.
        void GravarConfig()
        {
            int k = tppNormal.SelectedIndex + 1;
            // For k = 3, option 0 gives a sheet every 6 terms and option 1 every 3.
            int fn = folhaNormal.SelectedIndex == 1 ? k : k * 2; // índice 1 = uma folha por página (= um termo por página)
            _cfg.TipoLivro = tipos[Math.Max(0, tipo.SelectedIndex)];
            _cfg.NumeroLivro = (numero.Text ?? "").Trim();
            _cfg.Ano = Inteiro(ano);
            _cfg.Descricao = (descricao.Text ?? "").Trim();
            _cfg.TipoCasamento = _cfg.TipoLivro == TiposLivro.Casamento
                ? (tipoCasamento.SelectedIndex == 1 ? "RELIGIOSO" : "CIVIL") : null;
            _cfg.ModoLivre = modo == "livre";
            _cfg.PdfUnico = modo == "pdf";
            if (modo == "livre")
            {
                _cfg.TermosPorPagina = tppLivre.SelectedIndex + 1;
                _cfg.TermosPorFolha = folhaLivre.SelectedIndex == 1 ? 1 : 2; // índice 1 = uma folha por imagem
            }
            else if (modo == "pdf")
                _cfg.PaginasPorFolha = paginasFolha.SelectedIndex == 1 ? 1 : 2;
            else if (_cfg.TipoLivro == TiposLivro.Casamento)
                (_cfg.TermosPorPagina, _cfg.TermosPorFolha) = estrutura.SelectedIndex switch { 0 => (2, 1), 1 => (1, 2), _ => (1, 1) };
            else
            {
                _cfg.TermosPorPagina = k;
                _cfg.TermosPorFolha = fn;
            }
            // Invalid start numbers are stored as 0 here; the Continuar handler rejects them by
            // re-reading the raw text.
            _cfg.TermoInicial = Inteiro(termoInicial) ?? 0;
            _cfg.FolhaInicial = Inteiro(folhaInicial) ?? 0;
        }

        // Redraws the three mode cards with the chosen one highlighted, then refreshes visibility,
        // writes the plan and shows its explanation, so every control change passes through here.
        void DesenharModos()
        {
            linhaModos.Children.Clear();
            // Um cartão clicável por modo.
            foreach (var (id, rotulo, caminho) in new[]
            {
                ("normal", "Normal", Icones.Grade),
                ("livre", "Modo livre", Icones.Imagem),
                ("pdf", "PDF único", Icones.Arquivo),
            })
            {
                // Clicking a card only reassigns the captured mode variable and redraws; the plan
                // is written by the GravarConfig call inside the redraw.
                var b = Ui.BotaoIcone(caminho, rotulo, () => { modo = id; DesenharModos(); },
                    id == modo ? "chip ativo" : "chip");
                b.HorizontalAlignment = HorizontalAlignment.Stretch;
                b.HorizontalContentAlignment = HorizontalAlignment.Center;
                // Outer cards touch the edges and inner gaps are 4 pixels on each side.
                b.Margin = new Thickness(id == "normal" ? 0 : 4, 0, id == "pdf" ? 0 : 4, 0);
                linhaModos.Children.Add(b);
            }

            ModoDivisao();
            GravarConfig();
            ((TextBlock)explicacao.Child!).Text = _cfg.Explicacao();
        }

        tipo.SelectionChanged += (_, _) => DesenharModos();
        // Writes the new k first, then rebuilds the sheet options; since the old option index is
        // kept while writing, the per-page or front-and-back choice survives the k change (k 1 to
        // 2 with option 1 stays option 1).
        tppNormal.SelectionChanged += (_, _) => { GravarConfig(); AjustarFolhaNormal(); DesenharModos(); };
        foreach (var c in new[] { folhaNormal, estrutura, tppLivre, folhaLivre, paginasFolha, tipoCasamento }) c.SelectionChanged += (_, _) => DesenharModos();

        // Placeholder so the click handler can refer to the button; by the time it runs the
        // variable holds the real button built on the next line.
        var continuar = new Button();
        continuar = Ui.BotaoIcone(Icones.Seta, "Continuar", async () =>
        {
            GravarConfig();
            var problemas = _cfg.Validar();
            // Start numbers are checked against the raw text, because GravarConfig already
            // turned invalid input into 0.
            if (Inteiro(termoInicial) == null || Inteiro(folhaInicial) == null) problemas.Add("Termo e folha iniciais devem ser números.");
            // A non-empty year that did not parse ends up as null in _cfg, which is how bad input
            // is detected.
            if (!string.IsNullOrWhiteSpace(ano.Text) && _cfg.Ano == null) problemas.Add("Ano do livro inválido.");
            // Todos os problemas de uma vez, sem repetição.
            erros.Text = string.Join("\n", problemas.Distinct());
            erros.IsVisible = problemas.Count > 0;
            if (problemas.Count > 0) return;
            // Disabled while the async work runs so a double click cannot create two registrations
            // or run the file step twice.
            continuar.IsEnabled = false;
            try
            {
                // First pass creates the registration and moves on to content; later passes edit
                // the existing one.
                if (_c == null)
                {
                    _c = _ctx.Cadastro.Novo(Usuario, Cartorio, _cfg);
                    Alterou = true;
                    MostrarConteudo();
                }
                else
                {
                    // Mudou a divisão ou a numeração com páginas já preparadas: confirma antes de recortar de novo; cancelando, volta ao plano de antes.
                    bool mudou = MudouDivisao(planoAntes, _cfg);
                    // Confirmation is only needed when the change would invalidate work: prepared
                    // pages or manual terms already exist.
                    bool re = mudou && (_c.PaginasProntas > 0 || _c.Manuais.Count > 0);
                    if (re && !await Dialogo.Confirmar(this, "Refazer a preparação?",
                        "A divisão ou a numeração mudou. As páginas já preparadas serão recortadas de novo.", "Refazer", "Cancelar", false))
                    {
                        // Cancelling restores a deep copy of the plan taken when the screen
                        // opened. The edits made on this screen were already written into _cfg by
                        // GravarConfig, so without the restore they would stay in place even
                        // though the user refused them.
                        _cfg = ClonarConfig(planoAntes);
                        // The restored clone becomes the registration's config too, since the
                        // registration still held the edited _cfg object.
                        _c.Config = _cfg; // grava o plano de volta no cadastro: o que já foi preparado continua valendo, só a tela volta atrás.
                        MostrarDados();
                        return;
                    }
                    _c.Config = _cfg;
                    _c.UltimoErro = null;
                    // The book number or type may have changed, so both the window title and the
                    // header text are refreshed.
                    Title = _tituloJanela.Text = "Cadastro — " + _c.Titulo;
                    Alterou = true;
                    // A changed division with existing non-manual sources re-runs the file setup
                    // off the UI thread, then shows the content step to prepare again.
                    if (mudou && _c.Fontes.Count > 0 && _c.Origem != OrigemCadastro.Manual)
                    {
                        var c = _c;
                        var fontes = c.Fontes.Select(f => f.Arquivo).ToList();
                        await Task.Run(() => _ctx.Cadastro.DefinirArquivos(c, fontes, false));
                        MostrarConteudo();
                    }
                    // Sem mudança na divisão: só salva e volta para onde o cadastro estava.
                    else { _ctx.Cadastro.Repositorio.Salvar(_c); Retomar(); }
                }
            }
            catch (Exception e) { erros.Text = e.Message; erros.IsVisible = true; }
            finally { continuar.IsEnabled = true; }
        }, "primario");
        // "Voltar" puts back the plan taken on entry: the changes on this screen were already written into _cfg.
        var cancelar = Ui.Botao(_c == null ? "Cancelar" : "Voltar", () => { if (_c == null) Close(); else { _cfg = _c.Config = ClonarConfig(planoAntes); Retomar(); } });
        Rodape(cancelar, continuar);

        _area.Content = Ui.Coluna(16,
            Campo("Tipo do livro", tipo),
            Par(Campo("Número do livro *", numero, "Letras, números, - e _ (até 20)"), Campo("Ano do livro", ano)),
            Campo("Descrição", descricao),
            blocoCasamento,
            Ui.Coluna(6, Ui.Texto("Modo de cadastro", 12.5, FontWeight.SemiBold), linhaModos, descModo),
            blocoNormal, blocoEstrutura, blocoLivre, blocoPdf,
            Par(Campo("Termo inicial *", termoInicial), Campo("Folha inicial *", folhaInicial)),
            explicacao,
            erros);
        // First draw of the modes also writes the plan once, so the explanation matches the
        // controls from the start.
        DesenharModos();
        AjustarColunas();
        numero.Focus();
    }

    /// <summary>
    /// Serialize/deserialize round trip gives a copy that shares no objects with the source, for
    /// whatever the JSON serializer writes.
    /// </summary>
    private static ConfigLivro ClonarConfig(ConfigLivro c)
        => System.Text.Json.JsonSerializer.Deserialize<ConfigLivro>(System.Text.Json.JsonSerializer.Serialize(c))!;

    /// <summary>Mudou a origem dos termos (tipo, divisão, termo/folha iniciais, modo): as páginas preparadas sob o plano anterior precisam ser recortadas de novo.</summary>
    private static bool MudouDivisao(ConfigLivro a, ConfigLivro b)
        => a.TipoLivro != b.TipoLivro || a.TermosPorPagina != b.TermosPorPagina || a.TermosPorFolha != b.TermosPorFolha
           || a.TermoInicial != b.TermoInicial || a.FolhaInicial != b.FolhaInicial
           || a.ModoLivre != b.ModoLivre || a.PdfUnico != b.PdfUnico || a.PaginasPorFolha != b.PaginasPorFolha;

    // ------------------------------------------------------------------ 2. conteúdo do livro

    /// <summary>Etapa em que se escolhe de onde vem o conteúdo do livro.</summary>
    private void MostrarConteudo()
    {
        MarcarPasso(2);
        // Só o PDF único comporta "PDF".
        if (_cfg.PdfUnico) _origem = "pdf";
        RenderizarConteudo();
    }

    /// <summary>Origem do conteúdo: "pdf", "imagens" ou "manual".</summary>
    private string _origem = "pdf";

    private void RenderizarConteudo()
    {
        // Each render discards the previous screen's pairs before Par registers the new ones.
        _pares.Clear();
        var conteudo = new List<Control>();

        var resumo = Ui.Grade("Auto,*,Auto");
        resumo.Children.Add(Ui.Em(Icones.Selo(Tema.IconeTipo(_cfg.TipoLivro), Tema.CorTipo(_cfg.TipoLivro), 44), coluna: 0));
        var texto = Ui.Coluna(3, Ui.Texto(TituloLivro, 16, FontWeight.Bold),
            Ui.Secundario(_cfg.Explicacao(), 12));
        texto.Margin = new Thickness(14, 0, 8, 0);
        resumo.Children.Add(Ui.Em(texto, coluna: 1));
        // Data can only be edited while the book has no server id; imported or already created
        // books keep their data.
        if (_c == null || _c.LivroId == 0)
            resumo.Children.Add(Ui.Em(Ui.BotaoIcone(Icones.Voltar, "Editar dados", () => MostrarDados(), "fantasma"), coluna: 2));
        conteudo.Add(Ui.Cartao(resumo, 14));

        // Imported books get a note that uploading will fill in the existing server book.
        if (_c is { LivroId: > 0 })
            conteudo.Add(Ui.Faixa("Este livro já existe no Vênus, ainda sem conteúdo. Prepare o conteúdo aqui; ao enviar, ele é completado.", "info"));

        // A origem só troca aqui; se já há algo preparado, confirma antes.
        if (!_cfg.PdfUnico)
        {
            var trilho = new UniformGrid { Columns = 3 };
            foreach (var (id, rotulo, caminho) in new (string, string, string)[]
                     {
                         ("pdf", "PDF", Icones.Arquivo),
                         ("imagens", "Imagens", Icones.Imagem),
                         ("manual", "Termo a termo", Icones.Mais),
                     })
            {
                var botao = Ui.BotaoIcone(caminho, rotulo, async () =>
                {
                    // Clicking the active source does nothing, so the confirmation and the list
                    // clear only happen on a real change.
                    if (id == _origem) return;
                    bool tem = _c is { PaginasProntas: > 0 } || (_c != null && _c.Manuais.Count > 0);
                    if (tem && !await Dialogo.Confirmar(this, "Trocar o conteúdo?",
                            "O que já foi preparado para este livro será descartado quando o novo conteúdo for preparado.",
                            "Trocar", "Cancelar", false)) return;
                    _origem = id;
                    // Switching source clears the file list but keeps the page-count cache for
                    // later reuse.
                    _arquivos.Clear();
                    RenderizarConteudo();
                }, id == _origem ? "chip ativo" : "chip");
                botao.HorizontalAlignment = HorizontalAlignment.Stretch;
                botao.HorizontalContentAlignment = HorizontalAlignment.Center;
                // As pontas do trilho ficam junto das bordas.
                botao.Margin = new Thickness(id == "pdf" ? 0 : 4, 0, id == "manual" ? 0 : 4, 0);
                trilho.Children.Add(botao);
            }
            conteudo.Add(Ui.Coluna(6, Ui.Texto("De onde vem o conteúdo", 12.5, FontWeight.SemiBold), trilho));
        }

        // PDF-only books always use the file panel even if the origin was left as "manual".
        if (_origem == "manual" && !_cfg.PdfUnico) conteudo.Add(PainelManual());
        else conteudo.Add(PainelArquivos());

        _area.Content = Ui.Coluna(16, conteudo.ToArray());
        AjustarColunas();
    }

    /// <summary>"PDF" e "Imagens" usam o mesmo painel: escolher ou arrastar arquivos, ordenar, prever os termos e preparar.</summary>
    private Control PainelArquivos()
    {
        // True for the PDF source and for PDF-only books; it decides the accepted types, icon and
        // hint texts.
        bool pdf = _origem == "pdf" || _cfg.PdfUnico;
        string rotulo = _cfg.PdfUnico ? "Um único PDF com o livro inteiro."
            : (pdf ? "Um ou mais PDFs — são juntados na ordem da lista, como na web."
                   : "JPG, PNG, WEBP, BMP ou TIFF (TIFF com várias páginas conta cada uma). Ficam em ordem natural do nome (pag2 antes de pag10); dá para reordenar.");
        var icone = pdf ? Icones.Arquivo : Icones.Imagem;

        var soltar = new Border
        {
            Padding = new Thickness(18, 22),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1.5),
            Child = Ui.Coluna(8,
                Icones.Selo(icone, Tema.CorMarca, 48),
                Ui.Texto(pdf ? "Arraste o PDF aqui" : "Arraste as imagens aqui", 14, FontWeight.SemiBold),
                Ui.Secundario(rotulo, 11.5),
                Ui.BotaoIcone(Icones.Pasta, "Escolher arquivos…", () => EscolherArquivosAsync(pdf))),
        };
        // The drop zone content is a StackPanel built by Ui.Coluna; every child is centred, text
        // lines included.
        foreach (Control c in ((StackPanel)soltar.Child).Children)
        {
            c.HorizontalAlignment = HorizontalAlignment.Center;
            if (c is TextBlock t) t.TextAlignment = TextAlignment.Center;
        }
        soltar.Recurso(Border.BackgroundProperty, "Painel");
        soltar.Recurso(Border.BorderBrushProperty, "Borda");
        DragDrop.SetAllowDrop(soltar, true);
        // Accepts the drag as a copy only when it carries files, and highlights the border while
        // it hovers.
        soltar.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            e.DragEffects = e.Data.GetFiles() != null ? DragDropEffects.Copy : DragDropEffects.None;
            soltar.BorderBrush = Tema.Marca;
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        soltar.AddHandler(DragDrop.DragLeaveEvent, (_, _) => soltar.Recurso(Border.BorderBrushProperty, "Borda"),
            Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        soltar.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            soltar.Recurso(Border.BorderBrushProperty, "Borda");
            // Items without a local path are skipped, so only files on disk reach
            // AdicionarArquivosAsync.
            var caminhos = e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).Where(p => p != null).Select(p => p!).ToList() ?? new();
            await AdicionarArquivosAsync(caminhos, pdf);
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);

        var painel = Ui.Coluna(12, soltar);

        if (_arquivos.Count > 0)
        {
            // Os arquivos ficam em lista, na ordem em que serão juntados.
            var arquivosLista = Ui.Coluna(6);
            for (int i = 0; i < _arquivos.Count; i++)
            {
                // Copies of the loop variable: a for-loop counter is shared across iterations, so
                // the handlers below need their own index.
                int indice = i;
                string caminho = _arquivos[i];
                // Files still being counted get n = 0 and show only their size.
                _paginasPorArquivo.TryGetValue(caminho, out int n);
                var linha = Ui.Grade("Auto,*,Auto");
                linha.Children.Add(Ui.Em(Icones.Criar(ServicoCadastro.EhPdf(caminho) ? Icones.Arquivo
                    : Icones.Imagem, 18, null, 2)));
                var nome = Ui.Texto(Path.GetFileName(caminho), 13, null, null, TextWrapping.NoWrap);
                nome.TextTrimming = TextTrimming.CharacterEllipsis;
                var detalhes = Ui.Secundario((n > 0 ? $"{n} página(s) · " : "") + Ui.Tamanho(TamanhoArquivo(caminho)), 11);
                var texto = Ui.Coluna(1, nome, detalhes);
                texto.Margin = new Thickness(10, 0);
                linha.Children.Add(Ui.Em(texto, coluna: 1));

                var acoes = Ui.Linha(4);
                // Reorder buttons appear only with two or more files; the first cannot move up and
                // the last cannot move down.
                if (_arquivos.Count > 1)
                {
                    var acima = Ui.BotaoIcone(Icones.Cima, null, () => Mover(indice, -1), "fantasma", "Mover para cima");
                    acima.IsEnabled = indice > 0;
                    var abaixo = Ui.BotaoIcone(Icones.Baixo, null, () => Mover(indice, +1), "fantasma", "Mover para baixo");
                    abaixo.IsEnabled = indice < _arquivos.Count - 1;
                    acoes.Children.Add(acima);
                    acoes.Children.Add(abaixo);
                }
                acoes.Children.Add(Ui.BotaoIcone(Icones.Fechar, null, () => { _arquivos.RemoveAt(indice); RenderizarConteudo(); }, "fantasma", "Tirar da lista"));
                linha.Children.Add(Ui.Em(acoes, coluna: 2));

                var card = new Border
                {
                    Child = linha,
                    Padding = new Thickness(12, 8),
                    CornerRadius = new CornerRadius(9),
                    BorderThickness = new Thickness(1),
                };
                card.Recurso(Border.BackgroundProperty, "Painel");
                card.Recurso(Border.BorderBrushProperty, "Borda");
                arquivosLista.Children.Add(card);
            }

            var cabecalho = Ui.Grade("*,Auto");
            cabecalho.Children.Add(Ui.Em(Ui.Texto($"{_arquivos.Count} arquivo(s)", 12.5, FontWeight.SemiBold)));
            cabecalho.Children.Add(Ui.Em(Ui.Botao("Limpar", () => { _arquivos.Clear(); RenderizarConteudo(); }, "fantasma"), coluna: 1));
            painel.Children.Add(cabecalho);
            painel.Children.Add(arquivosLista);
            // The preview is added only when files exist, since it reads page counts from them.
            painel.Children.Add(Previsao());
        }

        // A escolha da IA vale também para o que vem do computador.
        painel.Children.Add(PainelExtracao());

        var conferir = new CheckBox { Content = "Conferir os recortes antes de enviar", IsChecked = !_enviarAoTerminar };
        // The box is phrased as "check before sending", so checking it turns off sending as soon
        // as preparation ends.
        conferir.Click += (_, _) => _enviarAoTerminar = !conferir.IsChecked.GetValueOrDefault();
        painel.Children.Add(conferir);
        painel.Children.Add(Ui.Secundario("A preparação (conversão e recorte) é feita neste computador e o envio só começa com o livro inteiro pronto — tudo em segundo plano: pode fechar esta janela e cadastrar o próximo livro.", 11));

        var sair = Ui.Botao("Fechar", Close);
        var preparar = Ui.BotaoIcone(Icones.Enviar, "Preparar e enviar", () => PrepararAsync(), "primario",
            "Prepara no computador e envia ao Vênus em segundo plano");
        // Preparing is allowed only once every listed file has a page count, so nothing is
        // prepared while counting is still running.
        preparar.IsEnabled = _arquivos.Count > 0 && _arquivos.All(a => _paginasPorArquivo.ContainsKey(a));
        Rodape(sair, preparar);
        return painel;
    }

    private static long TamanhoArquivo(string? arq)
    {
        // Any failure to read the file, including a null path, reports size 0 instead of throwing.
        try { return new FileInfo(arq!).Length; } catch { return 0; }
    }

    private void Mover(int i, int delta)
    {
        // Moves one slot up or down; moving index 0 by -1 or the last index by +1 is ignored.
        int destino = i + delta;
        if (destino < 0 || destino >= _arquivos.Count) return;
        (_arquivos[i], _arquivos[destino]) = (_arquivos[destino], _arquivos[i]);
        RenderizarConteudo();
    }

    private Control Previsao()
    {
        // Sums the known counts; files still uncounted add 0, and a total of 0 shows the counting
        // message.
        var total = _arquivos.Sum(a => _paginasPorArquivo.TryGetValue(a, out var n) ? n : 0);
        if (total == 0) return Ui.Secundario("Contando as páginas…");
        if (_cfg.PdfUnico)
            return Ui.Faixa($"{total} página(s). O PDF vai inteiro para o Vênus, com as páginas já preparadas (inteira, visualização e miniatura). Depois, no Vênus, a IA mapeia os termos.", "info");
        // A prévia usa exatamente a conta do preparo.
        var termos = Enumerable.Range(1, total).SelectMany(p => PlanoCadastro.ParaPagina(_cfg, p, total).Termos).ToList();
        if (termos.Count == 0) return Ui.Faixa($"{total} página(s), nenhum termo.", "aviso");
        var mensagem = $"{total} página(s) → {termos.Count} termo(s): do {termos[0].NumeroTermo} ao {termos[^1].NumeroTermo}, folhas {termos[0].Folha} a {termos[^1].Folha}.";
        // Marriage books with 2 terms per page outside free mode pair pages front and back, so an
        // odd total such as 5 leaves the last page without a back.
        if (_cfg.TipoLivro == TiposLivro.Casamento && _cfg.TermosPorPagina == 2 && !_cfg.ModoLivre && total % 2 == 1) mensagem += " A última página fica sem verso (número de páginas ímpar).";
        return Ui.Faixa(mensagem, "info");
    }

    // ------------------------------------------------------------------ 3. juntar e preparar imagens/PDFs

    private async Task EscolherArquivosAsync(bool pdf)
    {
        var provider = StorageProvider;
        var tipos = pdf
            ? new List<FilePickerFileType> { new("PDF") { Patterns = new[] { "*.pdf", "*.PDF" }, MimeTypes = new[] { "application/pdf" } } }
            : new List<FilePickerFileType> { new("Imagens") { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.webp", "*.bmp", "*.tif", "*.tiff", "*.JPG", "*.JPEG", "*.PNG", "*.TIF", "*.TIFF" } } };
        // PDF-only books allow picking a single file; other modes allow several.
        var escolhidos = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = pdf ? "Escolha o PDF do livro" : "Escolha as imagens do livro",
            AllowMultiple = !_cfg.PdfUnico,
            FileTypeFilter = tipos,
        });
        var caminhos = escolhidos.Select(f => f.TryGetLocalPath()).Where(p => p != null).Select(p => p!).ToList();
        await AdicionarArquivosAsync(caminhos, pdf);
    }

    /// <summary>Pasta solta vira os arquivos dela (subpastas ficam de fora); depois conta as páginas dos arquivos novos.</summary>
    private async Task AdicionarArquivosAsync(List<string> caminhos, bool pdf)
    {
        // A dropped folder contributes only its top-level files, since GetFiles is called without
        // a recursive option; missing paths are dropped silently.
        var soltos = new List<string>();
        foreach (var caminho in caminhos)
        {
            if (Directory.Exists(caminho)) soltos.AddRange(Directory.GetFiles(caminho));
            else if (File.Exists(caminho)) soltos.Add(caminho);
        }
        var validos = soltos.Where(a => pdf ? ServicoCadastro.EhPdf(a) : ServicoCadastro.EhImagem(a)).ToList();
        int recusados = soltos.Count - validos.Count;

        // Nothing valid: a warning only if something was actually dropped or chosen, then no
        // change.
        if (validos.Count == 0)
        {
            if (soltos.Count > 0) await Dialogo.Mensagem(this, "Arquivo não aceito", pdf ? "Escolha arquivos PDF." : "Escolha imagens JPG, PNG, WEBP, BMP ou TIFF.", "aviso");
            return;
        }

        // PDF único: substitui a seleção atual para não juntar várias escolhas acidentais.
        if (_cfg.PdfUnico) { _arquivos.Clear(); validos = validos.Take(1).ToList(); }
        foreach (var a in validos)
            if (!_arquivos.Contains(a)) _arquivos.Add(a);
        // Images are kept in natural name order (pag2 before pag10); PDFs keep the order they were
        // added.
        if (!pdf) _arquivos.Sort(ServicoCadastro.CompararNatural);
        RenderizarConteudo();

        var problemas = new List<string>();
        // Only paths without a cached count are counted, so adding files again does not recount
        // the old ones.
        var faltam = _arquivos.Where(a => !_paginasPorArquivo.ContainsKey(a)).ToList(); // conta só os que ainda não foram contados
        // Counting runs off the UI thread; each file's exception is captured so one bad file does
        // not stop the others.
        foreach (var (caminho, n, erro) in await Task.Run(() =>
        {
            var contados = new List<(string Caminho, int Paginas, string? Erro)>();
            foreach (var a in faltam)
            {
                try { contados.Add((a, _ctx.Cadastro.ContarPaginas(a), null)); }
                catch (Exception e) { contados.Add((a, 0, e.Message)); }
            }
            return contados;
        }))
        {
            // Files that failed or have no pages leave the list, and their problems are shown
            // together.
            if (erro != null) { problemas.Add(erro); _arquivos.Remove(caminho); }
            else if (n < 1) { problemas.Add($"\"{Path.GetFileName(caminho)}\" não tem páginas."); _arquivos.Remove(caminho); }
            else _paginasPorArquivo[caminho] = n;
        }
        RenderizarConteudo();
        // Only one dialog: counting problems take precedence over the number of rejected file
        // types.
        if (problemas.Count > 0) await Dialogo.Mensagem(this, "Arquivo com problema", string.Join("\n", problemas), "aviso");
        else if (recusados > 0)
            await Dialogo.Mensagem(this, "Alguns arquivos ficaram de fora",
                $"{recusados} arquivo(s) não são {(pdf ? "PDF" : "imagens aceitas")}.", "aviso");
    }

    /// <summary>Cadastro termo a termo: cada termo com seu número, folha e imagens (frente, verso e extras).</summary>
    private Avalonia.Controls.Control PainelManual()
    {
        // The image selection lives only in this panel instance; adding a term rebuilds the panel,
        // so the next term starts with an empty selection.
        var imagens = new List<string>();
        var listaImagens = Ui.Coluna(4);
        void DesenharImagens()
        {
            listaImagens.Children.Clear();
            for (int i = 0; i < imagens.Count; i++)
            {
                int k = i;
                var linha = Ui.Grade("Auto,*,Auto");
                linha.Children.Add(Ui.Em(Icones.Criar(Icones.Imagem, 16, null, 2)));
                // Position gives the role: 0 is the front, 1 the back, and index 2 becomes "Extra
                // 1".
                var nome = Ui.Texto((k == 0 ? "Frente: " : k == 1 ? "Verso: " : $"Extra {k - 1}: ") + Path.GetFileName(imagens[k]), 12.5, null, null, TextWrapping.NoWrap);
                nome.TextTrimming = TextTrimming.CharacterEllipsis;
                nome.Margin = new Thickness(8, 0);
                linha.Children.Add(Ui.Em(nome, coluna: 1));
                linha.Children.Add(Ui.Em(Ui.BotaoIcone(Icones.Fechar, null, () => { imagens.RemoveAt(k); DesenharImagens(); }, "fantasma"), coluna: 2));
                listaImagens.Children.Add(linha);
            }
            if (imagens.Count == 0) listaImagens.Children.Add(Ui.Secundario("Nenhuma imagem escolhida.", 11.5));
        }

        var erro = Ui.Texto("", 12.5, null, Tema.Perigo);
        erro.IsVisible = false;
        async Task EscolherAsync()
        {
            var provider = StorageProvider;
            var escolhidos = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Imagens do termo (a primeira é a frente)", AllowMultiple = true,
                FileTypeFilter = new[] { new FilePickerFileType("Imagens") { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.webp", "*.bmp", "*.tif", "*.tiff", "*.JPG", "*.JPEG", "*.PNG" } } },
            });
            // Only local paths that look like images are added, and they append to the current
            // selection.
            imagens.AddRange(escolhidos.Select(f => f.TryGetLocalPath()).Where(p => p != null && ServicoCadastro.EhImagem(p)).Select(p => p!));
            DesenharImagens();
        }

        // Terms are shown only for a manual registration; any other registration starts this panel
        // empty.
        var manuais = _c != null && _c.Origem == OrigemCadastro.Manual ? _c.Manuais : new List<TermoManualPreparado>();
        // Suggests the next number after the last term, e.g. "41" gives "42"; a non-numeric last
        // number or no terms falls back to the starting term.
        var numero = new TextBox { Text = manuais.Count > 0 && int.TryParse(manuais[^1].Numero, out var n) ? (n + 1).ToString() : _cfg.TermoInicial.ToString() };

        // A folha sugerida é a do último termo adicionado, e continua podendo ser editada.
        var folha = new TextBox { Text = _ultimaFolhaManual ?? (manuais.Count > 0 ? manuais[^1].Folha : _cfg.FolhaInicial.ToString()) };

        var adicionar = new Button();
        adicionar = Ui.BotaoIcone(Icones.Mais, "Adicionar termo", async () =>
        {
            erro.IsVisible = false;
            adicionar.IsEnabled = false;
            try
            {
                // The first manual term creates the registration if none exists.
                _c ??= _ctx.Cadastro.Novo(Usuario, Cartorio, _cfg);
                var c = _c;
                // Control values are read on the UI thread before the background call, which gets
                // plain strings and a copy of the list.
                string num = numero.Text ?? "", fl = folha.Text ?? "";
                var imgs = imagens.ToList();
                await Task.Run(() => _ctx.Cadastro.AdicionarTermoManual(c, num, fl, imgs));
                _ultimaFolhaManual = fl.Trim();
                Alterou = true;
                RenderizarConteudo();
            }
            catch (Exception e) { erro.Text = e.Message; erro.IsVisible = true; }
            finally { adicionar.IsEnabled = true; }
        }, "primario");

        DesenharImagens();
        var painel = Ui.Coluna(12,
            Par(Campo("Número do termo *", numero), Campo("Folha", folha)),
            Campo("Imagens *", Ui.Coluna(6, listaImagens, Ui.BotaoIcone(Icones.Imagem, "Escolher imagens…", () => EscolherAsync())),
                "A primeira é a frente; a segunda, o verso; as demais ficam como extras."),
            erro,
            adicionar);

        var colunaManual = Ui.Coluna(12,
            Ui.Cartao(painel, 16),
            Ui.Secundario("Os termos ficam guardados neste computador. Adicione todos e depois envie o livro de uma vez.", 11));
        if (manuais.Count > 0)
        {
            var lista = Ui.Coluna(6, Ui.Texto($"Termos prontos neste computador: {manuais.Count}", 12.5, FontWeight.SemiBold));
            // Newest term first.
            foreach (var t in manuais.AsEnumerable().Reverse().ToList())
            {
                var linha = Ui.Grade("Auto,*,Auto");
                linha.Children.Add(Ui.Em(Icones.Criar(t.Enviado ? Icones.CheckCirculo : Icones.Computador, 15,
                    t.Enviado ? Tema.Sucesso : null, 2)));
                var texto = Ui.Texto($"Termo {t.Numero} · folha {(t.Folha.Length > 0 ? t.Folha : "—")} · {t.Imagens.Count} imagem(ns)", 12.5);
                texto.Margin = new Thickness(8, 0);
                linha.Children.Add(Ui.Em(texto, coluna: 1));
                // Only terms not yet sent can be removed from the book.
                if (!t.Enviado)
                    linha.Children.Add(Ui.Em(Ui.BotaoIcone(Icones.Fechar, null, () => { _ctx.Cadastro.RemoverTermoManual(_c!, t); RenderizarConteudo(); }, "fantasma", "Tirar do livro"), coluna: 2));
                lista.Children.Add(linha);
            }
            colunaManual.Children.Add(lista);
        }
        // The AI choice is offered only once there is something to send.
        if (manuais.Count > 0) colunaManual.Children.Add(PainelExtracao());

        var sair = Ui.Botao("Fechar", Close);
        var concluir = Ui.BotaoIcone(Icones.Enviar, manuais.Count > 0 ? $"Enviar ao Vênus ({manuais.Count})" : "Enviar ao Vênus", () => ColocarNaFila(true), "primario");
        // Sending is enabled only when at least one term is saved locally.
        concluir.IsEnabled = manuais.Count > 0;
        Rodape(sair, concluir);
        return colunaManual;
    }

    /// <summary>Define os arquivos do cadastro e envia o livro para a fila — a entrega em si é feita pela <see cref="FilaCadastros"/>, em segundo plano.</summary>
    private async Task PrepararAsync()
    {
        // Without files there is nothing to prepare; the button is normally disabled in that case
        // anyway.
        if (_arquivos.Count == 0) return;
        try
        {
            _c ??= _ctx.Cadastro.Novo(Usuario, Cartorio, _cfg);
            Alterou = true;
            // Source setup is redone unless the registration is non-manual with exactly the same
            // files in the same order and already has pages; e.g. after reordering two files it
            // runs again.
            if (!(_c.Origem != OrigemCadastro.Manual
                && _c.Fontes.Select(f => f.Arquivo).SequenceEqual(_arquivos)) || _c.Paginas.Count == 0)
            {
                var c = _c;
                var lista = _arquivos.ToList();
                await Task.Run(() => _ctx.Cadastro.DefinirArquivos(c, lista, false));
            }
        }
        catch (Exception e) { await Dialogo.Erro(this, e); return; }

        // Queued with sending on or off according to the "check cuts first" box.
        ColocarNaFila(_enviarAoTerminar);
    }

    /// <summary>Painel da extração com IA deste cadastro.</summary>
    private Avalonia.Controls.Control PainelExtracao()
    {
        // A new panel on every call; the field keeps the latest one so ColocarNaFila validates
        // what is on screen.
        _painelExtr = new Extracao.PainelExtracaoCadastro(_ctx, _extracao, _cfg.PdfUnico);
        return _painelExtr;
    }

    /// <summary>Envia o livro para a fila de fundo, que prepara e envia em segundo plano; a escolha de IA fica no livro e vira o padrão do app.</summary>
    private void ColocarNaFila(bool enviar)
    {
        if (_c == null) return;
        // The extraction choice is validated only when the queue will also send; a warning stops
        // here without queuing.
        if (enviar)
        {
            var aviso = _painelExtr?.Validar();
            if (aviso != null) { Dialogo.Mensagem(this, "Extração com IA", aviso, "aviso"); return; }
        }
        // A escolha vale para o livro e vira o padrão do app.
        _c.Extracao = _extracao.Copia();
        _ctx.Config.ExtracaoPadrao = _extracao.Copia();
        _ctx.Config.Salvar();
        _ctx.Fila.Adicionar(_c, enviar);
        Alterou = true;
        MostrarNaFila();
    }

    public bool AbrirOutro { get; private set; }

    private Action? _desligarFila;

    /// <summary>Tela do cadastro enquanto ele está na fila (esperando ou em andamento): mostra o andamento e deixa pausar/continuar daqui.</summary>
    private void MostrarNaFila()
    {
        // The id, not the object, is used from here on because the queue and repository may hand
        // back a fresh registration.
        var id = _c!.Id;

        var etapa = Ui.Texto("", 14, FontWeight.SemiBold);
        var barra = new ProgressBar { Minimum = 0, Maximum = 1, Height = 8 };
        var detalhe = Ui.Secundario("");
        var pausar = Ui.BotaoIcone(Icones.Relogio, "Pausar", () => _ctx.Fila.Pausar(id));
        var continuar = Ui.BotaoIcone(Icones.Atualizar, "Continuar", () => _ctx.Fila.Continuar(id), "primario");
        var cadastrarOutro = Ui.BotaoIcone(Icones.Mais, "Cadastrar outro livro", () => { AbrirOutro = true; Close(); }, "primario");
        var sair = Ui.Botao("Fechar", Close);

        _area.Content = Ui.Cartao(Ui.Coluna(12,
            Ui.Linha(12, Icones.Selo(Icones.Enviar, Tema.CorMarca, 44), Ui.Coluna(2, Ui.Texto(TituloLivro, 16, FontWeight.Bold), Ui.Secundario("Na fila de envio em segundo plano"))),
            etapa, barra, detalhe,
            Ui.Faixa("Pode fechar esta janela e cadastrar o próximo livro: a preparação e o envio continuam em segundo plano. O andamento fica no botão de envios no topo e no cartão do livro. Se fechar o app, continua quando abrir de novo.", "info")), 20);

        void Atualizar()
        {
            // Re-reads the queue item each time; leaving the queue reloads the registration and
            // reroutes through Retomar, or closes if it no longer exists locally.
            var it = _ctx.Fila.Item(id);
            if (it == null) // saiu da fila: acabou ou foi cancelado — volta ao próprio cadastro
            {
                var aberto = _ctx.Cadastro.Repositorio.Abrir(id);
                if (aberto != null) { _c = aberto; _cfg = aberto.Config; Retomar(); }
                else Close();
                return;
            }
            if (it.Fase == FaseFila.Erro)
            {
                var aberto = _ctx.Cadastro.Repositorio.Abrir(id);
                if (aberto != null) { _c = aberto; _cfg = aberto.Config; }
                MostrarInterrompido("O envio parou", it.Mensagem ?? "Erro desconhecido.");
                return;
            }
            // Only a completed item with a result shows the final screen; the server book id is
            // copied in first so "Abrir no Vênus" can use it.
            if (it.Fase == FaseFila.Concluido && it.Resultado != null)
            {
                _c!.LivroId = it.LivroId;
                MostrarConcluido(it.Resultado);
                return;
            }
            // Relies on the phase order: phases up to preparing show step 3, later ones step 4.
            MarcarPasso(it.Fase <= FaseFila.Preparando ? 3 : 4);
            etapa.Text = it.Fase switch
            {
                FaseFila.Pausado => "Pausado",
                FaseFila.Erro => "Parou: " + it.Mensagem,
                FaseFila.SemConexao => "Sem conexão com o Vênus — tenta de novo sozinho",
                _ => it.Etapa,
            };
            etapa.Foreground = it.Fase == FaseFila.Erro ? Tema.Perigo : null;
            // The bar spins only while waiting for a turn with no known total; otherwise it shows
            // the fraction.
            barra.IsIndeterminate = (it.Fase == FaseFila.Aguardando || it.Fase == FaseFila.AguardandoEnvio) && it.Total == 0;
            barra.Value = it.Fracao;
            detalhe.Text = it.Fase switch
            {
                FaseFila.Aguardando => "Esperando a vez de preparar (outro livro está sendo preparado).",
                FaseFila.AguardandoEnvio => "Pronto no computador. Esperando a vez de enviar (outro livro está sendo enviado).",
                _ => it.Total > 0
                    ? $"{it.Feitos} de {it.Total} · {it.Fracao * 100:0}%" + (it.BytesTotal > 0 ? $" · {Ui.Tamanho(it.Bytes)} de {Ui.Tamanho(it.BytesTotal)}" : "")
                    : "",
            };
            // Exactly one of Pausar and Continuar is visible, depending on whether the item is
            // active.
            pausar.IsVisible = it.Ativo;
            continuar.IsVisible = !it.Ativo;
        }
        // Queue events may arrive off the UI thread, so they are posted to it; the step check
        // skips the refresh once a non-progress screen such as the data step is showing.
        Action aoMudar = () => Dispatcher.UIThread.Post(() => { if (_area.Content != null && _passo >= 3) Atualizar(); });
        _ctx.Fila.Mudou += aoMudar;
        // Unsubscribes on close so the queue does not keep updating a closed window.
        Closed += (_, _) => _ctx.Fila.Mudou -= aoMudar;
        // Lets the final screens detach this listener so queue events cannot replace them.
        _desligarFila = () => _ctx.Fila.Mudou -= aoMudar;

        Rodape(sair, pausar, continuar, cadastrarOutro);
        Atualizar();
    }

    // ------------------------------------------------------------------ 4. pronto / concluído

    private void MostrarPronto(string? aviso, string? tipoAviso)
    {
        // Stops queue updates from redrawing the area while this screen is showing.
        _desligarFila?.Invoke();
        var c = _c!;
        // A registration that was uploading shows step 4; one that is only prepared shows step 3.
        MarcarPasso(c.Estado == EstadoCadastro.Enviando ? 4 : 3);
        var termos = c.Paginas.SelectMany(p => p.Termos).ToList();
        string origem = c.Origem switch
        {
            OrigemCadastro.PdfUnico => $"PDF com {c.TotalPaginas} página(s), já com as versões de visualização e miniatura.",
            OrigemCadastro.Manual => $"{c.Manuais.Count} termo(s).",
            _ => $"{c.TotalPaginas} página(s) e {termos.Count} termo(s) recortado(s)" + (termos.Count > 0 ? $": do termo {termos[0].NumeroTermo} ao {termos[^1].NumeroTermo}, folhas {termos[0].Folha} a {termos[^1].Folha}." : "."),
        };

        var painel = Ui.Coluna(12,
            Ui.Linha(12, Icones.Selo(Icones.CheckCirculo, Tema.CorSucesso, 48),
                Ui.Coluna(2, Ui.Texto("Livro pronto neste computador", 18, FontWeight.Bold), Ui.Secundario(TituloLivro, 12.5))),
            Ui.Texto(origem, 13),
            Ui.Secundario("Ocupa " + Ui.Tamanho(c.TamanhoEmDisco()) + " neste computador (apagado depois do envio).", 11.5));
        // Cancelado: deixa claro quanto já está no Vênus.
        if (c.Estado == EstadoCadastro.Enviando && c.PaginasEnviadas > 0)
            painel.Children.Add(Ui.Secundario($"{c.PaginasEnviadas} de {c.TotalPaginas} página(s) já estão no Vênus.", 11.5));
        if (aviso != null) painel.Children.Add(Ui.Faixa(aviso, tipoAviso ?? "info"));

        // Ficar na tela do livro: dá para voltar para corrigir, conferir recortes ou mandar de novo.
        _area.Content = new ScrollViewer
        {
            Content = Ui.Coluna(12, Ui.Cartao(painel, 20), PainelExtracao()),
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
        var botoes = new List<Button> { Ui.Botao("Fechar", Close) };
        // Data can be edited only before the book exists on the server.
        if (c.LivroId == 0) botoes.Add(Ui.BotaoIcone(Icones.Voltar, "Editar dados", () => MostrarDados()));
        // Conferência dos recortes para o que não foi cadastrado termo a termo.
        if (c.Origem != OrigemCadastro.Manual)
            botoes.Add(Ui.BotaoIcone(Icones.Busca, "Conferir recortes", async () => await new JanelaConferencia(c).ShowDialog(this)));
        // O envio segue em segundo plano.
        botoes.Add(Ui.BotaoIcone(Icones.Enviar, c.Estado == EstadoCadastro.Enviando ? "Continuar envio" : "Enviar em segundo plano", () => ColocarNaFila(true), "primario"));
        Rodape(botoes.ToArray());
    }

    /// <summary>Tela de cadastro interrompido (erro no envio ou preparação pausada), com o caminho para continuar.</summary>
    private void MostrarInterrompido(string titulo, string texto)
    {
        _desligarFila?.Invoke();
        var c = _c!;
        // Ready books failed during upload (step 4); others stopped during preparation (step 3).
        MarcarPasso(c.Pronto ? 4 : 3);
        var painel = Ui.Coluna(12,
            Ui.Linha(12, Icones.Selo(Icones.Alerta, Tema.CorAviso, 44), Ui.Texto(titulo, 16, FontWeight.Bold)),
            Ui.Texto(texto, 13),
            Ui.Secundario("Nada se perde: o cadastro fica guardado neste computador e aparece na lista de livros para continuar depois.", 11.5));
        _area.Content = Ui.Cartao(painel, 20);
        var botoes = new List<Button> { Ui.Botao("Fechar", Close) };
        // Só há o que trocar quando nada foi enviado e a origem aceita outros arquivos.
        if (c.PaginasEnviadas == 0 && c.Origem != OrigemCadastro.Manual) botoes.Add(Ui.Botao("Trocar arquivos", () => MostrarConteudo()));
        if (c.LivroId == 0) botoes.Add(Ui.BotaoIcone(Icones.Voltar, "Editar dados", () => MostrarDados()));
        if (c.Origem != OrigemCadastro.Manual && c.Pronto) botoes.Add(Ui.BotaoIcone(Icones.Busca, "Conferir recortes", async () => await new JanelaConferencia(c).ShowDialog(this)));
        botoes.Add(Ui.BotaoIcone(Icones.Atualizar, "Continuar em segundo plano", () => ColocarNaFila(true), "primario"));
        Rodape(botoes.ToArray());
    }

    private void MostrarConcluido(ResultadoCadastro r)
    {
        _desligarFila?.Invoke();
        // Step 5 is past the last one, so all four steps are drawn as done.
        MarcarPasso(5);
        var c = _c!;
        string destino = c.Origem switch
        {
            OrigemCadastro.PdfUnico => $"O PDF ({r.Paginas} página(s)) está no Vênus.{(r.Extracao?.TrabalhoServidor == null ? " Agora abra o livro no Vênus para a IA mapear os termos." : " O servidor está mapeando os termos e em seguida extrai com a IA — acompanhe no cartão do livro.")}",
            OrigemCadastro.Manual => $"{r.TermosCriados} termo(s) enviados ao Vênus.",
            _ => $"{r.Paginas} página(s) e {r.TermosCriados} termo(s) estão no Vênus.",
        };
        // For non-PDF books the message depends on extraction: none yet, running on the server, or
        // finished locally with extracted, total and error counts.
        if (c.Origem != OrigemCadastro.PdfUnico) destino += r.Extracao == null
            ? " Para extrair os dados, use \"Extrair com IA\" no cartão do livro (ou abra o livro no Vênus)."
            : r.Extracao.TrabalhoServidor != null
                ? " A extração com a IA está rodando no servidor (continua mesmo com o app fechado) — acompanhe no cartão do livro."
                : (r.Extracao.Total > 0
                    ? $" A IA extraiu {r.Extracao.Extraidos} de {r.Extracao.Total} termo(s){(r.Extracao.Erros > 0 ? $"; {r.Extracao.Erros} deram erro e podem ser reprocessados em \"Extrair com IA\" no cartão do livro." : ": prontos para revisar aqui ou na web.")}"
                    : " Para extrair os dados, use \"Extrair com IA\" no cartão do livro (ou abra o livro no Vênus).");

        var painel = Ui.Coluna(12,
            Ui.Linha(12, Icones.Selo(Icones.CheckCirculo, Tema.CorSucesso, 48), Ui.Texto("Livro enviado", 18, FontWeight.Bold)),
            Ui.Texto(TituloLivro, 14, FontWeight.SemiBold),
            Ui.Texto(destino, 13),
            Ui.Secundario("Os arquivos preparados foram apagados deste computador.", 11.5));
        foreach (var a in r.Avisos) painel.Children.Add(Ui.Faixa(a, "aviso"));
        if (r.Extracao?.Aviso != null)
            painel.Children.Add(Ui.Faixa(r.Extracao.Aviso, "aviso"));

        _area.Content = Ui.Cartao(painel, 20);
        Rodape(
            Ui.Botao("Concluir", Close),
            Ui.BotaoIcone(Icones.Mais, "Cadastrar outro livro", () => { AbrirOutro = true; Close(); }),
            Ui.BotaoIcone(Icones.Externo, "Abrir no Vênus", () => { AbrirNoVenus(); Close(); }, "primario"));
    }

    /// <summary>Abre o livro no Vênus, na página certa para o tipo do livro.</summary>
    private void AbrirNoVenus() => JanelaPrincipal.AbrirNoSistema(UrlWeb(ApiVenus.NormalizarServidor(_ctx.Config.Servidor).TrimEnd('/'), _cfg, _c?.LivroId ?? 0));

    /// <summary>URL da página do livro no Vênus: PDF único, casamento, óbito ou registro civil.</summary>
    public static string UrlWeb(string servidor, ConfigLivro cfg, int livroId)
    {
        // PDF-only books use their own page; other books pick the page by type, defaulting to
        // civil registry for births and anything else.
        if (cfg.PdfUnico) return $"{servidor}/rc-livro-pdf.php?livro={livroId}";
        string pagina = cfg.TipoLivro switch
        {
            TiposLivro.Casamento => "registro-civil-casamento.php",
            TiposLivro.Obito => "registro-civil-obito.php",
            _ => "registro-civil.php",
        };
        return $"{servidor}/{pagina}?view=termos&livro={livroId}";
    }
}
