/*
 * Turns the panel's JSON into typed models: prices, each reviewer's books and their payment
 * situation, books that have no reviewer, dashboard statistics and client charges. DadosPainel.De
 * is the entry point. It reads the "precos", "stats", "ri_stats" and "cobrancas" sections and the
 * reviewer and unassigned-book lists, building the nested objects through their own De methods.
 * RevisorPainel.Financeiro combines a reviewer's books and RI count with a PrecosPainel to work
 * out amounts paid and pending. DadosPainel.CustoRevisores repeats that for every reviewer, using
 * its own Precos.
 */
using System.Text.Json.Nodes;

namespace GalraRio.Nucleo;

/// <summary>Preços vigentes do cofre (revisão de TERMOS; revisão de RI por papel).</summary>
public sealed class PrecosPainel
{
    /// <summary>
    /// These initial values match the fallbacks passed in PrecosPainel.De, so a missing key and a
    /// missing "precos" node give the same price; change both places together.
    /// </summary>
    public double ValorCliente { get; set; } = 0.60;
    public double ValorRevisor { get; set; } = 0.25;
    public double ValorMaster { get; set; } = 0.60;
    public double ImpostoPct { get; set; } = 6.0;
    public double CustoBoleto { get; set; } = 0;
    public bool CofreAtivo { get; set; }

    // ----- Revisão de RI (matrículas) — 1 preço por papel -------------------
    public double RiValorCliente { get; set; } = 8.00;
    /// <summary>
    /// PrecoRi only chooses between RiValorMaster and RiValorRevisor; the three RiValorCliente
    /// prices are not used by either price method in this class.
    /// </summary>
    public double RiValorClienteDuplicada { get; set; } = 5.00;
    public double RiValorClienteEspecial { get; set; } = 1.50;
    public double RiValorRevisor { get; set; } = 1.00;   // preço único da revisão de RI (Revisor)
    public double RiValorMaster { get; set; } = 2.00;
    public bool RiCofreAtivo { get; set; }

    /// <summary>Preço de REVISÃO DE TERMOS que esse papel recebe (Master ganha mais).</summary>
    public double PrecoTermo(string role) => Papeis.EhMaster(role) ? ValorMaster : ValorRevisor;

    /// <summary>Preço de REVISÃO DE RI que esse papel recebe (Master ganha mais).</summary>
    public double PrecoRi(string role) => Papeis.EhMaster(role) ? RiValorMaster : RiValorRevisor;

    /// <summary>
    /// A null node returns an all-default instance. Otherwise each key is read separately with the
    /// same fallback as its initializer, so a partial object fills in only the keys that are
    /// present.
    /// </summary>
    public static PrecosPainel De(JsonNode? p) => p is null ? new PrecosPainel() : new PrecosPainel {
        ValorCliente = JsonPainel.Dec(p, "valor_cliente", 0.60),
        ValorRevisor = JsonPainel.Dec(p, "valor_revisor", 0.25),
        ValorMaster = JsonPainel.Dec(p, "valor_master", 0.60),
        ImpostoPct = JsonPainel.Dec(p, "imposto_pct", 6.0),
        CustoBoleto = JsonPainel.Dec(p, "custo_boleto", 0),
        CofreAtivo = JsonPainel.Bool(p, "cofre_ativo"),
        RiValorCliente = JsonPainel.Dec(p, "ri_valor_cliente", 8.00),
        RiValorClienteDuplicada = JsonPainel.Dec(p, "ri_valor_cliente_duplicada", 5.00),
        RiValorClienteEspecial = JsonPainel.Dec(p, "ri_valor_cliente_especial", 1.50),
        RiValorRevisor = JsonPainel.Dec(p, "ri_valor_revisor", 1.00),
        RiValorMaster = JsonPainel.Dec(p, "ri_valor_master", 2.00),
        RiCofreAtivo = JsonPainel.Bool(p, "ri_cofre_ativo")
    };

    /// <summary>
    /// Keys are the same snake_case names De reads, so the object can be fed back through
    /// PrecosPainel.De.
    /// </summary>
    public JsonObject ParaJson() => new() {
        ["valor_cliente"] = ValorCliente, ["valor_revisor"] = ValorRevisor,
        ["valor_master"] = ValorMaster,
        ["custo_boleto"] = CustoBoleto, ["cofre_ativo"] = CofreAtivo,
        ["ri_valor_cliente"] = RiValorCliente,
        ["ri_valor_cliente_duplicada"] = RiValorClienteDuplicada,
        ["ri_valor_cliente_especial"] = RiValorClienteEspecial,
        ["ri_valor_revisor"] = RiValorRevisor,
        ["ri_valor_master"] = RiValorMaster, ["ri_cofre_ativo"] = RiCofreAtivo
    };
}

