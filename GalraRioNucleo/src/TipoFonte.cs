namespace GalraRio.Nucleo
{
    /// <summary>De onde veio uma página do cadastro.</summary>
    public enum TipoFonte
    {
        /// <summary>Página já separada do PDF (ou enviada como imagem).</summary>
        Pdf,
        /// <summary>Fotografia avulsa colocada no cadastro.</summary>
        Imagem
    }
}
