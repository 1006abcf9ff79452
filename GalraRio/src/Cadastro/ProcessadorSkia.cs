/*
 * Converts PDF pages, TIFF pages and other image files into JPEG byte arrays, and resizes or
 * slices JPEGs that are already in memory. Pages are read through RenderizarPdf or Decodificar and
 * optionally narrowed by Reduzir, and every returned JPEG passes through Jpeg, which flattens the
 * picture onto white. Recortar and Redimensionar share a one-entry decode cache
 * (_ultimoJpeg/_ultimoBitmap) guarded by _trava, so repeated calls on the same array decode it
 * only once. PDF library failures other than IOException are rethrown by ErroPdf as
 * InvalidDataException with a readable message.
 */
using GalraRio.Nucleo;
using System;
using System.IO;

namespace GalraRio.Cadastro;

/// <summary>
/// Processador de imagens do núcleo: PDF (PDFtoImage), TIFF (BitMiracle) e demais
/// imagens (SkiaSharp). Tudo em memória, sem arquivos temporários.
/// </summary>
public sealed class ProcessadorSkia : IProcessadorImagens
{
    /// <summary>
    /// One-entry cache keyed by array reference: the bitmap decoded from the last JPEG array passed
    /// to Recortar or Redimensionar, owned here and disposed only when replaced.
    /// </summary>
    private byte[]? _ultimoJpeg;
    private SkiaSharp.SKBitmap? _ultimoBitmap;
    /// <summary>
    /// Held around every use of the cache, because BitmapDoJpeg disposes the previous bitmap when
    /// another array arrives.
    /// </summary>
    private readonly object _trava = new object();

    public int ContarPaginas(string arquivo)
    {
        if (ServicoCadastro.EhPdf(arquivo))
        {
            // IOException passes through unchanged, so a missing or locked file is not reported as
            // a damaged PDF.
            try { using var f = File.OpenRead(arquivo); return PDFtoImage.Conversion.GetPageCount(f); }
            catch (Exception ex) when (ex is not IOException) { throw ErroPdf(arquivo, ex); }
        }
        // Each TIFF directory is one page; a file reporting zero directories still counts as one
        // page.
        if (EhTiff(arquivo)) { using var t = AbrirTiff(arquivo); return Math.Max(1, (int)t.NumberOfDirectories()); }
        return 1;
    }

    public byte[] PaginaJpeg(FontePagina fonte, int dpi, int largura, int qualidade)
    {
        // For PDFs the width is passed to the renderer; for other images the full page is decoded
        // first and shrunk afterwards.
        if (fonte.Tipo == TipoFonte.Pdf)
        {
            using var pagina = RenderizarPdf(fonte.Arquivo, fonte.Indice, dpi, largura);
            return Jpeg(pagina, qualidade);
        }
        using var bmp = Decodificar(fonte.Arquivo, fonte.Indice);
        // Images are only narrowed, never enlarged, and a width of zero or less keeps the original
        // size.
        if (largura > 0 && bmp.Width > largura)
            using (var reduzido = Reduzir(bmp, largura)) return Jpeg(reduzido, qualidade);
        return Jpeg(bmp, qualidade);
    }

    public byte[] Recortar(byte[] jpeg, int parte, int partes, int qualidade)
    {
        // The bitmap from BitmapDoJpeg belongs to the cache, so it is not disposed here and must
        // be used inside the lock.
        lock (_trava)
        {
            var bmp = BitmapDoJpeg(jpeg);
            // Integer division: a 1000-pixel-high image split into 3 gives strips of 333, so part
            // 2 starts at y = 666 and the last remaining row belongs to no strip.
            int altura = bmp.Height / Math.Max(1, partes);
            int y = altura * parte;
            using var recorte = new SkiaSharp.SKBitmap(bmp.Width, altura, true);
            using (var canvas = new SkiaSharp.SKCanvas(recorte))
            {
                canvas.Clear(SkiaSharp.SKColors.White);
                // Copies rows y to y + altura of the source into the top of the strip, at full
                // width.
                canvas.DrawBitmap(bmp, new SkiaSharp.SKRect(0, y, bmp.Width, y + altura), new SkiaSharp.SKRect(0, 0, bmp.Width, altura));
            }
            return Jpeg(recorte, qualidade);
        }
    }

