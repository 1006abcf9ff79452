/*
 * Holds one received payment: amount, term and book counts, and date.
 */
namespace GalraRio.Nucleo;

public sealed record RecebimentoGanho(int Id, double Valor, int Termos, int Livros, DateTime? Data);
