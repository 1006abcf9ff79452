namespace GalraRio.Nucleo
{
    /// <summary>Quando, na fila de um cadastro, a extração deve rodar.</summary>
    public enum ExtracaoNoCadastro
    {
        /// <summary>
        /// Nenhuma is zero, so an unset value means no extraction runs.
        /// </summary>
        Nenhuma,
        AoEnviar,
        NoServidor
    }
}