    // Redimensiona um JPEG que já existe em memória. Decodifica e
    // codifica dentro do mesmo lock.
    public byte[] Redimensionar(byte[] jpeg, int larguraMaxima, int qualidade)
    {
        lock (_trava)
        {
            var bmp = BitmapDoJpeg(jpeg);
            // Already narrow enough: still re-encoded, so the result uses the requested quality.
            if (bmp.Width <= larguraMaxima) return Jpeg(bmp, qualidade);   // nada a fazer
            using var reduzido = Reduzir(bmp, larguraMaxima);
            return Jpeg(reduzido, qualidade);
        }
    }

    /// <summary>
    /// Always reads the first page or directory and keeps the original size.
    /// </summary>
    public byte[] ImagemJpeg(string arquivo, int qualidade)
    {
        using var bmp = Decodificar(arquivo, 0);
        return Jpeg(bmp, qualidade);
    }

    // ---- internos ----

    /// <summary>
    /// JPEG→bitmap com cache do último decodificado. Chamador segura o lock.
    /// </summary>
    private SkiaSharp.SKBitmap BitmapDoJpeg(byte[] jpeg)
    {
        // Compared by reference, not content: an equal copy of the same bytes is decoded again.
        if (!ReferenceEquals(jpeg, _ultimoJpeg) || _ultimoBitmap is null)
        {
            // The old bitmap is disposed before being replaced, which is why callers must not keep
            // it after releasing the lock.
            _ultimoBitmap?.Dispose();
            _ultimoBitmap = SkiaSharp.SKBitmap.Decode(jpeg) ?? throw new InvalidDataException("Imagem inválida.");
            _ultimoJpeg = jpeg;
        }
        return _ultimoBitmap;
    }

    /// <summary>
    /// When largura is positive the render uses 300 dpi with that width and the aspect ratio kept,
    /// and the dpi argument is ignored; otherwise dpi is used, or 200 when it is zero or negative.
    /// </summary>
    private static SkiaSharp.SKBitmap RenderizarPdf(string arquivo, int indice, int dpi, int largura)
    {
        try
        {
            using var f = File.OpenRead(arquivo);
            // Fundo branco: renderizado com alfa transparente o JPEG sai com fundo preto.
            var opcoes = largura > 0
                ? new PDFtoImage.RenderOptions(Dpi: 300, Width: largura, WithAnnotations: true, WithAspectRatio: true, BackgroundColor: SkiaSharp.SKColors.White)
                : new PDFtoImage.RenderOptions(Dpi: dpi > 0 ? dpi : 200, WithAnnotations: true, BackgroundColor: SkiaSharp.SKColors.White);
            return PDFtoImage.Conversion.ToImage(f, indice, options: opcoes);
        }
        catch (Exception ex) when (ex is not IOException)
        {
            throw ErroPdf(arquivo, ex);
        }
    }

    /// <summary>PDFtoImage lança exceções .NET cruas (nomes do PDFium) — traduz em mensagem no contexto certo.</summary>
    private static Exception ErroPdf(string arquivo, Exception e)
    {
        // The PDF library is identified by exception type name, so the match is on substrings of
        // that name.
        string nome = Path.GetFileName(arquivo), tipo = e.GetType().Name;
        // Password errors are checked first, then format or open errors, and anything else keeps
        // the library message; the original exception stays as InnerException.
        return new InvalidDataException(tipo.Contains("Password") ? $"O PDF \"{nome}\" é protegido por senha. Salve uma cópia sem senha e tente de novo."
            : tipo.Contains("InvalidFormat") || tipo.Contains("CannotOpen") ? $"O arquivo \"{nome}\" não é um PDF válido ou está danificado."
            : $"Não foi possível ler o PDF \"{nome}\": {e.Message}", e);
    }

    private static bool EhTiff(string arquivo)
    {
        // Case-insensitive, so ".TIF" also counts; files are recognized as TIFF only by extension.
        string e = Path.GetExtension(arquivo).ToLowerInvariant();
        return e == ".tif" || e == ".tiff";
    }

