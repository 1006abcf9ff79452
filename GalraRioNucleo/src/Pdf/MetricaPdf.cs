namespace GalraRio.Nucleo.Pdf
{
    /// <summary>
    /// Medidas do texto nas quatro fontes Type1 standard que o <see cref="PaginaPdf"/> escreve
    /// (Helvetica, Helvetica-Bold, Helvetica-Oblique e Courier), com a codificação WinAnsi. As
    /// larguras são as das métricas AFM padrão, em milésimos do tamanho da fonte.
    /// </summary>
    public static class MetricaPdf
    {
        private const string Reticencias = "\u2026";

        /// <summary>Helvetica (e a oblíqua, que tem as mesmas larguras), dos códigos 32 a 255.</summary>
        private static readonly short[] Helvetica =
        [
            278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
            1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 333, 556,
            333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
            556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 333, 0,
            556, 0, 222, 556, 333, 1000, 556, 556, 333, 1000, 667, 333, 1000, 0, 611, 0,
            0, 222, 222, 333, 333, 350, 556, 1000, 333, 1000, 500, 333, 944, 0, 500, 667,
            278, 333, 556, 556, 556, 556, 260, 556, 333, 737, 370, 556, 584, 333, 737, 333,
            400, 584, 333, 333, 333, 578, 537, 278, 333, 333, 365, 556, 834, 834, 834, 611,
            667, 667, 667, 667, 667, 667, 1000, 722, 667, 667, 667, 667, 278, 278, 278, 278,
            722, 722, 778, 778, 778, 778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611,
            556, 556, 556, 556, 556, 556, 889, 500, 556, 556, 556, 556, 278, 278, 278, 278,
            556, 556, 556, 556, 556, 556, 556, 584, 611, 556, 556, 556, 556, 500, 556, 500,
        ];

        /// <summary>Helvetica-Bold, dos códigos 32 a 255.</summary>
        private static readonly short[] HelveticaNegrito =
        [
            278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278,
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611,
            975, 722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778,
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 333, 278, 333, 333, 556,
            333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611,
            611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500, 389, 280, 389, 333, 0,
            556, 0, 278, 556, 500, 1000, 556, 556, 333, 1000, 667, 333, 1000, 0, 611, 0,
            0, 278, 278, 500, 500, 350, 556, 1000, 333, 1000, 556, 333, 944, 0, 500, 667,
            278, 333, 556, 556, 556, 556, 280, 556, 333, 737, 370, 556, 584, 333, 737, 333,
            400, 584, 333, 333, 333, 611, 556, 278, 333, 333, 365, 556, 834, 834, 834, 611,
            722, 722, 722, 722, 722, 722, 1000, 722, 667, 667, 667, 667, 278, 278, 278, 278,
            722, 722, 778, 778, 778, 778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611,
            556, 556, 556, 556, 556, 556, 889, 556, 556, 556, 556, 556, 278, 278, 278, 278,
            611, 611, 611, 611, 611, 611, 611, 584, 611, 611, 611, 611, 611, 556, 611, 556,
        ];

        /// <summary>
        /// O byte WinAnsi (cp1252) do caractere. Latin-1 passa direto; aspas curvas, travessões,
        /// reticências, euro e afins vão para a faixa 0x80–0x9F; o resto vira "?".
        /// </summary>
        public static byte Codigo(char c) => c switch
        {
            '\t' or '\n' or '\r' => 32,
            >= ' ' and <= '~' => (byte)c,
            >= '\u00A0' and <= '\u00FF' => (byte)c,
            '\u20AC' => 0x80, '\u201A' => 0x82, '\u0192' => 0x83, '\u201E' => 0x84, '\u2026' => 0x85,
            '\u2020' => 0x86, '\u2021' => 0x87, '\u02C6' => 0x88, '\u2030' => 0x89, '\u0160' => 0x8A,
            '\u2039' => 0x8B, '\u0152' => 0x8C, '\u017D' => 0x8E, '\u2018' => 0x91, '\u2019' => 0x92,
            '\u201C' => 0x93, '\u201D' => 0x94, '\u2022' => 0x95, '\u2013' => 0x96, '\u2014' => 0x97,
            '\u02DC' => 0x98, '\u2122' => 0x99, '\u0161' => 0x9A, '\u203A' => 0x9B, '\u0153' => 0x9C,
            '\u017E' => 0x9E, '\u0178' => 0x9F,
            _ => (byte)'?',
        };

        /// <summary>Largura em pontos do texto na fonte e no tamanho dados.</summary>
        public static float Largura(string texto, FontePdf fonte, float tamanho)
        {
            if (string.IsNullOrEmpty(texto)) return 0;
            long soma = 0;
            foreach (var c in texto)
            {
                var b = Codigo(c);
                soma += fonte == FontePdf.Mono ? 600
                    : (fonte == FontePdf.Negrito ? HelveticaNegrito : Helvetica)[b - 32];
            }
            return soma * tamanho / 1000f;
        }

        /// <summary>O texto inteiro se couber; senão cortado, com "…" no fim, dentro da largura.</summary>
        public static string Encurtar(string texto, FontePdf fonte, float tamanho, float largura)
        {
            if (string.IsNullOrEmpty(texto) || Largura(texto, fonte, tamanho) <= largura) return texto ?? "";
            var fim = texto.Length;
            while (fim > 0 && Largura(texto[..fim].TrimEnd() + Reticencias, fonte, tamanho) > largura) fim--;
            return fim == 0 ? "" : texto[..fim].TrimEnd() + Reticencias;
        }

        /// <summary>
        /// Quebra o texto em linhas que cabem na largura: nas quebras de linha do próprio texto e
        /// entre palavras; uma palavra maior que a linha (um código Pix, por exemplo) é partida.
        /// Texto vazio dá uma lista vazia.
        /// </summary>
        public static List<string> Quebrar(string texto, FontePdf fonte, float tamanho, float largura)
        {
            var linhas = new List<string>();
            if (string.IsNullOrEmpty(texto)) return linhas;
            foreach (var paragrafo in texto.Replace("\r\n", "\n").Split('\n'))
            {
                var atual = "";
                foreach (var palavra in paragrafo.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var junto = atual.Length == 0 ? palavra : atual + " " + palavra;
                    if (Largura(junto, fonte, tamanho) <= largura) { atual = junto; continue; }
                    if (atual.Length > 0) linhas.Add(atual);
                    atual = palavra;
                    // A word wider than the line is cut where it stops fitting, one piece per line.
                    while (Largura(atual, fonte, tamanho) > largura && atual.Length > 1)
                    {
                        var n = atual.Length - 1;
                        while (n > 1 && Largura(atual[..n], fonte, tamanho) > largura) n--;
                        linhas.Add(atual[..n]);
                        atual = atual[n..];
                    }
                }
                linhas.Add(atual);
            }
            return linhas;
        }
    }
}
