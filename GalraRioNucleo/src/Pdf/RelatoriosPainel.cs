/*
 * Builds the PDF reports of the Master panel and returns each one as a byte array. Each public
 * method creates one RelatorioPdf with its document title, header text, registry name, accent
 * colour and optional logo, and sets EmitidoPor. It then calls title, boxes, total, section, table
 * and note methods in sequence and returns the result of Concluir. Money and figures come from the
 * data objects or from Financeiro and ResumoFinanceiro.Calcular; this class only selects, sums and
 * formats them. The private helpers share the static pt-BR culture, so every date, percentage and
 * decimal is written the Brazilian way.
 */
using System.Globalization;

namespace GalraRio.Nucleo.Pdf;

/// <summary>
/// Peças emitidas pelo painel do Master — comprovante de pagamento, relatório de cobrança, extrato
/// do revisor, resumo financeiro, produtividade e distribuição.
/// </summary>
public static class RelatoriosPainel
{
    /// <summary>
    /// Cached pt-BR culture used by every date and number format in this class, so the output does
    /// not depend on the server's current culture.
    /// </summary>
    static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Short formatting helpers: R gives currency, N gives whole numbers (both delegated to Moeda),
    /// and Data gives day/month/year with an em dash when the date is null.
    /// </summary>
    static string R(double v) => Moeda.Formatar(v);
    static string N(long v) => Moeda.Inteiro(v);
    static string Data(DateTime? d) => d?.ToString("dd/MM/yyyy", Br) ?? "—";
    /// <summary>
    /// Takes a fraction, not a percentage, and rounds to whole percent; for example 0.456 becomes
    /// "46%".
    /// </summary>
    static string Pct(double f) => (f * 100).ToString("0", Br) + "%";

    /// <summary>
    /// Label for a book type. A marriage book is split by its ceremony subtype, a marriage with any
    /// other subtype is plain "Casamento", and a null or unknown type falls through to
    /// "Nascimento".
    /// </summary>
    static string TipoLivro(string? tipo, string? tipoCasamento) => (tipo, tipoCasamento) switch
    {
        (TiposLivro.Obito, _) => "Óbito",
        (TiposLivro.Casamento, "RELIGIOSO") => "Cas. religioso",
        (TiposLivro.Casamento, "CIVIL") => "Cas. civil",
        (TiposLivro.Casamento, _) => "Casamento",
        _ => "Nascimento",
    };

    /// <summary>
    /// Matrícula type label; null or any value other than the two listed is shown as "Normal".
    /// </summary>
    static string TipoMatricula(string? tipo) => tipo switch
    {
        "especial" => "Especial",
        "duplicada" => "Duplicada",
        _ => "Normal",
    };

    /// <summary>
    /// Text for a report period. With no bounds it says the whole period. When both dates fall on
    /// the same calendar day (times are ignored), only one date is printed. Otherwise it prints
    /// "start a end", with a dash standing in for a missing bound.
    /// </summary>
    static string Periodo(DateTime? ini, DateTime? fim)
    {
        if (ini == null && fim == null) return "Todo o período";
        DateTime? a = ini?.Date, b = fim?.Date;
        return a == b ? Data(ini) : Data(ini) + " a " + Data(fim);
    }

