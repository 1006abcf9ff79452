/*
 * Applies an operation queued by a panel page to the in-memory EstadoPainel, so the views show the
 * change before the next fetch. Aplicar switches on op.Tipo and either edits the state inline or
 * calls a helper. The helpers share several views of the same data: Painel, Livros, Financeiro
 * with its per-period copies, Despesas, Lotes and Saques. Records created here take
 * op.IdProvisorio (or 0) as their id and add it to e.Provisorios. Cobrança edits are repeated on
 * every copy and followed by Recalcular. ComprovanteLocal reads back the Detalhes rows that
 * PagarLote writes.
 */
using System.Text.Json.Nodes;

namespace GalraRio.Nucleo;

/// <summary>
/// Aplica, no <see cref="EstadoPainel"/>, a operação enfileirada por uma página do
/// painel.
/// </summary>
public static class AplicadorPainel
{
    /// <summary>
    /// A Tipo with no matching case leaves the state unchanged. The emissor name is stamped on new
    /// lots, new cobranças and saque decisions.
    /// </summary>
    public static void Aplicar(EstadoPainel e, OperacaoPainel op, string emissor)
    {
        JsonObject d = op.Dados;
        switch (op.Tipo)
        {
            case "revisores_livro":
                // Each user_ids element is parsed through its string form. A missing or non-array
                // value gives an empty list, which unassigns every current reviewer of the book.
                AtribuirRevisores(e, Json.Int(d, "livro_id"), d["user_ids"] is JsonArray a
                    ? a.Select(x => int.Parse(x!.ToString())).ToList() : []);
                break;
            case "pagar_lote":
                PagarLote(e, op, emissor);
                break;
            case "desfazer_pagamento":
                Desfazer(e, Json.Int(d, "livro_id"), Json.Int(d, "user_id"));
                break;
            case "excluir_lote":
                // Json.Int is inside the lambda, so the id is read again for each lot, and every
                // lot with that id is removed.
                e.Lotes.RemoveAll(l => l.Id == Json.Int(d, "id"));
                break;
            case "precos":
                // Replaces the whole price table, and only when the panel has been loaded.
                if (e.Painel != null) e.Painel.Precos = PrecosPainel.De(d["precos"]);
                break;
            case "despesa_criar":
                if (e.Despesas == null) break;
                int idd = op.IdProvisorio ?? 0;
                // Inserting at index 0 keeps the newest expense first.
                e.Despesas.Despesas.Insert(0, new Despesa
                {
                    Id = idd, Categoria = Json.Str(d, "categoria"), Descricao = Json.Str(d, "descricao"),
                    Valor = JsonPainel.Dec(d, "valor"), CriadaEm = op.CriadaEm,
                });
                // The same valor goes into both TotalManual and DespesasOperacionais, and
                // despesa_excluir subtracts it from both.
                e.Despesas.TotalManual += JsonPainel.Dec(d, "valor");
                e.Provisorios.Add(idd);
                if (e.Financeiro != null) e.Financeiro.DespesasOperacionais += JsonPainel.Dec(d, "valor");
                break;

            case "despesa_excluir":
                {
                    // When Despesas is null, dx is null and the case does nothing. An unknown id
                    // is ignored the same way.
                    Despesa? dx = e.Despesas?.Despesas.FirstOrDefault(x => x.Id == Json.Int(d, "id"));
                    if (dx == null) break;
                    e.Despesas!.Despesas.Remove(dx);
                    // Subtracts the stored Valor rather than a value from the operation, so
                    // deletion undoes exactly what creation added.
                    e.Despesas.TotalManual -= dx.Valor;
                    if (e.Financeiro != null) e.Financeiro.DespesasOperacionais -= dx.Valor;
                    break;
                }
            case "cobranca_criar":
                CriarCobranca(e, op, emissor);
                break;
            case "cobranca_acao":
                CobrancaAcao(e, Json.Int(d, "id"), Json.Str(d, "acao"), Json.Str(d, "observacao"));
                break;
            case "cobranca_despesas":
                // Sets OutrosCustos on today's copy and on each period's copy before the totals
                // are recalculated.
                foreach (Cobranca c in Cobrancas(e, Json.Int(d, "id")))
                    c.OutrosCustos = JsonPainel.Dec(d, "valor");
                Recalcular(e);
                break;

            case "saque_aprovar":
            case "saque_rejeitar":
                {
                    SolicitacaoSaque? s = e.Saques.FirstOrDefault(x => x.Id == Json.Int(d, "id"));
                    if (s == null) break;
                    // A rejection also fills AprovadoEm and AprovadoPorNome. The note comes from
                    // observacao on approval and from motivo on rejection.
                    s.Status = op.Tipo == "saque_aprovar" ? "Aprovado" : "Rejeitado";
                    s.AprovadoEm = op.CriadaEm;
                    s.AprovadoPorNome = emissor;
                    s.ObservacaoMaster = op.Tipo == "saque_aprovar"
                        ? Json.Str(d, "observacao") : Json.Str(d, "motivo");
                    break;
                }

            case "voz_ativar":
                e.Voz = JsonPainel.Bool(d, "ativo");
                break;
        }
    }

