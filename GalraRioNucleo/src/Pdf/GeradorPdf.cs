using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace GalraRio.Nucleo.Pdf;

/// <summary>
/// Página de um <see cref="DocumentoPdf"/>: páginas A4 (por padrão) com texto (fontes
/// Type1 standard — Helvetica, em negrito, itálica ou mono — codificação WinAnsi),
/// retângulos com bordas arredondadas, linhas e imagens. O conteúdo da página é um
/// fluxo de operadores PDF acumulado em memória e comprimido (FlateDecode) na hora de
/// gerar o arquivo.
/// </summary>
public sealed class PaginaPdf
{
    private readonly StringBuilder _ops = new();
    internal readonly HashSet<ImagemPdf> Imagens = new();

    public float Largura { get; }
    public float Altura { get; }

    internal PaginaPdf(float largura, float altura) { Largura = largura; Altura = altura; }

    internal string Conteudo => _ops.ToString();

    private static string N(double v) => Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Converte coordenadas com origem no topo para o sistema do PDF (origem no
    /// canto inferior esquerdo).</summary>
    private float Y(float y) => Altura - y;

    private void Cor(CorPdf c, bool preenchimento) =>
        _ops.Append(N(c.R / 255.0)).Append(' ').Append(N(c.G / 255.0)).Append(' ')
            .Append(N(c.B / 255.0)).Append(preenchimento ? " rg\n" : " RG\n");

    /// <summary>Caminho de um retângulo em coordenadas de topo, com cantos arredondados
    /// (curvas de Bézier com a constante clássica k = 0,5523).</summary>
    private void CaminhoRetangulo(float x, float y, float l, float a, float raio)
    {
        if (raio <= 0f) { _ops.Append($"{N(x)} {N(Y(y + a))} {N(l)} {N(a)} re\n"); return; }
        raio = Math.Min(raio, Math.Min(l, a) / 2f);
        double x0 = x, x1 = x + l, yT = Y(y), yB = Y(y + a), r = raio, k = 0.5523 * raio;
        _ops.Append($"{N(x0 + r)} {N(yT)} m\n");
        _ops.Append($"{N(x1 - r)} {N(yT)} l\n");
        _ops.Append($"{N(x1 - r + k)} {N(yT)} {N(x1)} {N(yT - r + k)} {N(x1)} {N(yT - r)} c\n");
        _ops.Append($"{N(x1)} {N(yB + r)} l\n");
        _ops.Append($"{N(x1)} {N(yB + r - k)} {N(x1 - r + k)} {N(yB)} {N(x1 - r)} {N(yB)} c\n");
        _ops.Append($"{N(x0 + r)} {N(yB)} l\n");
        _ops.Append($"{N(x0 + r - k)} {N(yB)} {N(x0)} {N(yB + r - k)} {N(x0)} {N(yB + r)} c\n");
        _ops.Append($"{N(x0)} {N(yT - r)} l\n");
        _ops.Append($"{N(x0)} {N(yT - r + k)} {N(x0 + r - k)} {N(yT)} {N(x0 + r)} {N(yT)} c\n");
        _ops.Append("h\n");
    }

    public void Retangulo(float x, float y, float largura, float altura,
        CorPdf? preenchimento, CorPdf? borda = null, float espessura = 0.6f, float raio = 0f)
    {
        if (preenchimento is null && borda is null) return;
        _ops.Append("q\n");
        if (preenchimento is { } f) Cor(f, preenchimento: true);
        if (borda is { } d) { Cor(d, preenchimento: false); _ops.Append(N(espessura)).Append(" w\n"); }
        CaminhoRetangulo(x, y, largura, altura, raio);
        _ops.Append(preenchimento is not null && borda is not null ? "B\n" :
            preenchimento is not null ? "f\n" : "S\n");
        _ops.Append("Q\n");
    }

    public void Linha(float x1, float y1, float x2, float y2, CorPdf cor, float espessura = 0.6f, bool tracejada = false)
    {
        _ops.Append("q\n");
        Cor(cor, preenchimento: false);
        _ops.Append(N(espessura)).Append(" w\n");
        if (tracejada) _ops.Append("[3 2] 0 d\n");
        _ops.Append($"{N(x1)} {N(Y(y1))} m {N(x2)} {N(Y(y2))} l S\n");
        _ops.Append("Q\n");
    }

    public void Circulo(float cx, float cy, float raio, CorPdf cor) =>
        Retangulo(cx - raio, cy - raio, raio * 2, raio * 2, cor, null, 0f, raio);

    /// <summary>Texto com origem na coordenada <paramref name="x"/> e linha de base em
    /// <paramref name="yBase"/> (coordenadas de topo).</summary>
    public void Texto(float x, float yBase, string texto, FontePdf fonte, float tamanho, CorPdf cor)
    {
        if (string.IsNullOrEmpty(texto)) return;
        string rec = fonte switch
        {
            FontePdf.Negrito => "F2",
            FontePdf.Italico => "F3",
            FontePdf.Mono => "F4",
            _ => "F1"
        };
        _ops.Append("BT\n");
        Cor(cor, preenchimento: true);
        _ops.Append($"/{rec} {N(tamanho)} Tf\n{N(x)} {N(Y(yBase))} Td\n(");
        foreach (char c in texto)
        {
            byte b = MetricaPdf.Codigo(c);
            if (b is 40 or 41 or 92) { _ops.Append('\\').Append((char)b); }          // ( ) \
            else if (b < 32 || b > 126) _ops.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
            else _ops.Append((char)b);
        }
        _ops.Append(") Tj\nET\n");
    }

    public void TextoAlinhado(float x, float largura, float yBase, string texto,
        FontePdf fonte, float tamanho, CorPdf cor, AlinhamentoPdf alinhamento)
    {
        float l = MetricaPdf.Largura(texto, fonte, tamanho);
        float x0 = alinhamento switch
        {
            AlinhamentoPdf.Centro => x + (largura - l) / 2,
            AlinhamentoPdf.Direita => x + largura - l,
            _ => x
        };
        Texto(x0, yBase, texto, fonte, tamanho, cor);
    }

    public void Imagem(ImagemPdf img, float x, float y, float largura, float altura)
    {
        Imagens.Add(img);
        _ops.Append($"q\n{N(largura)} 0 0 {N(altura)} {N(x)} {N(Y(y + altura))} cm\n/{img.Nome} Do\nQ\n");
    }

    /// <summary>Desenha o QR Code dentro do quadrado de lado <paramref name="tamanho"/>
    /// com origem em (<paramref name="x"/>,<paramref name="y"/>), com uma zona de silêncio
    /// de dois módulos incluída no cálculo.</summary>
    public void Qr(QrCodigo qr, float x, float y, float tamanho, CorPdf cor)
    {
        const int margem = 2;
        float m = tamanho / (qr.Tamanho + margem * 2);
        _ops.Append("q\n");
        Cor(cor, preenchimento: true);
        for (int i = 0; i < qr.Tamanho; i++)
        {
            for (int j = 0; j < qr.Tamanho; )
            {
                if (!qr[i, j]) { j++; continue; }
                int ini = j;
                while (j < qr.Tamanho && qr[i, j]) j++;
                float px = x + (ini + margem) * m, py = y + (i + margem) * m;
                _ops.Append($"{N(px)} {N(Y(py + m))} {N((j - ini) * m + 0.01)} {N(m + 0.01)} re\n");
            }
        }
        _ops.Append("f\nQ\n");
    }
}

/// <summary>
/// Gerador mínimo de PDF (1.4) em C#, sem dependências. Escreve objetos (catálogo,
/// árvore de páginas, uma Page e um conteúdo por página [FlateDecode], quatro fontes
/// Type1 standard no dicionário /Resources, imagens JPEG [/DCTDecode]), tabela xref com
/// offsets reais, trailer e um dicionário /Info com título/autor em UTF-16BE.
/// Limitações: imagens só em JPEG (RGB/cinza, 8 bits, sem transparência) e texto só com
/// fontes Type1 standard.
/// </summary>
public sealed class DocumentoPdf
{
    private readonly List<PaginaPdf> _paginas = new();
    private readonly List<ImagemPdf> _imagens = new();