    // ------------------------------------------------------------------
    // Comprovante de pagamento
    // ------------------------------------------------------------------
    public static byte[] Comprovante(DadosComprovante d, string emitidoPor, byte[]? logo = null)
    {
        // Payment receipt for one payment batch. It gives the reviewer and registry data, the
        // count and value boxes, the total with its breakdown, per-book detail, the optional RI
        // block, a declaration and two signature lines.
        var lote = d.Lote;
        var rel = new RelatorioPdf($"Comprovante de pagamento nº {lote.Id} — {lote.UserNome}",
            $"Comprovante nº {lote.Id}", d.Cartorio.Nome, RelatorioPdf.Verde, logo) { EmitidoPor = emitidoPor };

        rel.Titulo("Comprovante de pagamento", "Serviço de revisão de registros — " + d.Cartorio.Nome,
            $"Lote nº {lote.Id}", lote.CriadoEm?.ToString("dd/MM/yyyy HH:mm", Br), "PAGO", RelatorioPdf.Verde);
        rel.Dados(new()
        {
            ("Revisor", lote.UserNome),
            ("Papel", Papeis.Nome(lote.UserRole)),
            ("Registrado por", lote.CriadoPorNome.Length > 0 ? lote.CriadoPorNome : "—"),
            ("Data do pagamento", lote.CriadoEm?.ToString("dd/MM/yyyy 'às' HH:mm", Br) ?? "—"),
        }, 2);
        // The CNS suffix is added only when the registry has one, so an empty CNS leaves just the
        // name.
        rel.Dados(new() { ("Cartório", d.Cartorio.Nome + (d.Cartorio.Cns.Length > 0 ? " — CNS " + d.Cartorio.Cns : "")) }, 1);

        var caixas = new List<CaixaPdf>();
        // The books and RC term boxes appear only when the batch paid terms, so a batch that paid
        // RI only shows RI and the paid value.
        if (lote.QtdTermos > 0)
        {
            caixas.Add(new CaixaPdf("Livros", N(lote.QtdLivros), null, RelatorioPdf.Azul));
            caixas.Add(new CaixaPdf("Termos RC", N(lote.QtdTermos), R(lote.ValorPorTermo) + " por termo", RelatorioPdf.Azul));
        }
        // Ri is an optional tuple of quantity, unit value and total; when it is null, every RI
        // box, text and section is left out.
        if (d.Ri is { } ri)
            caixas.Add(new CaixaPdf("Matrículas RI", N(ri.qtd), R(ri.valorUn) + " por matrícula", RelatorioPdf.Roxo));
        // The paid-value box is added in every case, so the row always has at least one box.
        caixas.Add(new CaixaPdf("Valor pago", R(lote.ValorTotal), null, RelatorioPdf.Verde));
        rel.Caixas(caixas);

        // Breakdown under the total, for example "120 termos × R$ 2,50 + 10 matrículas × R$ 5,00".
        // It is an empty string when neither part applies.
        var partes = new List<string>();
        if (lote.QtdTermos > 0) partes.Add(N(lote.QtdTermos) + " termos × " + R(lote.ValorPorTermo));
        if (d.Ri is { } ri2) partes.Add(N(ri2.qtd) + " matrículas × " + R(ri2.valorUn));
        rel.Total("Valor total do pagamento", R(lote.ValorTotal), string.Join(" + ", partes));

        if (d.Livros.Count > 0)
        {
            rel.Secao("Detalhamento por livro");
            // The footer row sums terms and values over the listed books, so it reflects only what
            // is in d.Livros and not lote.ValorTotal.
            rel.Tabela(new[]
            {
                new ColunaPdf("Tipo", 1.3f), new ColunaPdf("Livro", 1f), new ColunaPdf("Ano", 0.8f),
                new ColunaPdf("Termos pagos", 1.2f, AlinhamentoPdf.Direita),
                new ColunaPdf("Valor", 1.2f, AlinhamentoPdf.Direita),
            }, d.Livros.Select(l => new[] { TipoLivro(l.TipoLivro, l.TipoCasamento), l.NomeLivro, l.AnoRef, N(l.Termos), R(l.ValorPago) }),
                new[] { "Total", "", "", N(d.Livros.Sum(l => l.Termos)), R(d.Livros.Sum(l => l.ValorPago)) }, 8.5f);
        }
        if (d.Ri is { } ri3)
        {
            rel.Secao("Matrículas RI");
            rel.Caixas(new List<CaixaPdf>
            {
                new("Matrículas pagas", N(ri3.qtd), null, RelatorioPdf.Roxo),
                new("Valor unitário", R(ri3.valorUn), null, RelatorioPdf.Cinza),
                new("Total RI", R(ri3.total), null, RelatorioPdf.Verde),
            });
            // The list of matrícula numbers is printed only when there are entries, even if the RI
            // summary boxes above are shown.
            if (d.RiMatriculas.Count > 0)
                rel.Tabela(new[] { new ColunaPdf("Nº da matrícula", 2f), new ColunaPdf("Tipo", 1.4f) },
                    d.RiMatriculas.Select(m => new[] { m.Numero, TipoMatricula(m.Tipo) }), null, 8.0f);
        }

        rel.Nota("Este comprovante registra o pagamento pelos serviços de revisão listados acima. " +
            "Os valores por termo são os vigentes na data do pagamento.", RelatorioPdf.Verde, "Declaração");
        // The payer signature uses the person who registered the batch and falls back to the
        // issuer of the PDF when that name is empty.
        rel.Assinaturas((lote.UserNome, "Revisor — recebi o valor acima"),
            (lote.CriadoPorNome.Length > 0 ? lote.CriadoPorNome : emitidoPor, "Responsável pelo pagamento"));
        return rel.Concluir();
    }

