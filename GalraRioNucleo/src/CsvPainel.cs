/*
 * Builds spreadsheet exports as byte arrays. Gerar joins a header and rows with semicolons,
 * passing each value through Campo, which formats it with pt-BR culture and quotes or prefixes it
 * when needed. The result starts with the UTF-8 byte-order mark. Revisores, Cobrancas, Lotes and
 * Produtividade only map panel types into object rows in header order.
 */
using System.Globalization;
using System.Text;
using GalraRio.Nucleo;

namespace GalraRio.Nucleo
{
    /// <summary>
    /// Planilhas exportáveis das telas de administração.
    /// CSV com BOM UTF-8 e separador «;», como o Excel pt-BR espera.
    /// </summary>
    public static class CsvPainel
    {
        private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

        private static string Campo(object? v)
        {
            // Doubles get two decimals with a comma and no grouping, so 1234.5 becomes "1234,50".
            // A DateTime gets day/month/year hour:minute, and null becomes empty.
            var txt = v switch
            {
                double d   => d.ToString("0.00", Br),
                DateTime dt=> dt.ToString("dd/MM/yyyy HH:mm", Br),
                null       => "",
                _          => v.ToString() ?? ""
            };
            // Non-double text starting with =, +, - or @ gets a leading apostrophe, so the
            // spreadsheet shows it as text rather than evaluating it. Doubles are exempt, so -3,50
            // stays numeric.
            if (txt.Length > 0 && "=+-@".Contains(txt[0]) && v is not double) txt = "'" + txt;
            // Fields holding the separator, a quote or a line break are quoted, with inner quotes
            // doubled, e.g. a"b;c becomes "a""b;c".
            return txt.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0 ? "\"" + txt.Replace("\"", "\"\"") + "\"" : txt;
        }

        public static byte[] Gerar(string[] cabecalho, IEnumerable<object?[]> linhas)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(";", cabecalho.Select(Campo)));
            foreach (var l in linhas) sb.AppendLine(string.Join(";", l.Select(Campo)));
            // GetPreamble supplies the BOM, since GetBytes alone does not emit it.
            return Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(sb.ToString())).ToArray();
        }

        /// <summary>
        /// One row per reviewer per book. The amount to pay is TermosAPagar times the price for the
        /// reviewer's role, e.g. 40 terms at 0.50 give 20,00.
        /// </summary>
        public static byte[] Revisores(DadosPainel p) => Gerar(
            ["Revisor", "Papel", "Livro", "Ano", "Termos do livro", "Revisados pelo revisor",
             "Termos pagos", "A pagar", "Valor pago", "Valor a pagar", "Pago em"],
            p.ListaRevisores.SelectMany(r => r.Livros.Select(l => new object?[]
            {
                r.Nome, Papeis.Nome(r.Role), l.Titulo, l.Ano, l.TotalTermos, l.RevisadosRevisor,
                l.TermosPagos, l.TermosAPagar, l.ValorPago, l.TermosAPagar * p.Precos.PrecoTermo(r.Role), l.PagoEm
            })));

        public static byte[] Cobrancas(IEnumerable<Cobranca> c) => Gerar(
            ["Nº", "Criada em", "Termos RC", "R$/termo", "Matrículas RI", "R$/matrícula",
             "Valor bruto", "Despesas", "Líquido", "Forma", "Situação", "Pago em", "Observação"],
            c.Select(x => new object?[]
            {
                x.Id, x.CriadaEm, x.TermosCobrados, x.ValorPorTermo, x.RiMatriculasCobradas, x.RiValorPorMatricula,
                x.ValorTotal, x.Despesas, x.Liquido, x.FormaPagamento == "boleto" ? "Boleto" : "Pix",
                x.Paga ? "Pago" : "Pendente", x.PagoEm, x.Observacao
            }));

        public static byte[] Lotes(IEnumerable<LotePagamento> l) => Gerar(
            ["Lote", "Data", "Revisor", "Papel", "Livros", "Termos", "R$/termo", "Valor", "Registrado por"],
            l.Select(x => new object?[]
            {
                x.Id, x.CriadoEm, x.UserNome, Papeis.Nome(x.UserRole), x.QtdLivros, x.QtdTermos,
                x.ValorPorTermo, x.ValorTotal, x.CriadoPorNome
            }));

        /// <summary>
        /// The average per active day is rounded to one decimal, e.g. 25 over 3 days gives 8.3,
        /// shown as 8,30. It is 0,00 when there are no active days.
        /// </summary>
        public static byte[] Produtividade(DadosProdutividade d) => Gerar(
            ["Revisor", "Papel", "Nascimento", "Casamento", "Óbito", "Total RC", "Matrículas RI", "Total",
             "Dias com revisão", "Média por dia ativo", "Melhor dia"],
            d.PorRevisor().Select(r => new object?[]
            {
                r.Nome, Papeis.Nome(r.Role), r.Nascimento, r.Casamento, r.Obito, r.TotalRc, r.Ri, r.Total,
                r.DiasAtivos, r.DiasAtivos > 0 ? Math.Round((double)r.Total / r.DiasAtivos, 1) : 0, r.MelhorDia
            }));
    }
}
