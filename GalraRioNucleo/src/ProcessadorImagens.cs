using System.Net.Http;

namespace GalraRio.Nucleo
{
    /// <summary>Carga de um cadastro por conferência: o mínimo para montar a sessão e manter o que já foi feito.</summary>
    public enum SituacaoCarga
    {
        /// <summary>
        /// Members go from least to most loaded, so the numeric order follows how much was kept.
        /// </summary>
        SemTermos,
        SemRevisados,
        Parcial,
        Completo
    }

    /// <summary>Coisas que o aplicativo faz com imagens sem escolher a biblioteca.</summary>
    public interface IProcessadorImagens
    {
        int ContarPaginas(string arquivo);
        byte[] PaginaJpeg(FontePagina fonte, int dpi, int largura, int qualidade);
        /// <summary>
        /// The parte and partes arguments choose one slice out of partes equal slices of the image.
        /// </summary>
        byte[] Recortar(byte[] jpeg, int parte, int partes, int qualidade);
        /// <summary>
        /// larguraMaxima is an upper limit on the resulting width.
        /// </summary>
        byte[] Redimensionar(byte[] jpeg, int larguraMaxima, int qualidade);

        /// <summary>Abre um arquivo de imagem em JPEG em todo o tamanho, na resolução que o arquivo tiver (sem dpi, sem pdf).</summary>
        byte[] ImagemJpeg(string arquivo, int qualidade);
    }
}
