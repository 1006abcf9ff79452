namespace GalraRio.Nucleo.Pdf;

/// <summary>
/// Cor em RGB — o jeito de escrever uma cor igual em qualquer plataforma,
/// sem depender de System.Drawing ou de qualquer API de interface.
/// </summary>
public readonly record struct CorPdf(byte R, byte G, byte B)
{
    /// <summary>"#RRGGBB" ou "RRGGBB".</summary>
    public static CorPdf Hex(string hex)
    {
        // Needs at least six hex digits after the optional '#'. Fewer throw, and extra characters
        // are ignored.
        hex = hex.TrimStart('#');
        return new CorPdf(
            Convert.ToByte(hex.Substring(0, 2), 16),
            Convert.ToByte(hex.Substring(2, 2), 16),
            Convert.ToByte(hex.Substring(4, 2), 16));
    }

    /// <summary>Clareia a cor misturando com branco (0 = sem mudar, 1 = branco total).</summary>
    public CorPdf Clara(double quanto) => new(
        (byte)(R + (255 - R) * quanto),
        (byte)(G + (255 - G) * quanto),
        (byte)(B + (255 - B) * quanto));

    public static readonly CorPdf Preto = new(0, 0, 0);
    public static readonly CorPdf Branco = new(255, 255, 255);
}

/// <summary>Uma imagem para virar XObject no PDF.</summary>
public sealed class ImagemPdf
{
    /// <summary>
    /// Holds the JPEG data itself, with the pixel size given separately in Largura and Altura.
    /// </summary>
    public byte[] Jpeg { get; init; } = Array.Empty<byte>();
    public int Largura { get; init; }
    public int Altura { get; init; }
    public bool Cinza { get; init; }

    /// <summary>Número interno no PDF. Preenchido pelo escritor.</summary>
    internal int Numero { get; set; }
    internal string Nome { get; init; } = "";
}