    /// <summary>Abre o TIFF com os avisos do LibTiff.NET silenciados.</summary>
    private static BitMiracle.LibTiff.Classic.Tiff AbrirTiff(string arquivo)
    {
        // Sets the library's process-wide error handler on every open, so warnings stay silent for
        // all TIFFs read afterwards.
        BitMiracle.LibTiff.Classic.Tiff.SetErrorHandler(new TiffSilencioso());
        return BitMiracle.LibTiff.Classic.Tiff.Open(arquivo, "r")
            ?? throw new InvalidDataException($"Não foi possível abrir o TIFF \"{Path.GetFileName(arquivo)}\".");
    }

    private static SkiaSharp.SKBitmap Decodificar(string arquivo, int indice)
    {
        if (EhTiff(arquivo))
        {
            using var tif = AbrirTiff(arquivo);
            // Directory 0 is current right after opening, so only later pages need SetDirectory;
            // the index is narrowed to short.
            if (indice > 0 && !tif.SetDirectory((short)indice))
                throw new InvalidDataException($"Página {indice + 1} do TIFF \"{Path.GetFileName(arquivo)}\" não encontrada.");
            int w = tif.GetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGEWIDTH)[0].ToInt(),
                h = tif.GetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGELENGTH)[0].ToInt();
            // One packed int per pixel, read with the top-left origin so rows come out top to
            // bottom.
            var pixels = new int[w * h];
            if (!tif.ReadRGBAImageOriented(w, h, pixels, BitMiracle.LibTiff.Classic.Orientation.TOPLEFT))
                throw new InvalidDataException($"Não foi possível ler o TIFF \"{Path.GetFileName(arquivo)}\".");
            var bmp = new SkiaSharp.SKBitmap(w, h, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Unpremul);
            // Copies the w × h ints (4 bytes each) straight into the bitmap's pixel memory,
            // matching the 4 bytes per pixel of Rgba8888.
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bmp.GetPixels(), pixels.Length);
            return bmp;
        }
        // For non-TIFF files the page index is not used: the file is decoded as a single image.
        return SkiaSharp.SKBitmap.Decode(arquivo) ?? throw new InvalidDataException($"Formato de imagem não reconhecido: \"{Path.GetFileName(arquivo)}\" (use JPG, PNG, WEBP, BMP ou TIFF).");
    }

    private static SkiaSharp.SKBitmap Reduzir(SkiaSharp.SKBitmap bmp, int largura)
    {
        // Keeps the aspect ratio with rounding: 3000×2000 narrowed to 1200 gives 2000 × 1200 /
        // 3000 = 800 rows, and at least 1 row.
        int altura = Math.Max(1, (int)Math.Round(bmp.Height * (double)largura / bmp.Width));
        return bmp.Resize(new SkiaSharp.SKImageInfo(largura, altura, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul), SkiaSharp.SKFilterQuality.High)
            ?? throw new InvalidDataException("Não foi possível redimensionar a imagem.");
    }

    /// <summary>
    /// JPEG não tem alfa: a imagem é desenhada sobre fundo BRANCO antes de codificar.
    /// </summary>
    private static byte[] Jpeg(SkiaSharp.SKBitmap bmp, int qualidade)
    {
        // An opaque bitmap of the same size; drawing onto a white clear makes transparent pixels
        // white instead of black in the JPEG.
        using var semAlfa = new SkiaSharp.SKBitmap(bmp.Width, bmp.Height, true);
        using (var canvas = new SkiaSharp.SKCanvas(semAlfa))
        {
            canvas.Clear(SkiaSharp.SKColors.White);
            canvas.DrawBitmap(bmp, 0, 0);
        }
        using var dados = semAlfa.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, qualidade)
            ?? throw new InvalidDataException("Não foi possível gravar a imagem em JPEG.");
        return dados.ToArray();
    }

    /// <summary>
    /// Only the two warning callbacks are emptied; error callbacks keep the library's default
    /// handling.
    /// </summary>
    private sealed class TiffSilencioso : BitMiracle.LibTiff.Classic.TiffErrorHandler
    {
        public override void WarningHandler(BitMiracle.LibTiff.Classic.Tiff tif, string method, string format, params object[] args) { }
        public override void WarningHandlerExt(BitMiracle.LibTiff.Classic.Tiff tif, object clientData, string method, string format, params object[] args) { }
    }
}