/// <summary>Um LIVRO de um revisor, com a situação de pagamento.</summary>
public sealed class LivroDoRevisor
{
    public int Id { get; set; }
    public string NumeroLivro { get; set; } = "";
    public int? Ano { get; set; }
    public string TipoLivro { get; set; } = TiposLivro.Nascimento;
    public string? TipoCasamento { get; set; }
    public string Status { get; set; } = "";
    public int TotalTermos { get; set; }
    /// <summary>
    /// This is the count for this reviewer alone, unlike TotalRevisados, which counts the whole
    /// book; TermosAPagar and Situacao are both based on this one.
    /// </summary>
    public int RevisadosRevisor { get; set; }
    public int TotalRevisados { get; set; }
    /// <summary>
    /// Situacao uses this only to tell Total (100 or more) apart from Parcial when nothing has been
    /// paid yet.
    /// </summary>
    public int PctRevisado { get; set; }
    public bool Pago { get; set; }
    public int TermosPagos { get; set; }
    public double ValorPago { get; set; }
    public double ValorPorTermo { get; set; }
    public int PendentePgto { get; set; }
    public DateTime? PagoEm { get; set; }
    public string Observacao { get; set; } = "";

    /// <summary>"B-2" / "NB-5" / "C-1" / "CB-7" — igual ao botão e à etiqueta da página.</summary>
    public string Titulo => TiposLivro.Letra(TipoLivro, TipoCasamento) + "-" + NumeroLivro;

    /// <summary>Restante a pagar do que o revisor revisou (termos revisados − já pago).</summary>
    public int TermosAPagar => Math.Max(0, RevisadosRevisor - TermosPagos);

    /// <summary>
    /// Situação de PAGAMENTO do livro (decide se dá pra pagar, e o texto do botão/tooltip):
    ///   Nada        — não tem nada pra pagar (sem revisão, ou tudo já quitado);
    ///   Complemento — pagou parte e sobra diferença a pagar;
    ///   Parcial     — parte do livro revisado, ainda sem nada pago;
    ///   Total       — livro 100% revisado e ainda sem nada pago;
    ///   Pago        — livro já totalmente paga.
    /// </summary>
    public SituacaoPagamento Situacao {
        get {
            // The Pago flag alone is not enough. With Pago true, TermosPagos 40 and
            // RevisadosRevisor 50, this check fails, TermosAPagar is 10, and the next check
            // returns Complemento.
            if (Pago && TermosPagos >= RevisadosRevisor) {
                return SituacaoPagamento.Pago;
            }

            // The order matters: this runs before the Total and Parcial checks, which both require
            // TermosPagos to be zero.
            if (TermosPagos > 0 && TermosAPagar > 0) {
                return SituacaoPagamento.Complemento;
            }

            // For example, RevisadosRevisor 30 with PctRevisado 100 and nothing paid gives Total;
            // the same counts at PctRevisado 80 fall through to Parcial.
            if (RevisadosRevisor > 0 && TermosPagos == 0 && PctRevisado >= 100) {
                return SituacaoPagamento.Total;
            }

            // Nada covers no reviewed terms at all. It also covers paid terms that equal the
            // reviewed ones while Pago is false, such as 30 of 30 paid with the flag unset.
            return RevisadosRevisor > 0 && TermosPagos == 0
                ? SituacaoPagamento.Parcial
                : SituacaoPagamento.Nada;
        }
    }

    /// <summary>
    /// Missing "tipo_livro" falls back to Nascimento, the same default as the property, so Titulo
    /// always has a type to build its letter from.
    /// </summary>
    public static LivroDoRevisor De(JsonObject l) => new() {
        Id = Json.Int(l, "id"),
        NumeroLivro = Json.Str(l, "numero_livro"),
        Ano = Json.IntOuNull(l, "ano"),
        TipoLivro = Json.Str(l, "tipo_livro", TiposLivro.Nascimento),
        TipoCasamento = Json.StrOuNull(l, "tipo_casamento"),
        Status = Json.Str(l, "status"),
        TotalTermos = Json.Int(l, "total_termos"),
        RevisadosRevisor = Json.Int(l, "revisados_revisor"),
        TotalRevisados = Json.Int(l, "total_revisados"),
        PctRevisado = Json.Int(l, "pct_revisado"),
        Pago = JsonPainel.Bool(l, "pago"),
        TermosPagos = Json.Int(l, "termos_pagos"),
        ValorPago = JsonPainel.Dec(l, "valor_pago"),
        ValorPorTermo = JsonPainel.Dec(l, "valor_por_termo"),
        PendentePgto = Json.Int(l, "pendente_pgto"),
        PagoEm = JsonPainel.Data(l, "pago_em"),
        Observacao = Json.Str(l, "observacao")
    };
}