    /// Cobrança do cartório em todas as visões em que aparece (a de hoje + os períodos).
    private static IEnumerable<Cobranca> Cobrancas(EstadoPainel e, int id)
    {
        // This is a list, not a set, so a cobrança held in Financeiro and in two periods gives
        // three distinct objects, one per view.
        var uniao = new List<Cobranca>();
        if (e.Financeiro != null) uniao.AddRange(e.Financeiro.Cobrancas.Where(c => c.Id == id));
        foreach (DadosFinanceiro p in e.FinanceiroPorPeriodo.Values)
            uniao.AddRange(p.Cobrancas.Where(c => c.Id == id));
        return uniao;
    }

    /// <summary>
    /// Recomputes totals on today's financial view and on every period after its cobranças change.
    /// </summary>
    private static void Recalcular(EstadoPainel e)
    {
        e.Financeiro?.RecalcularTotais();
        foreach (DadosFinanceiro p in e.FinanceiroPorPeriodo.Values) p.RecalcularTotais();
    }

    private static void AtribuirRevisores(EstadoPainel e, int livroId, List<int> ids)
    {
        // Replaces the book's assignment list with a copy of ids.
        if (e.Livros != null) e.Livros.Atribuicoes[livroId] = [.. ids];

        DadosPainel? p = e.Painel;
        if (p == null) return;

        LivroCartorio? l = e.Livros?.Livros.FirstOrDefault(x => x.Id == livroId);

        // First pass, over reviewers left out of ids: the book is dropped from a reviewer only
        // when they revised none of it and were paid for no termos. Otherwise the entry stays.
        foreach (RevisorPainel r in p.ListaRevisores)
        {
            LivroDoRevisor? li = r.Livros.FirstOrDefault(x => x.Id == livroId);
            if (li == null || ids.Contains(r.Id)) continue;
            // Falls back to the panel entry's own count when Livros is not loaded.
            int rev = e.Livros?.RevisadosPor(livroId, r.Id) ?? li.RevisadosRevisor;
            if (rev == 0 && li.TermosPagos == 0)
            {
                r.Livros.Remove(li);
                r.TotalLivros = r.Livros.Count;
                r.TotalRevisados = Math.Max(0, r.TotalRevisados - li.RevisadosRevisor);
            }
        }

        // The book must exist in e.Livros, so e.Livros is non-null inside this block.
        if (l != null)
        {
            foreach (int uid in ids)
            {
                // A reviewer missing from the panel list is built from Livros.Revisores. An id
                // found in neither list is skipped.
                RevisorPainel? r = p.ListaRevisores.FirstOrDefault(x => x.Id == uid);
                if (r == null)
                {
                    UsuarioPainel? u = e.Livros!.Revisores.FirstOrDefault(x => x.Id == uid);
                    if (u == null) continue;
                    r = new RevisorPainel { Id = u.Id, Nome = u.Nome, Role = u.Role };
                    p.ListaRevisores.Add(r);
                }

                // Skips a repeated id or a book the reviewer already lists, so TotalRevisados is
                // not added twice.
                if (r.Livros.Any(x => x.Id == livroId)) continue;

                var pgto = e.Livros!.PagamentoDe(livroId, uid);
                int rev = e.Livros.RevisadosPor(livroId, uid);

                r.Livros.Add(new LivroDoRevisor
                {
                    Id = l.Id, NumeroLivro = l.NumeroLivro, Ano = l.Ano,
                    TipoLivro = l.TipoLivro, TipoCasamento = l.TipoCasamento, Status = l.Status,
                    TotalTermos = l.TotalTermos, TotalRevisados = l.Revisados,
                    PctRevisado = l.TotalTermos > 0
                        ? (int)Math.Round(100.0 * l.Revisados / l.TotalTermos) : 0,
                    RevisadosRevisor = rev,
                    Pago = pgto?.Pago ?? false,
                    TermosPagos = pgto?.TermosPagos ?? 0,
                    ValorPago = pgto?.ValorPago ?? 0,
                    ValorPorTermo = pgto?.ValorPorTermo ?? 0,
                    PagoEm = pgto?.PagoEm,
                    Observacao = pgto?.Observacao ?? "",
                });
                r.TotalLivros = r.Livros.Count;
                r.TotalRevisados += rev;
            }
        }

        if (e.Livros != null)
        {
            // A book counts as having no reviewer when nobody is assigned and it has no per-user
            // counts, or every count is zero.
            List<LivroCartorio> sem = e.Livros.Livros.Where(x =>
                    e.Livros.RevisoresDo(x.Id).Count == 0 &&
                    (!e.Livros.PorUsuario.TryGetValue(x.Id, out var mm) || mm.Values.All(n => n == 0)))
                .ToList();
            p.SemRevisor = sem.Count;
            p.Atribuidos = e.Livros.Livros.Count - sem.Count;
            p.LivrosSemRevisor = sem.Select(x =>
                {
                    // Reuses an existing LivroSemRevisor object and builds one only for books
                    // newly without a reviewer.
                    LivroSemRevisor? existente = p.LivrosSemRevisor.FirstOrDefault(y => y.Id == x.Id);
                    return existente ?? new LivroSemRevisor
                    {
                        Id = x.Id, NumeroLivro = x.NumeroLivro, Ano = x.Ano,
                        TipoLivro = x.TipoLivro, TipoCasamento = x.TipoCasamento, Status = x.Status,
                        TotalTermos = x.TotalTermos, TotalRevisados = x.Revisados,
                        PctRevisado = x.TotalTermos > 0
                            ? (int)Math.Round(100.0 * x.Revisados / x.TotalTermos) : 0,
                    };
                }).ToList();
        }

        // Counts only the reviewers who still hold at least one book.
        p.Revisores = p.ListaRevisores.Count(r => r.Livros.Count > 0);
    }

