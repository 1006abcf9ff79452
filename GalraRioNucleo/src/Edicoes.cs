namespace GalraRio.Nucleo
{
    /// <summary>
    /// Members may be stored by their numeric value, so new members go only at the end.
    /// </summary>
    public enum TipoCampo
    {
        Texto,
        Numero,
        Data,
        Hora,
        Sexo,
        Cidade,
        /// <summary>Mantido para cadastros salvos antes de ser retirado do menu.</summary>
        Oculto
    }

    /// <summary>Tipos de edição que o web service aceita. Tudo mais é recusado.</summary>
    public static class TiposEdicao
    {
        /// <summary>
        /// These strings go to the web service exactly as written. Changing one makes the server
        /// refuse that edit.
        /// </summary>
        public const string Numeracao = "numeracao";
        public const string Excluir = "excluir";
        public const string Inserir = "inserir";
        public const string Faces = "faces";
        public const string Campos = "campos";
        public const string Livro = "livro";
        public const string Imagem = "imagem";
    }
}
