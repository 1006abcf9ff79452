/*
 * Holds one withdrawal request with its Pix details, status, reply and timestamps.
 */
namespace GalraRio.Nucleo;

public sealed record SaqueGanho(
    int Id,
    double Valor,
    int Termos,
    string Status,
    string? PixTipo,
    string? PixChave,
    string Observacao,
    string Resposta,
    DateTime? CriadoEm,
    DateTime? RespondidoEm);
