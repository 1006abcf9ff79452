// Stand-in for the Vênus server (NOT the real server), used for development and tests of the
// GalraRio client. Draws the seed book images (JPEG) and scales images down for `largura`.
using SkiaSharp;

namespace VenusServidor;

public static class Imagens
{
    public const int Largura = 600, Altura = 850;
    private static readonly SKColor Papel = new(246, 240, 222), Tinta = new(40, 45, 90), Linha = new(190, 180, 160);

    /// <summary>Uma página do livro com as caixas dos termos que estão nela.</summary>
    public static byte[] DesenharPagina(Livro l, int pagina)
    {
        using var bmp = new SKBitmap(Largura, Altura);
        using var c = new SKCanvas(bmp);
        c.Clear(Papel);
        Texto(c, Titulo(l), 24, 40, 22, true);
        Texto(c, $"Página {pagina}", 24, 70, 18);
        var termos = l.Termos.Where(t => t.PaginaNumero == pagina).ToList();
        var partes = Math.Max(1, Math.Max(l.TermosPorPagina, termos.Count));
        var alturaParte = (Altura - 100f) / partes;
        if (termos.Count == 0) Rabiscos(c, new SKRect(24, 100, Largura - 24, Altura - 24), pagina * 31 + l.Id);
        for (var i = 0; i < termos.Count; i++)
        {
            var t = termos[i];
            var indice = t.PosicaoNaPagina switch { "meio" => 1, "inferior" => partes - 1, "superior" => 0, _ => i };
            var caixa = new SKRect(24, 100 + indice * alturaParte, Largura - 24, 92 + (indice + 1) * alturaParte);
            using var borda = new SKPaint { Color = Linha, Style = SKPaintStyle.Stroke, StrokeWidth = 2 };
            c.DrawRect(caixa, borda);
            Texto(c, $"Termo {t.NumeroTermo} · Folha {t.Folha}", caixa.Left + 12, caixa.Top + 28, 18, true);
            Rabiscos(c, new SKRect(caixa.Left + 12, caixa.Top + 44, caixa.Right - 12, caixa.Bottom - 10), t.Id);
        }
        return Jpeg(bmp, 80);
    }

    /// <summary>A imagem de um termo (frente, verso ou anexo): número, folha e o nome do arquivo escritos nela.</summary>
    public static byte[] DesenharTermo(Livro l, Termo t, string arquivo)
    {
        var recorte = t.PosicaoNaPagina is "superior" or "meio" or "inferior" && l.TermosPorPagina > 1;
        var altura = recorte ? Altura / l.TermosPorPagina : Altura;
        using var bmp = new SKBitmap(Largura, altura);
        using var c = new SKCanvas(bmp);
        c.Clear(Papel);
        var face = arquivo.Contains("verso") ? " (verso)" : arquivo.Contains("anexo") ? " (anexo)" : "";
        Texto(c, $"Termo {t.NumeroTermo} · Folha {t.Folha}{face}", 24, 40, 24, true);
        Texto(c, Titulo(l), 24, 68, 16);
        Texto(c, arquivo, 24, altura - 16, 13);
        Rabiscos(c, new SKRect(24, 90, Largura - 24, altura - 36), t.Id * 7 + arquivo.Length);
        return Jpeg(bmp, 80);
    }

    /// <summary>
    /// Reduz para <paramref name="largura"/> mantendo a proporção (JPEG). Sem efeito quando a
    /// imagem já é menor ou não pode ser lida.
    /// </summary>
    public static byte[] Reduzir(byte[] original, int largura)
    {
        if (largura <= 0) return original;
        using var origem = SKBitmap.Decode(original);
        if (origem is null || largura >= origem.Width) return original;
        var altura = Math.Max(1, (int)Math.Round(origem.Height * (double)largura / origem.Width));
        using var menor = origem.Resize(new SKImageInfo(largura, altura), SKFilterQuality.High);
        return menor is null ? original : Jpeg(menor, 85);
    }

    /// <summary>JPEG, PNG ou WEBP, pelos primeiros bytes.</summary>
    public static string? TipoConteudo(byte[] b) =>
        b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF ? "image/jpeg"
        : b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47 ? "image/png"
        : b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && b[8] == 'W' && b[9] == 'E'
          && b[10] == 'B' && b[11] == 'P' ? "image/webp"
        : null;

    /// <summary>Como o cliente chama o livro: "Nascimento · Livro A-12 (1985)".</summary>
    private static string Titulo(Livro l)
    {
        var (nome, letra) = l.TipoLivro switch
        {
            "CASAMENTO" => ("Casamento", l.TipoCasamento == "RELIGIOSO" ? "B-Auxiliar" : "B"),
            "OBITO" => ("Óbito", "C"),
            _ => ("Nascimento", "A"),
        };
        return $"{nome} · Livro {letra}-{l.NumeroLivro}" + (l.Ano is { } a ? $" ({a})" : "");
    }

    private static void Texto(SKCanvas c, string texto, float x, float y, float tamanho, bool negrito = false)
    {
        using var fonte = SKTypeface.FromFamilyName("DejaVu Sans",
            negrito ? SKFontStyle.Bold : SKFontStyle.Normal) ?? SKTypeface.Default;
        using var p = new SKPaint { Color = Tinta, IsAntialias = true, TextSize = tamanho, Typeface = fonte };
        c.DrawText(texto, x, y, p);
    }

    /// <summary>Linhas onduladas que imitam a escrita à mão; a mesma semente dá o mesmo desenho.</summary>
    private static void Rabiscos(SKCanvas c, SKRect area, int semente)
    {
        var r = new Random(semente);
        using var p = new SKPaint { Color = Tinta.WithAlpha(170), IsAntialias = true, StrokeWidth = 1.6f, Style = SKPaintStyle.Stroke };
        for (var y = area.Top + 20; y < area.Bottom - 6; y += 26)
        {
            using var caminho = new SKPath();
            var fim = area.Right - (float)r.NextDouble() * 120;
            caminho.MoveTo(area.Left, y);
            for (var x = area.Left; x < fim; x += 9)
                caminho.LineTo(x, y + (float)(Math.Sin(x / 7.0 + semente) * 3 + r.NextDouble() * 3));
            c.DrawPath(caminho, p);
        }
    }

    private static byte[] Jpeg(SKBitmap bmp, int qualidade)
    {
        using var img = SKImage.FromBitmap(bmp);
        using var dados = img.Encode(SKEncodedImageFormat.Jpeg, qualidade);
        return dados.ToArray();
    }
}
