namespace GalraRio.Nucleo.Pdf;

/// <summary>Coluna de um quadro tabular do PDF: cabeçalho, peso e alinhamento.</summary>
public sealed record ColunaPdf(string Titulo, float Peso, AlinhamentoPdf Alinhamento = AlinhamentoPdf.Esquerda);

/// <summary>Caixa de destaque do PDF (rótulo pequeno + valor — e complemento e cor
/// opcionais).</summary>
public sealed record CaixaPdf(string Rotulo, string Valor, string? Complemento = null, CorPdf? Cor = null);