    private static void PagarLote(EstadoPainel e, OperacaoPainel op, string emissor)
    {
        DadosPainel? p = e.Painel;
        JsonObject d = op.Dados;
        RevisorPainel? r = p?.ListaRevisores.FirstOrDefault(x => x.Id == Json.Int(d, "user_id"));
        if (p == null || r == null) return;

        // The price per termo depends on the reviewer's role.
        double preco = p.Precos.PrecoTermo(r.Role);
        HashSet<int> ids = d["livros"] is JsonArray a
            ? a.Select(x => int.Parse(x!.ToString())).ToHashSet() : [];

        int totalTermos = 0, qtdLivros = 0;
        double totalLote = 0;
        var detalhes = new List<JsonObject>();
        // Only selected books with termos still due are paid, so qtdLivros counts paid books, not
        // selected ones.
        foreach (LivroDoRevisor l in r.Livros.Where(l => ids.Contains(l.Id) && l.TermosAPagar > 0))
        {
            int termos = l.TermosAPagar;
            // Example: 37 termos at 0.85 gives 31.45, rounded to cents for each book before
            // summing.
            double valor = Math.Round(termos * preco, 2);
            totalTermos += termos;
            qtdLivros++;
            totalLote += valor;

            // ValorPago accumulates across lots, while TermosPagos is set to the full revised
            // count rather than incremented.
            l.ValorPago += valor;
            l.TermosPagos = l.RevisadosRevisor;
            l.Pago = true;
            l.PagoEm = op.CriadaEm;
            l.ValorPorTermo = preco;

            detalhes.Add(new JsonObject
            {
                ["livro_id"] = l.Id, ["numero_livro"] = l.NumeroLivro, ["tipo_livro"] = l.TipoLivro,
                ["tipo_casamento"] = l.TipoCasamento, ["ano"] = l.Ano,
                ["termos"] = termos, ["valor"] = valor,
            });

            if (e.Livros != null)
            {
                // Creates the book's inner map on its first payment, then overwrites this
                // reviewer's entry.
                if (!e.Livros.Pagamentos.TryGetValue(l.Id, out Dictionary<int, PagamentoLivro>? rs))
                    e.Livros.Pagamentos[l.Id] = rs = [];
                rs[r.Id] = new PagamentoLivro(true, l.TermosPagos, l.ValorPago, preco,
                    op.CriadaEm, Json.Str(d, "observacao"));
            }
        }

        if (JsonPainel.Bool(d, "incluir_ri"))
        {
            FinanceiroRevisor f = r.Financeiro(p.Precos);
            // The 0.004 threshold skips a pending RI amount that would show as 0.00.
            if (f.RiValorPendente > 0.004)
            {
                // The unrounded amount is added here. Rounding happens once, when ValorTotal is
                // set.
                totalLote += f.RiValorPendente;
                detalhes.Add(new JsonObject
                {
                    ["tipo"] = "RI_MATRICULAS",
                    ["valor"] = Math.Round(f.RiValorPendente, 2),
                    ["qtd"] = f.RiMatriculas,
                });
                r.RiValorPago += f.RiValorPendente;
            }
        }

        int idp = op.IdProvisorio ?? 0;
        e.Lotes.Insert(0, new LotePagamento
        {
            Id = idp, UserId = r.Id, UserNome = r.Nome, UserRole = r.Role,
            ValorTotal = Math.Round(totalLote, 2), ValorPorTermo = preco,
            QtdTermos = totalTermos, QtdLivros = qtdLivros,
            CriadoPorNome = emissor, CriadoEm = op.CriadaEm, Detalhes = detalhes,
        });
        e.Provisorios.Add(idp);
    }