    // ------------------------------------------------------------------
    // Relatório de cobrança
    // ------------------------------------------------------------------
    public static byte[] Cobranca(DadosRelatorioCobranca d, DadosRecebimento receb, string emitidoPor, byte[]? logo = null)
    {
        // Billing report for one charge. If the charge is unpaid, it adds a Pix QR payload and
        // bank data for payment.
        var c = d.Cobranca;
        // RI amount is the sum of the unit values of the listed matrículas, each priced by its own
        // type.
        double ri = d.RiMatriculas.Sum(m => m.valorUn);
        // A stored total wins. If it is zero or negative, the total is rebuilt as terms × price +
        // RI; for example 120 × 2.50 + 30 = 330. This same value feeds both the printed total and
        // the Pix payload.
        double valorTotal = c.ValorTotal > 0 ? c.ValorTotal : c.TermosCobrados * c.ValorPorTermo + ri;

        var rel = new RelatorioPdf($"Relatório de cobrança nº {c.Id} — {d.Cartorio.Nome}",
            $"Cobrança nº {c.Id}", d.Cartorio.Nome, RelatorioPdf.Ambar, logo) { EmitidoPor = emitidoPor };

        // The status badge and its colour depend on Paga: green with the payment date, or amber
        // "EM ABERTO".
        rel.Titulo(d.Cartorio.Nome, "Relatório de cobrança — serviços de digitação, indexação e revisão de registros",
            $"Nº {c.Id}", Data(c.CriadaEm), c.Paga ? "PAGO EM " + Data(c.PagoEm) : "EM ABERTO",
            c.Paga ? RelatorioPdf.Verde : RelatorioPdf.Ambar);
        rel.Faixa("Período de referência", Periodo(d.PeriodoInicio, d.PeriodoFim));

        // These counts use exact, case-sensitive matches on the raw type string and only feed the
        // caption of the RI box.
        int normais = d.RiMatriculas.Count(m => m.tipo == "normal");
        int duplicadas = d.RiMatriculas.Count(m => m.tipo == "duplicada");
        int especiais = d.RiMatriculas.Count(m => m.tipo == "especial");

        var caixas = new List<CaixaPdf>();
        if (c.TermosCobrados > 0)
            caixas.Add(new CaixaPdf("Termos RC", N(c.TermosCobrados), R(c.ValorPorTermo) + " por termo", RelatorioPdf.Azul));
        if (d.RiMatriculas.Count > 0)
            caixas.Add(new CaixaPdf("Matrículas RI", N(d.RiMatriculas.Count),
                $"{normais} normais · {duplicadas} dup. · {especiais} esp.", RelatorioPdf.Roxo));
        // Any payment method other than "boleto" is shown as Pix.
        caixas.Add(new CaixaPdf("Forma de pagamento", c.FormaPagamento == "boleto" ? "Boleto" : "Pix",
            c.Paga ? "Pago em " + Data(c.PagoEm) : "Vencimento conforme contrato", RelatorioPdf.Escuro));
        rel.Caixas(caixas);

        var partes = new List<string>();
        if (c.TermosCobrados > 0) partes.Add(N(c.TermosCobrados) + " termos × " + R(c.ValorPorTermo));
        // The RI part of the breakdown shows the summed RI amount rather than a quantity × unit
        // price, because unit prices can differ by type.
        if (d.RiMatriculas.Count > 0) partes.Add(N(d.RiMatriculas.Count) + " matrículas RI = " + R(ri));
        rel.Total("Valor total da cobrança", R(valorTotal), string.Join(" + ", partes));

        if (!string.IsNullOrWhiteSpace(c.Observacao))
            rel.Nota(c.Observacao, RelatorioPdf.Indigo, "Observação");

        // Per-book table. The last column is the share of the book's terms already reviewed; a
        // book with zero terms shows a dash instead of dividing by zero.
        if (d.Livros.Count > 0)
        {
            rel.Secao("Detalhamento por livro");
            rel.Tabela(new[]
            {
                new ColunaPdf("Tipo", 1.3f), new ColunaPdf("Livro", 0.9f), new ColunaPdf("Ano", 0.7f),
                new ColunaPdf("Termos cobrados", 1.3f, AlinhamentoPdf.Direita),
                new ColunaPdf("Total do livro", 1.2f, AlinhamentoPdf.Direita),
                new ColunaPdf("Revisado", 1f, AlinhamentoPdf.Direita),
            }, d.Livros.Select(l => new[] { TipoLivro(l.TipoLivro, l.TipoCasamento), l.NomeLivro, l.AnoRef,
                N(l.Cobrados), N(l.Total), l.Total > 0 ? Pct((double)l.Revisados / l.Total) : "—" }),
                new[] { "Total", "", "", N(d.Livros.Sum(l => l.Cobrados)), N(d.Livros.Sum(l => l.Total)), "" }, 8.5f);
        }

        if (d.RiMatriculas.Count > 0)
        {
            rel.Secao("Matrículas RI");
            rel.Tabela(new[] { new ColunaPdf("Nº da matrícula", 2f), new ColunaPdf("Tipo", 1.2f), new ColunaPdf("Valor", 1f, AlinhamentoPdf.Direita) },
                d.RiMatriculas.Select(m => new[] { m.numero, TipoMatricula(m.tipo), R(m.valorUn) }),
                new[] { "Total RI (" + N(d.RiMatriculas.Count) + " matrículas)", "", R(ri) }, 8.0f);
        }

        // Payment instructions appear only for unpaid charges.
        if (!c.Paga)
        {
            // Space is requested before the heading of the payment block is written, so the check
            // happens before any part of that block goes on the page.
            rel.GarantirEspaco(230);
            rel.Secao("Como pagar");
            // The Pix payload carries the same amount as the printed total and a reference built
            // as "COB" plus the charge id, tying a received transfer to this charge.
            string payload = Pix.Payload(receb.ChavePix, receb.RazaoSocial, receb.CidadePix, valorTotal, "COB" + c.Id);
            rel.Pix(payload, R(valorTotal), new()
            {
                ("Favorecido", receb.RazaoSocial),
                ("Chave Pix (CNPJ)", receb.CnpjExibicao),
            });
            // Bank transfer details are printed only when a bank name is configured.
            if (!string.IsNullOrWhiteSpace(receb.Banco))
                rel.Dados(new() { ("Transferência bancária — banco", receb.Banco),
                    ("Agência / conta corrente", receb.Agencia + " / " + receb.Conta) }, 2);
            // The note names the configured contact when there is one, otherwise it points to
            // e-mail or WhatsApp, and it always cites the charge number.
            rel.Nota("Em pagamentos por Pix ou depósito, envie o comprovante" +
                (receb.Contato.Length > 0 ? " para " + receb.Contato : " por e-mail ou WhatsApp") +
                $" informando a cobrança nº {c.Id}, para a baixa manual.", RelatorioPdf.Ambar, "Importante");
        }

        // This reminder depends only on the flag in the payee settings, so it appears whether or
        // not the charge is paid.
        if (receb.LembreteCogex)
            rel.Nota("Para a prestação de contas, lembre-se de atestar o boleto da fatura e a nota fiscal " +
                "(enviada à parte), conforme a decisão da COGEx no Proc. 84767/2025.",
                RelatorioPdf.Vermelho, "Lembrete (Decisão COGEx — Proc. 84767/2025)");

        return rel.Concluir();
    }

