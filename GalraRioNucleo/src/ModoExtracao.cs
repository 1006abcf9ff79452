/*
 * Lists the four choices of which pages an extraction run processes.
 */
namespace GalraRio.Nucleo
{
    /// <summary>Quais páginas processar.</summary>
    public enum ModoExtracao
    {
        Pendentes,
        PendentesErros,
        Erros,
        Tudo
    }
}
