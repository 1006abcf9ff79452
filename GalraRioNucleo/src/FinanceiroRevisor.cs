namespace GalraRio.Nucleo;

/// <summary>
/// Quanto o revisor ganhou de REVISÃO DE TERMOS (livros revisados, pagos e a pagar) e
/// de REVISÃO DE RI (matrículas confirmadas) — nos dois casos "Valor pago" e "Valor pendente".
/// </summary>
public sealed record FinanceiroRevisor(
    double TotalValor, double ValorPago, double ValorPendente, double Preco,
    int RiMatriculas, double RiPreco, double RiValor, double RiValorPago, double RiValorPendente)
{
    /// <summary>Parcela do "pago" que é REVISÃO DE TERMOS (total − RI).</summary>
    public double RcValorPago => ValorPago - RiValorPago;

    /// <summary>Parcela do "pendente" que é REVISÃO DE TERMOS (total − RI).</summary>
    public double RcValorPendente => ValorPendente - RiValorPendente;
}