/// <summary>Um revisor com os livros dele e a situação financeira.</summary>
public sealed class RevisorPainel
{
    public int Id { get; set; }
    public string Nome { get; set; } = "";
    /// <summary>O e-mail com que a pessoa entra no Vênus (a busca dos revisores procura nele).</summary>
    public string EmailLogin { get; set; } = "";

    /// <summary>REVISOR / MASTER — decide a alçada e o preço da revisão de termos.</summary>
    public string Role { get; set; } = "REVISOR";
    public int TotalRevisados { get; set; }
    public int TotalLivros { get; set; }
    public int LivrosPagos { get; set; }
    public int LivrosPendentes { get; set; }
    public List<LivroDoRevisor> Livros { get; set; } = new();

    /// <summary>Matrículas da REVISÃO DE RI já pagas a este revisor.</summary>
    public int RiMatriculas { get; set; }
    /// <summary>
    /// Financeiro compares this with RiMatriculas times the role's RI price; any excess payment is
    /// clamped to zero pending rather than counted as credit.
    /// </summary>
    public double RiValorPago { get; set; }

    /// <summary>Iniciais para o avatar.</summary>
    public string Iniciais {
        // Splits on the space character only. "Ana Maria Souza" gives "AS", "ana" gives "A", and
        // an empty or all-space name gives "?".
        get {
            var p = Nome.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return p.Length == 0 ? "?" : p.Length == 1
                ? p[0][..1].ToUpperInvariant()
                : (p[0][..1] + p[^1][..1]).ToUpperInvariant();
        }
    }

    /// <summary>Financeiro do revisor: REVISÃO DE TERMOS (por livro) + REVISÃO DE RI (por papel).</summary>
    public FinanceiroRevisor Financeiro(PrecosPainel precos) {
        // Pending terms are priced at today's role price, not at each book's stored ValorPorTermo,
        // so changing PrecosPainel changes the pending totals but not the amounts already paid.
        var preco = precos.PrecoTermo(Role);
        double totalPago = 0, totalPendente = 0;
        foreach (var l in Livros) {
            totalPago += l.ValorPago;
            // Worked example for a REVISOR at default prices: a book with RevisadosRevisor 100,
            // TermosPagos 60 and ValorPago 15 adds 15 to paid and 40 × 0.25 = 10 to pending.
            totalPendente += l.TermosAPagar * preco;
        }

        // Revisão de RI — cada papel tem seu preço fixo por matrícula confirmada.
        var riPreco = precos.PrecoRi(Role);
        // Continuing the example: RiMatriculas 12 at RiValorRevisor 1.00 gives riValor 12, and
        // RiValorPago 5 leaves 7 pending. The totals become paid 20, pending 17 and overall 37.
        var riValor = RiMatriculas * riPreco;
        var riPendente = Math.Max(0, riValor - RiValorPago);
        totalPago += RiValorPago;
        totalPendente += riPendente;

        // The first value is always paid plus pending; the remaining values expose the term price
        // and the RI breakdown so callers can show them separately.
        return new FinanceiroRevisor(totalPago + totalPendente, totalPago, totalPendente,
            preco, RiMatriculas, riPreco, riValor, RiValorPago, riPendente);
    }

    /// <summary>
    /// The reviewer's books come from its nested "livros" array, each mapped by LivroDoRevisor.De;
    /// Role falls back to "REVISOR", which PrecoTermo and PrecoRi treat as non-master unless
    /// Papeis.EhMaster says otherwise.
    /// </summary>
    public static RevisorPainel De(JsonObject r) => new() {
        Id = Json.Int(r, "id"),
        Nome = Json.Str(r, "nome"),
        EmailLogin = Json.Str(r, "email"),
        Role = Json.Str(r, "role", "REVISOR"),
        TotalRevisados = Json.Int(r, "total_revisados"),
        TotalLivros = Json.Int(r, "total_livros"),
        LivrosPagos = Json.Int(r, "livros_pagos"),
        LivrosPendentes = Json.Int(r, "livros_pendentes"),
        RiMatriculas = Json.Int(r, "ri_matriculas"),
        RiValorPago = JsonPainel.Dec(r, "ri_valor_pago"),
        Livros = JsonPainel.Lista(r, "livros").Select(LivroDoRevisor.De).ToList()
    };
}