    // ------------------------------------------------------------------
    // Extrato do revisor
    // ------------------------------------------------------------------
    public static byte[] ExtratoRevisor(RevisorPainel r, PrecosPainel precos, IReadOnlyList<LotePagamento> lotes,
        IReadOnlyList<SolicitacaoSaque> saques, string cartorio, string emitidoPor, byte[]? logo = null)
    {
        // Statement for one reviewer. Paid and pending amounts come from Financeiro with the
        // current prices, and the batch and withdrawal lists are filtered down to this reviewer's
        // id.
        var f = r.Financeiro(precos);
        var rel = new RelatorioPdf("Extrato do revisor — " + r.Nome, "Extrato do revisor", cartorio,
            RelatorioPdf.Indigo, logo) { EmitidoPor = emitidoPor };

        rel.Titulo(r.Nome, Papeis.Nome(r.Role) + " · extrato de revisão e pagamentos — " + cartorio,
            DateTime.Now.ToString("dd/MM/yyyy", Br), "posição atual");

        var caixas = new List<CaixaPdf>
        {
            new("Livros", N(r.Livros.Count), $"{r.Livros.Count(l => l.Situacao == SituacaoPagamento.Pago)} quitados", RelatorioPdf.Azul),
        };
        caixas.Add(new CaixaPdf("Termos revisados", N(r.TotalRevisados), R(f.Preco) + " por termo", RelatorioPdf.Azul));
        caixas.Add(new CaixaPdf("Já pago", R(f.ValorPago), null, RelatorioPdf.Verde));
        // The pending box turns amber only when something is owed, and grey when the pending value
        // is zero.
        caixas.Add(new CaixaPdf("A pagar", R(f.ValorPendente), null, f.ValorPendente > 0 ? RelatorioPdf.Ambar : RelatorioPdf.Cinza));
        rel.Caixas(caixas);

        // A second row of RI boxes is added only when the reviewer has RI matrículas.
        if (f.RiMatriculas > 0)
            rel.Caixas(new List<CaixaPdf>
            {
                new("Matrículas RI", N(f.RiMatriculas), R(f.RiPreco) + " por matrícula", RelatorioPdf.Roxo),
                new("RI pago", R(f.RiValorPago), null, RelatorioPdf.Verde),
                new("RI a pagar", R(f.RiValorPendente), null, RelatorioPdf.Ambar),
            });

        rel.Secao("Livros");
        // Row values for "A pagar" are pending terms × current price per term. The footer instead
        // takes the RC totals from Financeiro, so row and footer figures come from different
        // sources.
        rel.Tabela(new[]
        {
            new ColunaPdf("Livro", 1f), new ColunaPdf("Tipo", 1.2f),
            new ColunaPdf("Revisão do livro", 1.1f, AlinhamentoPdf.Direita),
            new ColunaPdf("Revisados por ele", 1.2f, AlinhamentoPdf.Direita),
            new ColunaPdf("Pagos", 0.8f, AlinhamentoPdf.Direita),
            new ColunaPdf("Valor pago", 1.1f, AlinhamentoPdf.Direita),
            new ColunaPdf("A pagar", 1.1f, AlinhamentoPdf.Direita),
        }, r.Livros.Select(l => new[] { l.Titulo, TipoLivro(l.TipoLivro, l.TipoCasamento), l.PctRevisado + "%", N(l.RevisadosRevisor),
            N(l.TermosPagos), R(l.ValorPago),
            l.TermosAPagar > 0 ? R(l.TermosAPagar * f.Preco) : "—" }),
            new[] { "Total", "", "", N(r.Livros.Sum(l => l.RevisadosRevisor)),
                N(r.Livros.Sum(l => l.TermosPagos)),
                R(f.RcValorPago), R(f.RcValorPendente) }, 8.5f);

        // Only this reviewer's batches, newest first. The section is always printed, and its total
        // row is omitted when the list is empty.
        var meusLotes = lotes.Where(l => l.UserId == r.Id).OrderByDescending(l => l.CriadoEm).ToList();
        rel.Secao("Pagamentos registrados");
        rel.Tabela(new[]
        {
            new ColunaPdf("Lote", 0.7f), new ColunaPdf("Data", 1f),
            new ColunaPdf("Livros", 0.8f, AlinhamentoPdf.Direita), new ColunaPdf("Termos", 0.9f, AlinhamentoPdf.Direita),
            new ColunaPdf("Valor", 1.1f, AlinhamentoPdf.Direita), new ColunaPdf("Registrado por", 1.6f),
        }, meusLotes.Select(l => new[] { "#" + l.Id, Data(l.CriadoEm), N(l.QtdLivros), N(l.QtdTermos), R(l.ValorTotal), l.CriadoPorNome }),
            meusLotes.Count > 0 ? new[] { "Total", "", "", N(meusLotes.Sum(l => l.QtdTermos)), R(meusLotes.Sum(l => l.ValorTotal)), "" } : null, 8.5f);

        // Withdrawal requests keep their input order, and the section is left out when there are
        // none.
        var meusSaques = saques.Where(s => s.UserId == r.Id).ToList();
        if (meusSaques.Count > 0)
        {
            rel.Secao("Solicitações de saque");
            rel.Tabela(new[]
            {
                new ColunaPdf("Data", 1f), new ColunaPdf("Termos", 0.8f, AlinhamentoPdf.Direita),
                new ColunaPdf("Valor", 1f, AlinhamentoPdf.Direita), new ColunaPdf("Situação", 1f),
                new ColunaPdf("Observação", 2.4f),
            }, meusSaques.Select(s => new[] { Data(s.CriadoEm), N(s.QtdTermos), R(s.Valor), s.Status,
                s.ObservacaoMaster.Length > 0 ? s.ObservacaoMaster : s.ObservacaoSolicitante }), null, 8.5f);
        }

        rel.Nota("Valores a pagar calculados com o preço por termo atual para o papel do revisor. Livros já pagos mantêm o valor registrado no pagamento.", RelatorioPdf.Indigo, null);
        return rel.Concluir();
    }

