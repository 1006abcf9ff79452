using QRCoder;

namespace GalraRio.Nucleo;

/// <summary>
/// A matriz de módulos de um QR Code (sem a zona de silêncio), calculada pelo QRCoder com correção
/// de erros nível M. Quem desenha põe a margem: o PDF (<c>PaginaPdf.Qr</c>) e a tela (QrVisual).
/// </summary>
public sealed class QrCodigo
{
    private readonly bool[,] _modulos;

    private QrCodigo(bool[,] modulos) => _modulos = modulos;

    /// <summary>Módulos por lado.</summary>
    public int Tamanho => _modulos.GetLength(0);

    /// <summary>Verdadeiro quando o módulo da linha <paramref name="y"/>, coluna <paramref name="x"/> é escuro.</summary>
    public bool this[int y, int x] => _modulos[y, x];

    public static QrCodigo Gerar(string texto)
    {
        using var dados = QRCodeGenerator.GenerateQrCode(texto, QRCodeGenerator.ECCLevel.M);
        var matriz = dados.ModuleMatrix;
        // QRCoder surrounds the symbol with a 4-module quiet zone; it is cut off here.
        const int silencio = 4;
        var n = matriz.Count - 2 * silencio;
        var modulos = new bool[n, n];
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
                modulos[y, x] = matriz[y + silencio][x + silencio];
        return new QrCodigo(modulos);
    }
}