/// <summary>
/// Holds the books from the "livros_sem_revisor" list. It has the same identity and progress fields
/// as LivroDoRevisor but no payment data, and its Titulo is built the same way.
/// </summary>
public sealed class LivroSemRevisor
{
    public int Id { get; set; }
    public string NumeroLivro { get; set; } = "";
    public int? Ano { get; set; }
    public string TipoLivro { get; set; } = TiposLivro.Nascimento;
    public string? TipoCasamento { get; set; }
    public string Status { get; set; } = "";
    public int TotalTermos { get; set; }
    public int TotalRevisados { get; set; }
    public int PctRevisado { get; set; }
    public string Titulo => TiposLivro.Letra(TipoLivro, TipoCasamento) + "-" + NumeroLivro;

    public static LivroSemRevisor De(JsonObject l) => new() {
        Id = Json.Int(l, "id"),
        NumeroLivro = Json.Str(l, "numero_livro"),
        Ano = Json.IntOuNull(l, "ano"),
        TipoLivro = Json.Str(l, "tipo_livro", TiposLivro.Nascimento),
        TipoCasamento = Json.StrOuNull(l, "tipo_casamento"),
        Status = Json.Str(l, "status"),
        TotalTermos = Json.Int(l, "total_termos"),
        TotalRevisados = Json.Int(l, "total_revisados"),
        PctRevisado = Json.Int(l, "pct_revisado")
    };
}

public sealed class DadosPainel
{
    public PrecosPainel Precos { get; set; } = new();
    public List<RevisorPainel> ListaRevisores { get; set; } = new();
    public List<LivroSemRevisor> LivrosSemRevisor { get; set; } = new();

    // ----- TERMOS os estatísticas -----
    public int Revisores { get; set; }
    public int Atribuidos { get; set; }
    public int RevisadosPorRevisores { get; set; }
    public int LivrosPagos { get; set; }
    public int LivrosPendentes { get; set; }
    public int SemRevisor { get; set; }
    public int TotalRevisadosGeral { get; set; }
    /// <summary>Custo de todos os revisores: (total, pago, pendente).</summary>
    public (double Total, double Pago, double Pendente) CustoRevisores() {
        // Calls Financeiro for each reviewer with this instance's Precos, so replacing Precos
        // before calling changes the pending totals.
        double pago = 0, pendente = 0;
        foreach (var r in ListaRevisores) {
            var f = r.Financeiro(Precos);
            pago += f.ValorPago;
            pendente += f.ValorPendente;
        }
        return (pago + pendente, pago, pendente);
    }

    // ----- RI os estatísticas -----
    public int RiTotal { get; set; }
    public int RiNormais { get; set; }
    public int RiDuplicadas { get; set; }
    public int RiEspeciais { get; set; }
    public int RiNovos { get; set; }
    public int RiJaCobradas { get; set; }
    public double RiReceitaTotal { get; set; }
    public double RiValorPendente { get; set; }
    public int RiNovosNormais { get; set; }
    public int RiNovosDuplicadas { get; set; }
    public int RiNovosEspeciais { get; set; }

    // ----- Cobranças ao cliente -----
    public int TermosJaCobrados { get; set; }
    public int TermosNovos { get; set; }

    // ----- Despesas consolidadas -----
    public double DespesasOperacionais { get; set; }