    public const float A4Largura = 595.28f, A4Altura = 841.89f;      // pontos

    public string Titulo { get; set; } = "";
    public string Autor { get; set; } = "";

    public IReadOnlyList<PaginaPdf> Paginas => _paginas;

    /// <summary>Cria uma página do tamanho dado (por omissão A4 em retrato: 595,28 × 841,89
    /// pt). O desenho dela é feito no objeto retornado ou em <see cref="Paginas"/>.</summary>
    public PaginaPdf NovaPagina(float largura = A4Largura, float altura = A4Altura)
    {
        var p = new PaginaPdf(largura, altura);
        _paginas.Add(p);
        return p;
    }

    /// <summary>Registra uma imagem JPEG e devolve o objeto <see cref="ImagemPdf"/> a ser
    /// usado por <see cref="PaginaPdf.Imagem"/>. O mesmo objeto referenciado em várias
    /// páginas gera um só objeto de imagem no arquivo (por igualdade de objeto).</summary>
    public ImagemPdf AdicionarJpeg(byte[] jpeg)
    {
        var (largura, altura, componentes) = LerCabecalhoJpeg(jpeg);
        var img = new ImagemPdf
        {
            Jpeg = jpeg,
            Largura = largura,
            Altura = altura,
            Cinza = componentes == 1,
            Nome = "Im" + (_imagens.Count + 1),
        };
        _imagens.Add(img);
        return img;
    }

