/*
 * Builds a report from stacked blocks on A4 pages, keeping a vertical cursor Y in top-origin
 * points that each block draws from and then advances. Most blocks first call GarantirEspaco with
 * their height; when the block would pass LimiteInferior, a new page is opened, the repeated
 * header is drawn and Y returns to TopoConteudo. The current page is always the last one created,
 * so every block draws there. Concluir must be the last call: it stamps the emission date, footer
 * and "Página i de total" on every page once the count is final, then returns the bytes from
 * DocumentoPdf.Gerar.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalraRio.Nucleo.Pdf;

/// <summary>
/// Diagramador de relatórios profissionais sobre <see cref="DocumentoPdf"/>: faixas de cor,
/// caixas de totais, tabelas com cabeçalho que se repete em cada página, gráficos de
/// barras e coluna e QR Code. Tudo desenhado em pontos, sem dependência de UI.
/// </summary>
public sealed class RelatorioPdf
{
    /// <summary>
    /// Shared palette used as the default colors of the blocks; public so callers can pass the same
    /// colors to the optional cor arguments.
    /// </summary>
    public static readonly CorPdf Escuro = CorPdf.Hex("#0F172A");
    public static readonly CorPdf Texto = CorPdf.Hex("#1E293B");
    public static readonly CorPdf Cinza = CorPdf.Hex("#64748B");
    public static readonly CorPdf CinzaClaro = CorPdf.Hex("#94A3B8");
    public static readonly CorPdf Borda = CorPdf.Hex("#E2E8F0");
    public static readonly CorPdf Zebra = CorPdf.Hex("#F8FAFC");
    public static readonly CorPdf Verde = CorPdf.Hex("#16A34A");
    public static readonly CorPdf Ambar = CorPdf.Hex("#D97706");
    public static readonly CorPdf Indigo = CorPdf.Hex("#4F46E5");
    public static readonly CorPdf Azul = CorPdf.Hex("#0284C7");
    public static readonly CorPdf Vermelho = CorPdf.Hex("#DC2626");
    public static readonly CorPdf Roxo = CorPdf.Hex("#7C3AED");

    /// <summary>
    /// Left and right margin; the content width is the A4 width minus twice this, 595.28 − 84 =
    /// 511.28 points.
    /// </summary>
    private const float Margem = 42f;
    /// <summary>
    /// Cursor position on each fresh page, just below the header rule that spans 58 to 59.6.
    /// </summary>
    private const float TopoConteudo = 78f;
    /// <summary>
    /// Lowest Y a block may reach, the A4 height minus 54 (841.89 − 54 = 787.89), which keeps
    /// content above the footer rule at 795.89 and the footer text at 805.89 drawn by Concluir.
    /// </summary>
    private const float LimiteInferior = 787.89f;

    private readonly DocumentoPdf _doc = new();
    private readonly ImagemPdf? _logo;
    private readonly string _tituloCurto;
    private readonly string _cartorio;
    /// <summary>
    /// Assigned by NovaPagina in the constructor, so it is set before any block runs, and always
    /// refers to the most recently created page.
    /// </summary>
    private PaginaPdf _pagina = null!;

    /// <summary>
    /// Read only in Concluir, so it can be changed at any time before that call.
    /// </summary>
    public DateTime EmitidoEm { get; set; } = DateTime.Now;
    public string EmitidoPor { get; set; } = "";
    public CorPdf Destaque { get; }
    /// <summary>
    /// Cursor in top-origin points on the current page; GarantirEspaco compares it with
    /// LimiteInferior, so moving it by hand also moves where page breaks happen.
    /// </summary>
    public float Y { get; set; }
    public float Largura => DocumentoPdf.A4Largura - Margem * 2;
    public float X => Margem;
    public PaginaPdf Pagina => _pagina;

    public RelatorioPdf(string titulo, string tituloCurto, string cartorio, CorPdf destaque, byte[]? logoJpeg = null)
    {
        Destaque = destaque;
        _tituloCurto = tituloCurto;
        _cartorio = cartorio;
        _doc.Titulo = titulo;
        _doc.Autor = AppInfo.Nome;

        // Any exception from AdicionarJpeg (for example, bytes without the JPEG start marker)
        // leaves _logo null, and the header is then drawn without the image.
        if (logoJpeg is { Length: > 0 })
        {
            try { _logo = _doc.AdicionarJpeg(logoJpeg); }
            catch { _logo = null; }
        }

        // Opening the first page here makes _pagina and Y valid before the first block is drawn.
        NovaPagina();
    }

    /// <summary>
    /// Appends a page and draws the header that repeats on every page; the date under the short
    /// title is not drawn here, because Concluir adds it to all pages.
    /// </summary>
    private void NovaPagina()
    {
        _pagina = _doc.NovaPagina(DocumentoPdf.A4Largura, DocumentoPdf.A4Altura);

        var x = Margem;
        // identificação no topo, em todas as páginas
        if (_logo != null)
        {
            // The logo is a 26-point square; the name and cartório text move right by 34, which is
            // the logo width plus an 8-point gap.
            _pagina.Imagem(_logo, Margem, 24, 26, 26);
            x += 34;
        }
        _pagina.Texto(x, 35, AppInfo.Nome, FontePdf.Negrito, 10, Escuro);
        // The cartório line is shortened to 260 points so it cannot reach the short title aligned
        // on the right.
        _pagina.Texto(x, 47, MetricaPdf.Encurtar(_cartorio, FontePdf.Normal, 8, 260), FontePdf.Normal, 8, Cinza);
        _pagina.TextoAlinhado(Margem, Largura, 35, _tituloCurto, FontePdf.Negrito, 8.5f, Destaque, AlinhamentoPdf.Direita);
        _pagina.Retangulo(Margem, 58, Largura, 1.6f, Destaque, null, 0.6f, 0);

        Y = TopoConteudo;
    }

    /// <summary>Garante que caiba mais <paramref name="altura"/> pontos; abre página se não couber.</summary>
    public bool GarantirEspaco(float altura)
    {
        // Returns true only when a page was opened, which Tabela uses to repeat its header.
        // Example: Y = 770 and altura = 18 give 788 > 787.89, so a page opens and Y becomes 78. A
        // fresh page offers 709.89 points, and a taller request is not split.
        if (Y + altura <= LimiteInferior) return false;
        NovaPagina();
        return true;
    }

    /// <summary>
    /// Moves the cursor without checking space; the next GarantirEspaco call handles any overflow.
    /// </summary>
    public void Espaco(float altura) => Y += altura;

    /// <summary>Título do relatório com subtítulo à esquerda; número/selo e data à direita.</summary>
    public void Titulo(string titulo, string subtitulo, string? numero = null, string? data = null, string? selo = null, CorPdf? corSelo = null)
    {
        // 150 points on the right are kept for the number box and the seal, so the title wraps at
        // Largura − 160.
        var reservaLateral = 150f;
        var linhasTitulo = MetricaPdf.Quebrar(titulo, FontePdf.Negrito, 18, Largura - reservaLateral - 10);
        // The first title baseline sits 16 points below the cursor, and each 18-point line
        // advances 21.
        var y = Y + 16;
        foreach (var l in linhasTitulo)
        {
            _pagina.Texto(X, y, l, FontePdf.Negrito, 18, Escuro);
            y += 21;
        }
        if (!string.IsNullOrEmpty(subtitulo))
        {
            foreach (var l in MetricaPdf.Quebrar(subtitulo, FontePdf.Normal, 9.5f, Largura - reservaLateral - 10))
            {
                _pagina.Texto(X, y - 4, l, FontePdf.Normal, 9.5f, Cinza);
                y += 12;
            }
        }

        // The right column starts at Y + 4 and stacks independently of the title text; Titulo does
        // not call GarantirEspaco itself.
        var yDireita = Y + 4;
        if (numero != null)
        {
            var caixaX = X + Largura - reservaLateral;
            _pagina.Retangulo(caixaX, yDireita, reservaLateral, 36, Destaque.Clara(0.9), null, 0, 8);
            _pagina.TextoAlinhado(caixaX, reservaLateral, yDireita + 15, numero, FontePdf.Negrito, 12, Destaque, AlinhamentoPdf.Centro);
            if (data != null) _pagina.TextoAlinhado(caixaX, reservaLateral, yDireita + 28, data, FontePdf.Normal, 8, Cinza, AlinhamentoPdf.Centro);
            // 42 is the 36-point box plus a 6-point gap, so the seal sits below the number box
            // when both are given.
            yDireita += 42;
        }
        if (selo != null)
        {
            var cor = corSelo ?? Verde;
            // The seal width is its text plus 20, which gives 10 points of padding on each side,
            // and it is right-aligned to the content edge.
            var largSelo = MetricaPdf.Largura(selo, FontePdf.Negrito, 9) + 20;
            var sx = X + Largura - largSelo;
            _pagina.Retangulo(sx, yDireita, largSelo, 18, cor.Clara(0.85), cor, 0.8f, 9);
            _pagina.TextoAlinhado(sx, largSelo, yDireita + 12.5f, selo, FontePdf.Negrito, 9, cor, AlinhamentoPdf.Centro);
            yDireita += 22;
        }

        // The cursor goes below the taller of the two columns. Example: one title line, no
        // subtitle, number and seal give y = Y + 37 and yDireita = Y + 68, so Y advances by 76.
        Y = Math.Max(y, yDireita) + 8;
    }

    /// <summary>Faixa de cor chapada com rótulo e valor.</summary>
    public void Faixa(string rotulo, string valor, CorPdf? cor = null)
    {
        var c = cor ?? Destaque;
        GarantirEspaco(34);
        _pagina.Retangulo(X, Y, Largura, 30, c.Clara(0.93), null, 0, 7);
        // The 3.5-point strip over the left edge of the tinted band marks it with the full color.
        _pagina.Retangulo(X, Y, 3.5f, 30, c, null, 0, 1.5f);
        _pagina.Texto(X + 14, Y + 12, rotulo.ToUpperInvariant(), FontePdf.Negrito, 6.8f, Cinza);
        _pagina.Texto(X + 14, Y + 24, valor, FontePdf.Negrito, 10, Texto);
        Y += 38;
    }

    /// <summary>Linha de caixas lado a lado (rótulo, valor e complemento opcional).</summary>
    public void Caixas(IReadOnlyList<CaixaPdf> caixas)
    {
        if (caixas.Count == 0) return;
        // Rows hold at most four boxes, and a shorter last row widens its boxes. With four boxes,
        // each is (511.28 − 24) / 4 = 121.82 wide.
        foreach (var linha in caixas.Chunk(4))
        {
            GarantirEspaco(64);
            var largura = (Largura - 8 * (linha.Length - 1)) / linha.Length;
            for (var i = 0; i < linha.Length; i++)
            {
                var c = linha[i];
                var destaque = c.Cor ?? Destaque;
                var cx = X + i * (largura + 8);
                _pagina.Retangulo(cx, Y, largura, 56, CorPdf.Branco, Borda, 0.8f, 8);
                _pagina.TextoAlinhado(cx, largura, Y + 15, MetricaPdf.Encurtar(c.Rotulo.ToUpperInvariant(), FontePdf.Negrito, 6.8f, largura - 10), FontePdf.Negrito, 6.8f, Cinza, AlinhamentoPdf.Centro);
                var tamanho = 15f;
                while (tamanho > 9 && MetricaPdf.Largura(c.Valor, FontePdf.Negrito, tamanho) > largura - 12) tamanho -= 0.5f;
                _pagina.TextoAlinhado(cx, largura, Y + 34, c.Valor, FontePdf.Negrito, tamanho, destaque, AlinhamentoPdf.Centro);
                if (!string.IsNullOrEmpty(c.Complemento))
                    _pagina.TextoAlinhado(cx, largura, Y + 47, MetricaPdf.Encurtar(c.Complemento!, FontePdf.Normal, 7.2f, largura - 10), FontePdf.Normal, 7.2f, Cinza, AlinhamentoPdf.Centro);
            }
            // 64 is the 56-point box plus an 8-point gap, matching the space reserved above.
            Y += 64;
        }
        Y += 4;
    }

    /// <summary>Bloco de total em destaque: rótulo acima e valor centralizado.</summary>
    public void Total(string rotulo, string valor, string? complemento = null, CorPdf? cor = null)
    {
        var c = cor ?? Destaque;
        // A complement line needs 12 more points, so the box is 70 tall instead of 58.
        var altura = string.IsNullOrEmpty(complemento) ? 58f : 70f;
        GarantirEspaco(altura + 10);
        _pagina.Retangulo(X, Y, Largura, altura, c.Clara(0.94), c, 1.2f, 10);
        _pagina.TextoAlinhado(X, Largura, Y + 17, rotulo.ToUpperInvariant(), FontePdf.Negrito, 7.5f, Cinza, AlinhamentoPdf.Centro);
        _pagina.TextoAlinhado(X, Largura, Y + 42, valor, FontePdf.Negrito, 24, c, AlinhamentoPdf.Centro);
        if (!string.IsNullOrEmpty(complemento))
            _pagina.TextoAlinhado(X, Largura, Y + 58, MetricaPdf.Encurtar(complemento!, FontePdf.Normal, 8.5f, Largura - 20), FontePdf.Normal, 8.5f, Cinza, AlinhamentoPdf.Centro);
        Y += altura + 12;
    }

    public void Secao(string titulo)
    {
        // Reserves 46 points although the heading itself uses 26, so a title is not placed at the
        // bottom of a page with less than 20 points of room beneath it.
        GarantirEspaco(46);
        Y += 6;
        _pagina.Retangulo(X, Y, 3.5f, 13, Destaque, null, 0, 1.5f);
        _pagina.Texto(X + 10, Y + 10.5f, titulo, FontePdf.Negrito, 11, Escuro);
        Y += 20;
    }

    public void Paragrafo(string texto, float tamanho = 9f, CorPdf? cor = null, FontePdf fonte = FontePdf.Normal, float recuo = 0)
    {
        // Space is checked line by line, so a long paragraph can continue on the next page. The
        // baseline is tamanho below the cursor, and a 9-point font steps 12.5 per line.
        foreach (var l in MetricaPdf.Quebrar(texto, fonte, tamanho, Largura - recuo))
        {
            GarantirEspaco(tamanho + 4);
            _pagina.Texto(X + recuo, Y + tamanho, l, fonte, tamanho, cor ?? Texto);
            Y += tamanho + 3.5f;
        }
        Y += 4;
    }

    /// <summary>Tabela de dados em pares rótulo/valor, em colunas (duas por padrão).</summary>
    public void Dados(List<(string Rotulo, string Valor)> itens, int colunas = 2)
    {
        // Columns have equal width; values are shortened to the column width minus 8, and labels
        // are drawn as given.
        var largCol = Largura / colunas;
        foreach (var linha in itens.Chunk(colunas))
        {
            GarantirEspaco(26);
            for (var i = 0; i < linha.Length; i++)
            {
                var cx = X + i * largCol;
                _pagina.Texto(cx, Y + 8, linha[i].Rotulo.ToUpperInvariant(), FontePdf.Negrito, 6.8f, Cinza);
                _pagina.Texto(cx, Y + 20, MetricaPdf.Encurtar(linha[i].Valor, FontePdf.Normal, 9.5f, largCol - 8), FontePdf.Normal, 9.5f, Texto);
            }
            Y += 27;
        }
        Y += 2;
    }

    public void Nota(string texto, CorPdf? cor = null, string? titulo = null)
    {
        var c = cor ?? Ambar;
        // The note is measured before drawing so the whole box stays on one page. Example: three
        // lines with a title give 3 × 11.5 + 14 + 13 = 61.5 points.
        var linhas = MetricaPdf.Quebrar(texto, FontePdf.Normal, 8.5f, Largura - 26);
        var altura = linhas.Count * 11.5f + 14 + (titulo != null ? 13 : 0);
        GarantirEspaco(altura + 8);
        _pagina.Retangulo(X, Y, Largura, altura, c.Clara(0.92), null, 0, 7);
        _pagina.Retangulo(X, Y, 3.5f, altura, c, null, 0, 1.5f);
        var y = Y + 16;
        if (titulo != null) { _pagina.Texto(X + 13, y, titulo, FontePdf.Negrito, 8.8f, c); y += 13; }
        foreach (var l in linhas) { _pagina.Texto(X + 13, y, l, FontePdf.Normal, 8.5f, Texto); y += 11.5f; }
        Y += altura + 8;
    }

    public void Tabela(IReadOnlyList<ColunaPdf> colunas, IEnumerable<string[]> linhas, string[]? total = null, float tamanho = 8.5f)
    {
        // Weights are normalized to the content width. Example: weights 2, 1, 1 give 255.64,
        // 127.82 and 127.82, and each cell is inset 7 points on both sides.
        var soma = colunas.Sum(c => c.Peso);
        var larguras = colunas.Select(c => Largura * c.Peso / soma).ToArray();

        // Draws at the current cursor, so it serves both the first header and the repeated one
        // after a page break.
        void Cabecalho()
        {
            _pagina.Retangulo(X, Y, Largura, 20, Escuro, null, 0, 5);
            var cx = X;
            for (var i = 0; i < colunas.Count; i++)
            {
                _pagina.TextoAlinhado(cx + 7, larguras[i] - 14, Y + 13.3f, colunas[i].Titulo.ToUpperInvariant(), FontePdf.Negrito, 7, CorPdf.Branco, colunas[i].Alinhamento);
                cx += larguras[i];
            }
            Y += 20;
        }

        // 56 covers the 20-point header plus two 18-point rows before the header is drawn.
        GarantirEspaco(56);
        Cabecalho();

        var desenhadas = 0;
        foreach (var linha in linhas)
        {
            // When a total row follows, each row also reserves 18 points for it. The header is
            // redrawn only when GarantirEspaco actually opened a page.
            if (GarantirEspaco(18 + (total != null ? 18 : 0))) Cabecalho();

            // Rows at odd positions (the second, fourth and so on) get the zebra fill, and the
            // counter keeps going across pages.
            if (desenhadas % 2 == 1) _pagina.Retangulo(X, Y, Largura, 18, Zebra, null, 0.6f, 0);
            var cx = X;
            for (var i = 0; i < colunas.Count; i++)
            {
                // A missing or null cell becomes empty text, and cells beyond the column count are
                // ignored.
                var texto = i < linha.Length ? (linha[i] ?? "") : "";
                var encurtado = MetricaPdf.Encurtar(texto, FontePdf.Normal, tamanho, larguras[i] - 14);
                _pagina.TextoAlinhado(cx + 7, larguras[i] - 14, Y + 12.2f, encurtado, i == 0 ? FontePdf.Negrito : FontePdf.Normal, tamanho, Texto, colunas[i].Alinhamento);
                cx += larguras[i];
            }
            _pagina.Linha(X, Y + 18, X + Largura, Y + 18, Borda, 0.5f);
            Y += 18;
            desenhadas++;
        }

        // When no rows were given, a single placeholder row is drawn under the header.
        if (desenhadas == 0)
        {
            _pagina.TextoAlinhado(X, Largura, Y + 13, "Nenhum registro.", FontePdf.Italico, tamanho, Cinza, AlinhamentoPdf.Centro);
            Y += 18;
        }

        // The total row has no space check of its own; it relies on the extra reservation made for
        // each data row.
        if (total != null)
        {
            _pagina.Retangulo(X, Y, Largura, 20, Destaque.Clara(0.9), null, 0.6f, 0);
            _pagina.Linha(X, Y, X + Largura, Y, Destaque, 1f);
            var cx = X;
            for (var i = 0; i < colunas.Count; i++)
            {
                var texto = i < total.Length ? (total[i] ?? "") : "";
                _pagina.TextoAlinhado(cx + 7, larguras[i] - 14, Y + 13, MetricaPdf.Encurtar(texto, FontePdf.Negrito, tamanho, larguras[i] - 14), FontePdf.Negrito, tamanho, Escuro, colunas[i].Alinhamento);
                cx += larguras[i];
            }
            Y += 20;
        }
        Y += 12;
    }

    /// <summary>Gráfico de barras horizontais: rótulo, barra e valor.</summary>
    public void Barras(IReadOnlyList<(string Rotulo, double Valor, string Exibicao)> itens, CorPdf? cor = null)
    {
        if (itens.Count == 0) return;
        var c = cor ?? Destaque;
        // The maximum is kept above zero so the division is defined when all values are zero or
        // negative. Such values give w ≤ 0.5, so only the grey track is drawn.
        var max = Math.Max(1e-9, itens.Max(i => i.Valor));
        // The label column is at most 170 points wide, the value column fits the widest display
        // text, and the bar track gets the rest.
        var larguraRotulo = Math.Min(170f, itens.Max(i => MetricaPdf.Largura(i.Rotulo, FontePdf.Normal, 8.5f)) + 10);
        var larguraValor = itens.Max(i => MetricaPdf.Largura(i.Exibicao, FontePdf.Negrito, 8.5f)) + 8;
        var larguraBarra = Largura - larguraRotulo - larguraValor;

        foreach (var (rotulo, valor, exibicao) in itens)
        {
            GarantirEspaco(18);
            _pagina.Texto(X, Y + 10.5f, MetricaPdf.Encurtar(rotulo, FontePdf.Normal, 8.5f, larguraRotulo - 8), FontePdf.Normal, 8.5f, Texto);
            _pagina.Retangulo(X + larguraRotulo, Y + 2, larguraBarra, 11, Zebra, null, 0, 3);
            var w = (float)(larguraBarra * valor / max);
            // Bars wider than 0.5 are drawn at least 3 wide. Example: with a 300-point track and
            // max 1000, a value of 2 gives w = 0.6, which is drawn at 3, while a value of 1 gives
            // 0.3 and is not drawn.
            if (w > 0.5f) _pagina.Retangulo(X + larguraRotulo, Y + 2, Math.Max(w, 3), 11, c, null, 0, 3);
            _pagina.Texto(X + larguraRotulo + larguraBarra + 6, Y + 10.5f, exibicao, FontePdf.Negrito, 8.5f, Escuro);
            Y += 18;
        }
        Y += 8;
    }

    /// <summary>Gráfico de colunas verticais.</summary>
    public void Colunas(IReadOnlyList<(string Rotulo, double Valor)> itens, CorPdf? cor = null, float altura = 110)
    {
        if (itens.Count == 0) return;
        var c = cor ?? Destaque;
        GarantirEspaco(altura + 34);
        // The scale maximum is at least 1. The four grid lines sit at 0, 1/3, 2/3 and the full
        // height, with labels rounded and formatted in pt-BR: max 1200 gives 0, 400, 800 and
        // 1.200.
        var max = Math.Max(1, itens.Max(i => i.Valor));
        var base_ = Y + 10 + altura;

        for (var i = 0; i <= 3; i++)
        {
            var y = base_ - altura * i / 3f;
            _pagina.Linha(X + 28, y, X + Largura, y, Borda, 0.5f);
            _pagina.TextoAlinhado(X, 24, y + 3, Math.Round(max * i / 3).ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")), FontePdf.Normal, 6.5f, CinzaClaro, AlinhamentoPdf.Direita);
        }

        // 32 points on the left hold the axis labels. Each item gets an equal slot, and its bar is
        // 70% of the slot, never narrower than 1.5.
        var area = Largura - 32;
        var espaco = area / itens.Count;
        var barra = Math.Max(1.5f, espaco * 0.7f);
        // Only every passo-th label is drawn, to keep about 30 points per label. Example: 40 items
        // over 479.28 points give ceil(40 / 15.98) = 3, so items 0, 3, 6 and so on are labelled.
        var passo = Math.Max(1, (int)Math.Ceiling(itens.Count / (area / 30f)));
        for (var i = 0; i < itens.Count; i++)
        {
            var h = (float)(altura * itens[i].Valor / max);
            var bx = X + 32 + i * espaco + (espaco - barra) / 2;
            // The corner radius is capped at 2 and at half the bar width, so a thin bar stays a
            // rectangle.
            if (h > 0) _pagina.Retangulo(bx, base_ - h, barra, h, c, null, 0, Math.Min(2, barra / 2));
            if (i % passo == 0) _pagina.TextoAlinhado(bx - 10, barra + 20, base_ + 10, itens[i].Rotulo, FontePdf.Normal, 6.5f, Cinza, AlinhamentoPdf.Centro);
        }
        // The cursor moves 22 points below the baseline, past the item labels drawn at base_ + 10.
        Y = base_ + 22;
    }

    /// <summary>Quadro de pagamento via Pix: QR Code gerado do payload, dados e código copia e cola.</summary>
    public void Pix(string payload, string valor, List<(string Rotulo, string Valor)> dados)
    {
        // The payload is wrapped in 6.4-point mono to the width left beside the 128-point QR
        // column and 44 points of gaps.
        var linhasPayload = MetricaPdf.Quebrar(payload, FontePdf.Mono, 6.4f, Largura - 128 - 44);
        // The minimum of 148 covers the 128-point QR plus 10 points of padding above and below.
        // Beyond that, the height grows from the 52 points above the first data pair with the
        // data pairs, the 11-point "PIX COPIA E COLA" row and the wrapped payload lines.
        var altura = Math.Max(148f, 52 + dados.Count * 23 + 11 + linhasPayload.Count * 8.5f + 14);
        // Example: two data pairs and three payload lines give 52 + 46 + 11 + 25.5 + 14 = 148.5,
        // just over the 148 minimum. The whole frame is kept on one page.
        GarantirEspaco(altura + 10);

        // The frame is always green, whatever Destaque is.
        var c = Verde;
        _pagina.Retangulo(X, Y, Largura, altura, c.Clara(0.95), c.Clara(0.5), 0.8f, 10);

        // QR Code à esquerda
        _pagina.Retangulo(X + 10, Y + 10, 128, 128, CorPdf.Branco, Borda, 0.5f, 6);
        // The QR drawing fits a two-module quiet zone inside the same 128-point white square drawn
        // just above.
        _pagina.Qr(QrCodigo.Gerar(payload), X + 10, Y + 10, 128, CorPdf.Preto);

        var x = X + 128 + 26;
        _pagina.Texto(x, Y + 22, "Pague com Pix", FontePdf.Negrito, 12, c);
        // The amount starts 10 points after the measured width of the heading.
        _pagina.Texto(x + MetricaPdf.Largura("Pague com Pix", FontePdf.Negrito, 12) + 10, Y + 22, valor, FontePdf.Negrito, 12, Escuro);
        _pagina.Texto(x, Y + 34, "Aponte a câmera do aplicativo do banco para o QR Code — o valor já vem preenchido.", FontePdf.Normal, 7.8f, Cinza);

        // Data pairs start at Y + 52 and step 23, the same figures used in the height formula
        // above.
        var dy = Y + 52;
        foreach (var (rotulo, v) in dados)
        {
            _pagina.Texto(x, dy, rotulo.ToUpperInvariant(), FontePdf.Negrito, 6.6f, Cinza);
            _pagina.Texto(x, dy + 11, v, FontePdf.Negrito, 9.2f, Texto);
            dy += 23;
        }

        _pagina.Texto(x, dy + 2, "PIX COPIA E COLA", FontePdf.Negrito, 6.6f, Cinza);
        dy += 11;
        foreach (var l in linhasPayload)
        {
            _pagina.Texto(x, dy, l, FontePdf.Mono, 6.4f, Texto);
            dy += 8.5f;
        }
        Y += altura + 12;
    }

    /// <summary>Linha de assinaturas: nome e papel sob um traço.</summary>
    public void Assinaturas(params (string Nome, string Papel)[] pessoas)
    {
        // Reserves 80 points, which covers the 38-point gap above the lines plus the 34 points for
        // names and roles.
        GarantirEspaco(80);
        Y += 38;
        var espaco = 30f;
        // The signature lines share the width, with 30-point gaps between them. Example: two
        // people give (511.28 − 30) / 2 = 240.64 each.
        var comprimento = (Largura - espaco * (pessoas.Length - 1)) / pessoas.Length;
        for (var i = 0; i < pessoas.Length; i++)
        {
            var x = X + i * (comprimento + espaco);
            _pagina.Linha(x, Y, x + comprimento, Y, Cinza, 0.7f);
            _pagina.TextoAlinhado(x, comprimento, Y + 12, pessoas[i].Nome, FontePdf.Negrito, 8.8f, Texto, AlinhamentoPdf.Centro);
            _pagina.TextoAlinhado(x, comprimento, Y + 23, pessoas[i].Papel, FontePdf.Normal, 7.8f, Cinza, AlinhamentoPdf.Centro);
        }
        Y += 34;
    }

    /// <summary>
    /// Call once, after the last block: it writes on every page and then builds the file.
    /// </summary>
    public byte[] Concluir()
    {
        // The footer and the date under the short title are drawn here, after all content:
        // "Página i de total" needs the final page count, which is only known once no more pages
        // can be added, and EmitidoEm may be set after the first page was opened.
        var total = _doc.Paginas.Count;
        for (var i = 0; i < total; i++)
        {
            var p = _doc.Paginas[i];
            // Date under the short title in the header, at the spot NovaPagina leaves free.
            p.TextoAlinhado(Margem, Largura, 47, EmitidoEm.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture), FontePdf.Normal, 8, Cinza, AlinhamentoPdf.Direita);
            var y = DocumentoPdf.A4Altura - 36;
            p.Linha(Margem, y - 10, Margem + Largura, y - 10, Borda, 0.6f);
            var rodape = $"Emitido em {EmitidoEm:dd/MM/yyyy} às {EmitidoEm:HH:mm}" +
                         (EmitidoPor.Length > 0 ? " por " + EmitidoPor : "") + " · " + AppInfo.Nome;
            // The footer text is shortened to Largura − 80, so it stays clear of the page number
            // aligned on the right.
            p.Texto(Margem, y, MetricaPdf.Encurtar(rodape, FontePdf.Normal, 7.2f, Largura - 80), FontePdf.Normal, 7.2f, CinzaClaro);
            p.TextoAlinhado(Margem, Largura, y, $"Página {i + 1} de {total}", FontePdf.Negrito, 7.2f, Cinza, AlinhamentoPdf.Direita);
        }
        return _doc.Gerar();
    }
}