    // ------------------------------------------------------------------
    // Resumo financeiro
    // ------------------------------------------------------------------
    public static byte[] ResumoFinanceiro(DadosFinanceiro fin, DadosPainel? painel,
        IReadOnlyList<LotePagamento> lotes, DateTime? inicio, DateTime? fim, string cartorio,
        string emitidoPor, byte[]? logo = null)
    {
        // The namespace is spelled out because, inside this class, the simple name
        // ResumoFinanceiro refers to this method and not to the calculation type.
        var res = GalraRio.Nucleo.ResumoFinanceiro.Calcular(fin, painel);
        var rel = new RelatorioPdf("Resumo financeiro — " + cartorio, "Resumo financeiro", cartorio,
            RelatorioPdf.Indigo, logo) { EmitidoPor = emitidoPor };

        rel.Titulo("Resumo financeiro", cartorio, Periodo(inicio, fim));

        rel.Secao("Receita");
        // The revenue boxes split the estimated revenue into received, receivable and not yet
        // billed, all taken from the calculated summary.
        rel.Caixas(new List<CaixaPdf>
        {
            new("Receita estimada", R(res.ReceitaEstimada), N(fin.TotalRevisados) + " termos + " + N(fin.RiTotalMatriculas) + " matrículas", RelatorioPdf.Verde),
            new("Recebido", R(res.ReceitaRecebida), null, RelatorioPdf.Verde),
            new("A receber", R(res.ReceitaPendente), null, RelatorioPdf.Ambar),
            new("Não cobrado", R(res.ReceitaNaoCobrada), null, RelatorioPdf.Cinza),
        });

        rel.Secao("Custos");
        rel.Caixas(new List<CaixaPdf>
        {
            new("Custo com revisores", R(res.CustoRevisores), null, RelatorioPdf.Vermelho),
            new("Pago a revisores", R(res.CustoPago), null, RelatorioPdf.Verde),
            new("A pagar a revisores", R(res.CustoPendente), null, RelatorioPdf.Ambar),
            new("Despesas", R(res.DespesasCobrancas + res.DespesasOperacionais), "cobranças " + R(res.DespesasCobrancas) + " · operacionais " + R(res.DespesasOperacionais), RelatorioPdf.Roxo),
        });

        rel.Secao("Resultado");
        // Both profit boxes switch to red when the value is negative; zero still counts as
        // non-negative.
        rel.Caixas(new List<CaixaPdf>
        {
            new("Lucro estimado", R(res.LucroEstimado), "receita estimada – custos – despesas", res.LucroEstimado >= 0 ? RelatorioPdf.Indigo : RelatorioPdf.Vermelho),
            new("Lucro realizado", R(res.LucroRealizado), "recebido – pago – despesas", res.LucroRealizado >= 0 ? RelatorioPdf.Verde : RelatorioPdf.Vermelho),
        });

        rel.Secao("Cobranças ao cliente");
        // Footer takes the gross total and the charge expenses from fin, while net is summed from
        // the rows. The footer is dropped when there are no charges.
        rel.Tabela(new[]
        {
            new ColunaPdf("Nº", 0.5f), new ColunaPdf("Data", 0.9f), new ColunaPdf("Termos", 0.8f, AlinhamentoPdf.Direita),
            new ColunaPdf("RI", 0.6f, AlinhamentoPdf.Direita), new ColunaPdf("Bruto", 1f, AlinhamentoPdf.Direita),
            new ColunaPdf("Despesas", 0.9f, AlinhamentoPdf.Direita), new ColunaPdf("Líquido", 1f, AlinhamentoPdf.Direita),
            new ColunaPdf("Forma", 0.7f), new ColunaPdf("Situação", 1.1f),
        }, fin.Cobrancas.Select(c => new[] { "#" + c.Id, Data(c.CriadaEm), N(c.TermosCobrados),
            N(c.RiMatriculasCobradas), R(c.ValorTotal), R(c.Despesas), R(c.Liquido),
            c.FormaPagamento == "boleto" ? "Boleto" : "Pix", c.Paga ? "Pago " + Data(c.PagoEm) : "Pendente" }),
            fin.Cobrancas.Count > 0 ? new[] { "Total", "", N(fin.Cobrancas.Sum(c => c.TermosCobrados)),
            N(fin.Cobrancas.Sum(c => c.RiMatriculasCobradas)), R(fin.TotalValor), R(fin.DespesasCobrancas),
            R(fin.Cobrancas.Sum(c => c.Liquido)), "", "" } : null, 7.8f);

        // Batches inside the period. The end date is inclusive because anything before the next
        // midnight passes; for example, a batch at 18:00 on the end day is kept. With either bound
        // set, a batch without a date fails the comparison and is excluded.
        var lotesImp = lotes.Where(l => (inicio == null || l.CriadoEm >= inicio) && (fim == null || l.CriadoEm < fim.Value.AddDays(1)))
            .OrderByDescending(l => l.CriadoEm).ToList();
        rel.Secao("Pagamentos a revisores (lotes)");
        rel.Tabela(new[]
        {
            new ColunaPdf("Lote", 0.6f), new ColunaPdf("Data", 0.9f), new ColunaPdf("Revisor", 2f),
            new ColunaPdf("Livros", 0.7f, AlinhamentoPdf.Direita), new ColunaPdf("Termos", 0.8f, AlinhamentoPdf.Direita),
            new ColunaPdf("Valor", 1f, AlinhamentoPdf.Direita),
        }, lotesImp.Select(l => new[] { "#" + l.Id, Data(l.CriadoEm), l.UserNome, N(l.QtdLivros), N(l.QtdTermos), R(l.ValorTotal) }),
            lotesImp.Count > 0 ? new[] { "Total", "", "", "", N(lotesImp.Sum(l => l.QtdTermos)), R(lotesImp.Sum(l => l.ValorTotal)) } : null, 8);

        // The per-reviewer section needs panel data; it is skipped when painel is null or lists no
        // reviewers.
        if (painel != null && painel.ListaRevisores.Count > 0)
        {
            rel.Secao("Situação por revisor (posição atual)");
            rel.Tabela(new[]
            {
                new ColunaPdf("Revisor", 2f), new ColunaPdf("Papel", 0.8f),
                new ColunaPdf("Termos", 0.8f, AlinhamentoPdf.Direita), new ColunaPdf("RI", 0.6f, AlinhamentoPdf.Direita),
                new ColunaPdf("Pago", 1f, AlinhamentoPdf.Direita), new ColunaPdf("A pagar", 1f, AlinhamentoPdf.Direita),
            }, painel.ListaRevisores.Select(x =>
            {
                // Each reviewer's paid and pending values are recomputed with the panel prices,
                // while the footer uses the cost totals of the summary.
                var fx = x.Financeiro(painel.Precos);
                return new[] { x.Nome, Papeis.Nome(x.Role), N(x.TotalRevisados), N(x.RiMatriculas), R(fx.ValorPago), R(fx.ValorPendente) };
            }), new[] { "Total", "", N(painel.ListaRevisores.Sum(x => x.TotalRevisados)),
                N(painel.ListaRevisores.Sum(x => x.RiMatriculas)), R(res.CustoPago), R(res.CustoPendente) }, 8);
        }

        rel.Nota("Receita estimada = termos revisados × valor por termo do cliente + matrículas RI pelo tipo. O custo com revisores usa o valor de cada papel (revisor ou master). Com período escolhido, termos, cobranças, pagamentos e despesas são filtrados pelas respectivas datas.",
            RelatorioPdf.Indigo, "Como os valores são calculados");

        return rel.Concluir();
    }

