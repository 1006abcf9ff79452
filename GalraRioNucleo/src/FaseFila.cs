using GalraRio.Nucleo.Pdf;

namespace GalraRio.Nucleo
{
    /// <summary>Parte do fluxo de um item: preparar a página (recortar e achatar) e enviar cada parte à extração.</summary>
    public enum FaseFila
    {
        /// <summary>
        /// Aguardando is the first member, so it is the default value (zero) of any FaseFila that
        /// was never assigned.
        /// </summary>
        Aguardando,
        Preparando,
        AguardandoEnvio,
        Enviando,
        Extraindo,
        SemConexao,
        Pausado,
        Erro,
        Concluido
    }
}
