namespace GalraRio.Nucleo;

/// <summary>Livro revisado que rende comissão ao cartório (rateada nos pagos/a receber).</summary>
public sealed record LivroGanho(
    int Id,
    string NumeroLivro,
    string TipoLivro,
    string? TipoCasamento,
    int? Ano,
    int Revisados,
    int Pagos,
    double ValorPago,
    int AReceber,
    double ValorAReceber,
    DateTime? UltimaRevisao)
{
    /// <summary>
    /// Title is the book-type letter from TiposLivro.Letra, a hyphen, then the book number as
    /// received.
    /// </summary>
    public string Titulo => TiposLivro.Letra(TipoLivro, TipoCasamento) + "-" + NumeroLivro;
}
