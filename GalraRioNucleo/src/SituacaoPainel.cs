/*
 * Immutable record with value equality that holds sync state, counts, an offline flag and a
 * message.
 */
using System;

namespace GalraRio.Nucleo
{
    /// <summary>
    /// Bloqueio is optional and is null unless a caller passes it.
    /// </summary>
    public sealed record SituacaoPainel(bool Sincronizando, DateTime? SincronizadoEm, int Pendentes, int Recusadas, bool SemConexao, string Mensagem, string? Bloqueio = null);
}
