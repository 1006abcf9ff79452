using GalraRio.Nucleo.Pdf;

namespace GalraRio.Nucleo
{
    /// <summary>Estado próprio do cadastro, independente das fases da fila.</summary>
    public enum EstadoCadastro
    {
        /// <summary>
        /// Rascunho is zero, so a new or unassigned cadastro starts as a draft.
        /// </summary>
        Rascunho,
        Preparando,
        Preparado,
        Enviando,
        Enviado
    }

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

    /// <summary>Quais páginas processar.</summary>
    public enum ModoExtracao
    {
        /// <summary>
        /// Pendentes is zero and is the default mode. It skips pages that previously failed.
        /// </summary>
        Pendentes,
        PendentesErros,
        Erros,
        Tudo
    }

    /// <summary>Onde um cadastro veio de ser montado.</summary>
    public enum OrigemCadastro
    {
        /// <summary>Fotografias colocadas uma a uma, cada uma é uma página.</summary>
        Paginas,
        /// <summary>Um PDF aberto e separado em várias páginas.</summary>
        PdfUnico,
        /// <summary>Criado à mão, sem nenhuma página inicial.</summary>
        Manual
    }
}
