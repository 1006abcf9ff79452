namespace GalraRio.Nucleo.Pdf
{
    /// <summary>Como um texto fica dentro da sua caixa desenhada.</summary>
    public enum AlinhamentoPdf
    {
        /// <summary>
        /// Esquerda is zero, so text aligns left unless told otherwise.
        /// </summary>
        Esquerda,
        Centro,
        Direita
    }

    /// <summary>Fonte usada ao desenhar um texto.</summary>
    public enum FontePdf
    {
        /// <summary>
        /// Normal is zero and is the font used when none is chosen.
        /// </summary>
        Normal,
        Negrito,
        Italico,
        Mono
    }

}