    /// <summary>
    /// The three sections are taken by key without checking for null and passed straight to the
    /// readers.
    /// </summary>
    public static DadosPainel De(JsonObject d) {
        var s = d["stats"];
        var ri = d["ri_stats"];
        var cob = d["cobrancas"];
        // RiTotal, RiNormais, RiDuplicadas and RiEspeciais come from "ri_stats". The other RI
        // fields, together with DespesasOperacionais, are read from the top-level object, so the
        // JSON must keep them at that level.
        return new DadosPainel {
            Precos = PrecosPainel.De(d["precos"]),
            Revisores = Json.Int(s, "revisores"),
            Atribuidos = Json.Int(s, "atribuidos"),
            RevisadosPorRevisores = Json.Int(s, "revisados"),
            LivrosPagos = Json.Int(s, "pagos"),
            LivrosPendentes = Json.Int(s, "pendentes"),
            SemRevisor = Json.Int(s, "sem_revisor"),
            TotalRevisadosGeral = Json.Int(s, "total_revisados_geral"),
            RiTotal = Json.Int(ri, "total_matriculas"),
            RiNormais = Json.Int(ri, "normais"),
            RiDuplicadas = Json.Int(ri, "duplicadas"),
            RiEspeciais = Json.Int(ri, "especiais"),
            RiNovos = Json.Int(d, "ri_novos"),
            RiJaCobradas = Json.Int(d, "ri_ja_cobradas"),
            RiReceitaTotal = JsonPainel.Dec(d, "ri_receita_total"),
            RiValorPendente = JsonPainel.Dec(d, "ri_valor_pendente"),
            RiNovosNormais = Json.Int(d, "ri_novos_normais"),
            RiNovosDuplicadas = Json.Int(d, "ri_novos_duplicadas"),
            RiNovosEspeciais = Json.Int(d, "ri_novos_especiais"),
            TermosJaCobrados = Json.Int(cob, "termos_ja_cobrados"),
            TermosNovos = Json.Int(cob, "termos_novos"),
            DespesasOperacionais = JsonPainel.Dec(d, "despesas_operacionais"),
            ListaRevisores = JsonPainel.Lista(d, "revisores").Select(RevisorPainel.De).ToList(),
            LivrosSemRevisor = JsonPainel.Lista(d, "livros_sem_revisor").Select(LivroSemRevisor.De).ToList()
        };
    }
}

/// <summary>Uma COBRANÇA feita ao cliente — registro que vai pro livro fiscal dele.</summary>
public sealed class Cobranca
{
    public int Id { get; set; }
    public int TermosCobrados { get; set; }
    public double ValorPorTermo { get; set; }
    public int RiMatriculasCobradas { get; set; }
    public double RiValorPorMatricula { get; set; }
    public double ValorTotal { get; set; }
    public double ValorImposto { get; set; }
    /// <summary>
    /// When this is 0 and ValorTotal is nonzero, Liquido computes total minus imposto and outros
    /// custos. For example, total 100, imposto 6 and outros 2 give 92.
    /// </summary>
    public double ValorLiquido { get; set; }
    public double OutrosCustos { get; set; }
    public string FormaPagamento { get; set; } = "pix";
    /// <summary>
    /// Paga compares against "Pago" exactly and is case-sensitive, so any other status text,
    /// including this default, counts as unpaid.
    /// </summary>
    public string Status { get; set; } = "Pendente";
    public DateTime? PagoEm { get; set; }
    public string Observacao { get; set; } = "";
    public string CriadoPorNome { get; set; } = "";
    public DateTime? CriadaEm { get; set; }

    public bool Paga => Status == "Pago";

    /// <summary>Despesas (Outros custos + Imposto) que saíram do bruto da revisão.</summary>
    public double Despesas => OutrosCustos + ValorImposto;

    /// <summary>Valor recebido de fato: total − despesas (imposto + custos).</summary>
    public double Liquido => ValorLiquido > 0 || ValorTotal == 0 ? ValorLiquido : ValorTotal - Despesas;

    /// <summary>
    /// "forma_pagamento" and "status" fall back to the same defaults as the properties, and
    /// CriadaEm is read from "created_at", which is an English key, unlike the others.
    /// </summary>
    public static Cobranca De(JsonObject c) => new() {
        Id = Json.Int(c, "id"),
        TermosCobrados = Json.Int(c, "termos_cobrados"),
        ValorPorTermo = JsonPainel.Dec(c, "valor_por_termo"),
        RiMatriculasCobradas = Json.Int(c, "ri_matriculas_cobradas"),
        RiValorPorMatricula = JsonPainel.Dec(c, "ri_valor_por_matricula"),
        ValorTotal = JsonPainel.Dec(c, "valor_total"),
        ValorImposto = JsonPainel.Dec(c, "valor_imposto"),
        ValorLiquido = JsonPainel.Dec(c, "valor_liquido"),
        OutrosCustos = JsonPainel.Dec(c, "outros_custos"),
        FormaPagamento = Json.Str(c, "forma_pagamento", "pix"),
        Status = Json.Str(c, "status", "Pendente"),
        PagoEm = JsonPainel.Data(c, "pago_em"),
        Observacao = Json.Str(c, "observacao"),
        CriadoPorNome = Json.Str(c, "criado_por_nome"),
        CriadaEm = JsonPainel.Data(c, "created_at")
    };
}
