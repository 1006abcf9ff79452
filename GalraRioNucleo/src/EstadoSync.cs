using GalraRio.Nucleo.Pdf;

namespace GalraRio.Nucleo
{
    /// <summary>Estado da sincronização de um cadastro.</summary>
    public enum EstadoSync
    {
        /// <summary>
        /// Sincronizado is zero, so an unset state reads as already synced, not pending.
        /// </summary>
        Sincronizado,
        Pendente,
        Conflito,
        Erro
    }
}
