/*
 * Immutable snapshot of download progress: stage, items done out of the total, and a byte count.
 */
namespace GalraRio.Nucleo;

public sealed record ProgressoDownload(string Etapa, int Feitos, int Total, long Bytes);