    private static void Desfazer(EstadoPainel e, int livroId, int userId)
    {
        // The panel entry and the ledger entry are cleared independently, since either may be
        // absent. Lots already in e.Lotes are left as they are.
        LivroDoRevisor? l = e.Painel?.ListaRevisores.FirstOrDefault(r => r.Id == userId)
            ?.Livros.FirstOrDefault(x => x.Id == livroId);
        if (l != null)
        {
            l.TermosPagos = 0;
            l.ValorPago = 0;
            l.Pago = false;
            l.PagoEm = null;
        }
        if (e.Livros != null
            && e.Livros.Pagamentos.TryGetValue(livroId, out Dictionary<int, PagamentoLivro>? rs))
            rs.Remove(userId);
    }

    private static void CriarCobranca(EstadoPainel e, OperacaoPainel op, string emissor)
    {
        JsonObject d = op.Dados;
        int termos = Json.Int(d, "termos");
        double vpt = JsonPainel.Dec(d, "valor_por_termo");
        double riTotal = JsonPainel.Dec(d, "ri_valor_total");
        int id = op.IdProvisorio ?? 0;

        // Nova builds a new object on each call, so each view gets its own instance. Example: 40
        // termos at 2.50 plus an RI total of 30 gives 130.00. OutrosCustos is stored but not added
        // to ValorTotal.
        Cobranca Nova() => new()
        {
            Id = id, TermosCobrados = termos, ValorPorTermo = vpt,
            RiMatriculasCobradas = Json.Int(d, "ri_matriculas"),
            RiValorPorMatricula = JsonPainel.Dec(d, "ri_valor"),
            ValorTotal = Math.Round(termos * vpt + riTotal, 2),
            OutrosCustos = JsonPainel.Dec(d, "despesas"),
            FormaPagamento = Json.Str(d, "forma", "pix"), Status = "Pendente",
            Observacao = Json.Str(d, "observacao"),
            CriadoPorNome = emissor, CriadaEm = op.CriadaEm,
        };

        e.Financeiro?.Cobrancas.Insert(0, Nova());
        foreach ((string chave, DadosFinanceiro fin) in e.FinanceiroPorPeriodo)
            if (DentroDoPeriodo(chave, op.CriadaEm))
                fin.Cobrancas.Insert(0, Nova());
        e.Provisorios.Add(id);

        if (e.Painel != null)
        {
            // Clamped so that local counters never go negative.
            e.Painel.TermosNovos = Math.Max(0, e.Painel.TermosNovos - termos);
            e.Painel.TermosJaCobrados += termos;
            // Any RI in the cobrança moves all pending RI to charged, whatever number was charged.
            if (Json.Int(d, "ri_matriculas") > 0)
            {
                e.Painel.RiJaCobradas += e.Painel.RiNovos;
                e.Painel.RiNovos = 0;
                e.Painel.RiNovosNormais = 0;
                e.Painel.RiNovosDuplicadas = 0;
                e.Painel.RiNovosEspeciais = 0;
                e.Painel.RiValorPendente = 0;
            }
        }
        if (e.Financeiro != null) e.Financeiro.TermosNovos = Math.Max(0, e.Financeiro.TermosNovos - termos);
        Recalcular(e);
    }