    // ------------------------------------------------------------------
    // Produtividade dos revisores
    // ------------------------------------------------------------------
    public static byte[] Produtividade(DadosProdutividade d, string cartorio, string emitidoPor, byte[]? logo = null)
    {
        // Productivity report over d's period: summary boxes, a daily column chart, a bar per
        // reviewer and a detail table. The data comes from PorRevisor and PorDia.
        var linhas = d.PorRevisor();
        var rel = new RelatorioPdf("Produtividade dos revisores — " + cartorio, "Produtividade", cartorio,
            RelatorioPdf.Azul, logo) { EmitidoPor = emitidoPor };

        rel.Titulo("Produtividade dos revisores", cartorio, Periodo(d.Inicio, d.Fim), $"{d.Dias} dia(s)");

        // Grand total of each reviewer's Total, used for the daily average and the table footer.
        int total = linhas.Sum(l => l.Total);
        var porDia = d.PorDia();
        // Only days with some production count as active, so idle days do not lower the average.
        int diasAtivos = porDia.Count(x => x.qtd > 0);
        rel.Caixas(new List<CaixaPdf>
        {
            new("Termos RC", N(linhas.Sum(l => l.TotalRc)), null, RelatorioPdf.Azul),
            new("Matrículas RI", N(linhas.Sum(l => l.Ri)), null, RelatorioPdf.Roxo),
            new("Revisores ativos", N(linhas.Count), null, RelatorioPdf.Indigo),
            new("Média por dia útil", diasAtivos > 0 ? N((long)Math.Round((double)total / diasAtivos)) : "0", $"{diasAtivos} dia(s) com revisão", RelatorioPdf.Verde),
        });

        rel.Secao("Produção diária (termos + matrículas)");
        // One column per day, labelled day/month, with height proportional to that day's count.
        rel.Colunas(porDia.Select(x => (x.dia.ToString("dd/MM", Br), (double)x.qtd)).ToList(), RelatorioPdf.Azul, altura: 110);

        rel.Secao("Por revisor");
        rel.Barras(linhas.Select(l => (l.Nome, (double)l.Total, N(l.Total))).ToList(), RelatorioPdf.Azul);
        rel.Tabela(new[]
        {
            new ColunaPdf("Revisor", 2f), new ColunaPdf("Nasc.", 0.7f, AlinhamentoPdf.Direita), new ColunaPdf("Cas.", 0.7f, AlinhamentoPdf.Direita),
            new ColunaPdf("Óbito", 0.7f, AlinhamentoPdf.Direita), new ColunaPdf("RI", 0.6f, AlinhamentoPdf.Direita),
            new ColunaPdf("Total", 0.8f, AlinhamentoPdf.Direita), new ColunaPdf("Dias", 0.6f, AlinhamentoPdf.Direita),
            new ColunaPdf("Média/dia", 0.9f, AlinhamentoPdf.Direita), new ColunaPdf("Melhor dia", 0.9f, AlinhamentoPdf.Direita),
        }, linhas.Select(l => new[] { l.Nome, N(l.Nascimento), N(l.Casamento), N(l.Obito), N(l.Ri), N(l.Total), N(l.DiasAtivos),
                l.DiasAtivos > 0 ? ((double)l.Total / l.DiasAtivos).ToString("0.0", Br) : "—", N(l.MelhorDia) }),
            new[] { "Total", N(linhas.Sum(l => l.Nascimento)), N(linhas.Sum(l => l.Casamento)), N(linhas.Sum(l => l.Obito)), N(linhas.Sum(l => l.Ri)), N(total), "", "", "" }, 8);
        rel.Nota("Termos contados pela data em que foram marcados como revisados; matrículas RI pela data da revisão. Registros faltantes não entram na contagem.",
            RelatorioPdf.Azul, null);
        return rel.Concluir();
    }