    private static (int largura, int altura, int componentes) LerCabecalhoJpeg(byte[] j)
    {
        if (j.Length < 4 || j[0] != 0xFF || j[1] != 0xD8) throw new ArgumentException("A imagem não é um JPEG.");
        int i = 2;
        while (i + 9 < j.Length)
        {
            if (j[i] != 0xFF) { i++; continue; }
            byte m = j[i + 1];
            int seg = (j[i + 2] << 8) | j[i + 3];
            // SOF0..SOF15 (exceto DHT=0xC4, JPG=0xC8, DAC=0xCC): quadro com altura/largura.
            if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                return ((j[i + 7] << 8) | j[i + 8], (j[i + 5] << 8) | j[i + 6], j[i + 9]);
            i += 2 + seg;
        }
        throw new ArgumentException("JPEG sem cabeçalho de quadro.");
    }

    /// <summary>Monta o arquivo PDF a partir das páginas desenhadas. Se nenhuma página for
    /// adicionada, usa uma página A4 vazia.</summary>
    public byte[] Gerar()
    {
        if (_paginas.Count == 0) NovaPagina();

        using var ms = new MemoryStream();
        var latin = Encoding.Latin1;
        var offsets = new List<long> { 0 };   // o 0 inicial (entrada de objeto livre) já conta
        void ln(string s) { var b = latin.GetBytes(s); ms.Write(b, 0, b.Length); }
        int objAtual() { offsets.Add(ms.Position); return offsets.Count - 1; }

        ln("%PDF-1.4\n%âãÏÓ\n");

        // Recursos fixos: quatro fontes Type1 standard, referenciadas no dicionário
        // /Resources de cada página como /F1..F4.
        int[] fontesIds = [3, 4, 5, 6];
        int proximo = 7;

        // Assinala os objetos de imagem antes de gerar as páginas, que são quem os
        // referencia; cada página recebe dois números (a página e o seu conteúdo).
        foreach (var img in _imagens) img.Numero = proximo++;
        var paginaIds = _paginas.Select(_ => { int n = proximo; proximo += 2; return n; }).ToList();
        int infoId = proximo++;

        // 1..: catálogo e árvore de páginas.
        offsets.Clear();
        offsets.Add(0);
        objAtual();
        ln("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        objAtual();
        ln($"2 0 obj\n<< /Type /Pages /Kids [{string.Join(" ", paginaIds.Select(n => $"{n} 0 R"))}] /Count {_paginas.Count} >>\nendobj\n");

        // Fontes
        foreach (var (n, id) in new[] { ("Helvetica", fontesIds[0]), ("Helvetica-Bold", fontesIds[1]), ("Helvetica-Oblique", fontesIds[2]), ("Courier", fontesIds[3]) })
        {
            objAtual();
            ln($"{id} 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /{n} /Encoding /WinAnsiEncoding >>\nendobj\n");
        }

        // Objetos de imagem (XObject JPEG — embutidos como estão; o decodificador do leitor faz o resto)
        foreach (var img in _imagens)
        {
            objAtual();
            ln($"{img.Numero} 0 obj\n<< /Type /XObject /Subtype /Image /Width {img.Largura} /Height {img.Altura} " +
               $"/ColorSpace /{(img.Cinza ? "DeviceGray" : "DeviceRGB")} /BitsPerComponent 8 /Filter /DCTDecode /Length {img.Jpeg.Length} >>\nstream\n");
            ms.Write(img.Jpeg, 0, img.Jpeg.Length);
            ln("\nendstream\nendobj\n");
        }

        // Páginas (com os objetos de conteúdo correspondentes)
        for (int p = 0; p < _paginas.Count; p++)
        {
            var pg = _paginas[p];
            int pid = paginaIds[p];
            int cid = pid + 1;
            string xobjetos = pg.Imagens.Count > 0
                ? " /XObject << " + string.Join(" ", pg.Imagens.Select(i => $"/{i.Nome} {i.Numero} 0 R")) + " >>"
                : "";
            objAtual();
            ln($"{pid} 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {pg.Largura.ToString("0.##", CultureInfo.InvariantCulture)} {pg.Altura.ToString("0.##", CultureInfo.InvariantCulture)}] " +
               $"/Resources << /Font << /F1 3 0 R /F2 4 0 R /F3 5 0 R /F4 6 0 R >>{xobjetos} >> /Contents {cid} 0 R >>\nendobj\n");
            byte[] raw = latin.GetBytes(pg.Conteudo);
            byte[] comprimido;
            using (var zl = new MemoryStream())
            {
                using (var zs = new ZLibStream(zl, CompressionLevel.Optimal, leaveOpen: true)) zs.Write(raw, 0, raw.Length);
                comprimido = zl.ToArray();
            }
            objAtual();
            ln($"{cid} 0 obj\n<< /Length {comprimido.Length} /Filter /FlateDecode >>\nstream\n");
            ms.Write(comprimido, 0, comprimido.Length);
            ln("\nendstream\nendobj\n");
        }

        // Metadados
        objAtual();
        ln($"{infoId} 0 obj\n<< /Title {TextoUnicode(Titulo)} /Author {TextoUnicode(Autor)} /Producer {TextoUnicode(AppInfo.Nome)} " +
           $"/CreationDate (D:{DateTime.Now:yyyyMMddHHmmss}) >>\nendobj\n");

        // xref + trailer (offsets reais medidos no corpo acima)
        long xrefPos = ms.Position;
        ln($"xref\n0 {offsets.Count}\n0000000000 65535 f \n");
        for (int i = 1; i < offsets.Count; i++) ln($"{offsets[i]:0000000000} 00000 n \n");
        ln($"trailer\n<< /Size {offsets.Count} /Root 1 0 R /Info {infoId} 0 R >>\nstartxref\n{xrefPos}\n%%EOF\n");

        return ms.ToArray();
    }

    private static string TextoUnicode(string? s)
    {
        var sb = new StringBuilder("<FEFF");
        foreach (byte b in Encoding.BigEndianUnicode.GetBytes(s ?? ""))
            sb.Append(b.ToString("X2"));
        return sb.Append('>').ToString();
    }
}