    private static bool DentroDoPeriodo(string chave, DateTime d)
    {
        // A key holds two yyyy-MM-dd dates joined by an underscore. That fixed-width format makes
        // ordinal string order match date order, and both ends are inclusive. A key that does not
        // split into exactly two parts never matches.
        string[] p = chave.Split('_');
        return p.Length == 2 && string.CompareOrdinal(d.ToString("yyyy-MM-dd"), p[0]) >= 0
            && string.CompareOrdinal(d.ToString("yyyy-MM-dd"), p[1]) <= 0;
    }

    private static void CobrancaAcao(EstadoPainel e, int id, string acao, string obs)
    {
        // Taken as a list before anything is removed, so the first copy can still restore the
        // counters afterwards.
        var linhas = Cobrancas(e, id).ToList();
        if (acao == "excluir")
        {
            Cobranca? c = linhas.FirstOrDefault();
            // Removes every copy, but restores the counters only once, from the first copy.
            e.Financeiro?.Cobrancas.RemoveAll(x => x.Id == id);
            foreach (DadosFinanceiro p in e.FinanceiroPorPeriodo.Values)
                p.Cobrancas.RemoveAll(x => x.Id == id);
            if (c != null && e.Painel != null)
            {
                e.Painel.TermosNovos += c.TermosCobrados;
                e.Painel.TermosJaCobrados = Math.Max(0, e.Painel.TermosJaCobrados - c.TermosCobrados);
                // The RI matrículas it charged are pending again (their split by kind comes with the next fetch).
                e.Painel.RiNovos += c.RiMatriculasCobradas;
                e.Painel.RiJaCobradas = Math.Max(0, e.Painel.RiJaCobradas - c.RiMatriculasCobradas);
                // The pending value comes back as count times price, for example 12 matrículas at
                // 5.00 restores 60.00.
                e.Painel.RiValorPendente += c.RiMatriculasCobradas * c.RiValorPorMatricula;
            }
            if (c != null && e.Financeiro != null) e.Financeiro.TermosNovos += c.TermosCobrados;
        }
        else
        {
            foreach (Cobranca c in linhas)
            {
                c.Status = acao == "pagar" ? "Pago" : "Pendente";
                // Uses the local clock, not op.CriadaEm. Any action other than pagar or excluir
                // sets the cobrança back to Pendente and clears PagoEm.
                c.PagoEm = acao == "pagar" ? DateTime.Now : null;
                if (acao == "pagar" && obs.Length > 0) c.Observacao = obs;
            }
        }
        Recalcular(e);
    }

    // ---------------------------------------------------------------- comprovante

    /// Monta o comprovante só com o que o lote guarda.
    public static DadosComprovante ComprovanteLocal(LotePagamento l, CartorioRelatorio cartorio)
    {
        var c = new DadosComprovante { Lote = l, Cartorio = cartorio };
        foreach (JsonObject det in l.Detalhes)
        {
            string tipo = Json.Str(det, "tipo", "");
            if (tipo == "RI_MATRICULAS")
            {
                int qtd = Json.Int(det, "qtd");
                double valor = JsonPainel.Dec(det, "valor");
                // The tuple holds quantity, unit value and total. Example: 12 matrículas worth 60
                // give 5.00 each. A quantity of 0 gives a unit value of 0.
                c.Ri = (qtd, qtd > 0 ? Math.Round(valor / qtd, 2) : 0, valor);
                continue;
            }
            // Every other row becomes a book line. A missing tipo_livro defaults to Nascimento,
            // and a missing ano becomes an empty string.
            c.Livros.Add((Json.Str(det, "tipo_livro", TiposLivro.Nascimento),
                Json.StrOuNull(det, "tipo_casamento"), Json.Str(det, "numero_livro", ""),
                Json.IntOuNull(det, "ano")?.ToString() ?? "", Json.Int(det, "termos"),
                JsonPainel.Dec(det, "valor")));
        }
        return c;
    }
}