    // ------------------------------------------------------------------
    // Distribuição de livros
    // ------------------------------------------------------------------
    public static byte[] Distribuicao(DadosPainel p, string cartorio, string emitidoPor, byte[]? logo = null)
    {
        // Distribution report: overall counts, then one section per reviewer listing their books
        // and payment status, then books with no reviewer.
        var rel = new RelatorioPdf("Distribuição de livros — " + cartorio, "Distribuição de livros", cartorio,
            RelatorioPdf.Indigo, logo) { EmitidoPor = emitidoPor };

        rel.Titulo("Distribuição de livros por revisor", cartorio,
            DateTime.Now.ToString("dd/MM/yyyy", Br), "posição atual");

        rel.Caixas(new List<CaixaPdf>
        {
            new("Revisores", N(p.Revisores), null, RelatorioPdf.Indigo),
            new("Livros atribuídos", N(p.Atribuidos), null, RelatorioPdf.Azul),
            new("Termos revisados", N(p.TotalRevisadosGeral), null, RelatorioPdf.Verde),
            new("Sem revisor", N(p.SemRevisor), null, p.SemRevisor > 0 ? RelatorioPdf.Vermelho : RelatorioPdf.Cinza),
        });

        foreach (var x in p.ListaRevisores)
        {
            // Computed once per reviewer because the current price per term is needed for every
            // pending book in that reviewer's table.
            var f = x.Financeiro(p.Precos);
            rel.Secao($"{x.Nome} · {Papeis.Nome(x.Role)}");
            rel.Tabela(new[]
            {
                new ColunaPdf("Livro", 1f), new ColunaPdf("Tipo", 1.2f),
                new ColunaPdf("Termos", 0.8f, AlinhamentoPdf.Direita), new ColunaPdf("Revisão do livro", 1.1f, AlinhamentoPdf.Direita),
                new ColunaPdf("Por ele", 0.9f, AlinhamentoPdf.Direita), new ColunaPdf("Pagamento", 1.3f),
            }, x.Livros.Select(l =>
            {
                // Paid books show the value recorded in payment. Books with terms still owed show
                // pending terms × current price, and any other status shows a dash.
                string pagamento = l.Situacao switch
                {
                    SituacaoPagamento.Pago => "Pago " + R(l.ValorPago),
                    SituacaoPagamento.Complemento => "A pagar " + R(l.TermosAPagar * f.Preco),
                    SituacaoPagamento.Total or SituacaoPagamento.Parcial => "A pagar " + R(l.TermosAPagar * f.Preco),
                    _ => "—",
                };
                return new[] { l.Titulo, TipoLivro(l.TipoLivro, l.TipoCasamento), N(l.TotalTermos), l.PctRevisado + "%", N(l.RevisadosRevisor), pagamento };
            }), new[] { $"{x.Livros.Count} livro(s)", "", "", "", N(x.TotalRevisados), "pago " + R(f.ValorPago) }, 8);
        }

        // The section for unassigned books is printed only when there are any, and it shows their
        // own status text.
        if (p.LivrosSemRevisor.Count > 0)
        {
            rel.Secao("Livros sem revisor");
            rel.Tabela(new[]
            {
                new ColunaPdf("Livro", 1f), new ColunaPdf("Tipo", 1.2f),
                new ColunaPdf("Termos", 0.8f, AlinhamentoPdf.Direita), new ColunaPdf("Revisados", 0.9f, AlinhamentoPdf.Direita),
                new ColunaPdf("Revisão", 0.8f, AlinhamentoPdf.Direita), new ColunaPdf("Situação", 1.2f),
            }, p.LivrosSemRevisor.Select(l => new[] { l.Titulo, TipoLivro(l.TipoLivro, l.TipoCasamento), N(l.TotalTermos),
                N(l.TotalRevisados), l.PctRevisado + "%", l.Status }), null, 8);
        }

        return rel.Concluir();
    }
}
