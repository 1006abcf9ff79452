/*
 * Turns admin-panel JSON into financial objects and works out the figures for the finance summary
 * card. DadosFinanceiro.De reads the charge list, the totals nested under "resumo", and the counts
 * and unit prices. Periodo copies that object, keeps only charges created in a date range, and
 * recomputes the totals from those charges when a start date is given. ResumoFinanceiro.Calcular
 * combines those totals with reviewer costs, which come from DadosPainel when one is passed and
 * are otherwise estimated from counts and unit prices. LotePagamento, SolicitacaoSaque and Despesa
 * are each built by a static De from one JSON object; UsoIa only holds values.
 */
using System.Text.Json.Nodes;
using GalraRio.Nucleo;

namespace GalraRio.Nucleo;

/// <summary>Totais financeiros do painel Admin.</summary>
public sealed class DadosFinanceiro
{
    /// <summary>
    /// Source list for RecalcularTotais and Periodo; replacing it does not update the totals until
    /// RecalcularTotais runs.
    /// </summary>
    public List<Cobranca> Cobrancas { get; set; } = [];
    public double TotalValor { get; set; }
    public double TotalImposto { get; set; }
    public double TotalLiquido { get; set; }
    public double TotalOutrosCustos { get; set; }
    public double TotalRecebido { get; set; }
    public double TotalPendente { get; set; }
    /// <summary>
    /// This and the fields below it are read straight from the payload, and neither
    /// RecalcularTotais nor Periodo changes them.
    /// </summary>
    public int TotalRevisados { get; set; }
    public int TermosNovos { get; set; }
    public double CustoRevisoresPago { get; set; }
    public double DespesasOperacionais { get; set; }
    public double PrecoCliente { get; set; }
    public double PrecoRevisor { get; set; }
    /// <summary>
    /// The Ri counts and prices feed the RI revenue and reviewer cost in ResumoFinanceiro.Calcular.
    /// </summary>
    public int RiTotalMatriculas { get; set; }
    public int RiNormais { get; set; }
    public int RiDuplicadas { get; set; }
    public int RiEspeciais { get; set; }
    public double RiReceitaTotal { get; set; }
    public double RiPrecoRevisor { get; set; }

    /// <summary>Custos de cobrança e imposto — para exibição no card.</summary>
    public double DespesasCobrancas => TotalOutrosCustos + TotalImposto;

    /// <summary>
    /// Recalcula todos os totais financeiros de uma lista de cobranças.
    /// Centraliza o acesso aos dados — chamar após filtrar com Where().
    /// </summary>
    public void RecalcularTotais()
    {
        // Overwrites the server totals read by De with sums over the current list. TotalRecebido
        // counts charges whose Paga is true, and TotalPendente counts only those whose Status is
        // exactly "Pendente", so a charge can fall in neither.
        TotalValor        = Cobrancas.Sum(c => c.ValorTotal);
        TotalImposto      = Cobrancas.Sum(c => c.ValorImposto);
        TotalOutrosCustos = Cobrancas.Sum(c => c.OutrosCustos);
        TotalLiquido      = Cobrancas.Sum(c => c.Liquido);
        TotalRecebido     = Cobrancas.Where(c => c.Paga).Sum(c => c.ValorTotal);
        TotalPendente     = Cobrancas.Where(c => c.Status == "Pendente").Sum(c => c.ValorTotal);
    }

    /// <summary>
    /// Filtra cobranças por período de emissão (<paramref name="ini"/> a <paramref name="fim"/>)
    /// e recalcula os totais. Não altera os revisados, IA nem custos operacionais.
    /// </summary>
    public DadosFinanceiro Periodo(DateTime? ini, DateTime? fim)
    {
        // Shallow copy: scalar fields are copied, and Cobrancas is reassigned on the next step, so
        // the original list is untouched, though the Cobranca objects are shared.
        var novo = (DadosFinanceiro)MemberwiseClone();
        // With no ini every charge is kept and fim is ignored. With ini, charges lacking CriadaEm
        // are dropped and both bounds compare dates only, inclusive. fim must be set whenever ini
        // is, because fim!.Value throws otherwise.
        novo.Cobrancas = Cobrancas.Where(x =>
            !ini.HasValue ||
            (x.CriadaEm.HasValue &&
             x.CriadaEm.Value.Date >= ini.Value.Date &&
             x.CriadaEm.Value.Date <= fim!.Value.Date))
            .ToList();
        // Without ini the list is unchanged, so the totals copied from the server stay as they
        // were.
        if (ini.HasValue) novo.RecalcularTotais();
        return novo;
    }

    /// <summary>
    /// Totals come from the nested "resumo" node and everything else from the top level. 0.60, 0.25
    /// and 1.00 are passed as the fallback for the three unit prices.
    /// </summary>
    public static DadosFinanceiro De(JsonObject d)
    {
        var r = d["resumo"];
        return new DadosFinanceiro
        {
            Cobrancas           = JsonPainel.Lista(d, "cobrancas").Select(Cobranca.De).ToList(),
            TotalValor          = JsonPainel.Dec(r, "total_valor"),
            TotalImposto        = JsonPainel.Dec(r, "total_imposto"),
            TotalLiquido        = JsonPainel.Dec(r, "total_liquido"),
            TotalOutrosCustos   = JsonPainel.Dec(r, "total_outros_custos"),
            TotalRecebido       = JsonPainel.Dec(r, "total_recebido"),
            TotalPendente       = JsonPainel.Dec(r, "total_pendente"),
            TotalRevisados      = Json.Int(d, "total_revisados"),
            TermosNovos         = Json.Int(d, "termos_novos"),
            CustoRevisoresPago  = JsonPainel.Dec(d, "custo_revisores_pago"),
            DespesasOperacionais = JsonPainel.Dec(d, "despesas_operacionais"),
            PrecoCliente        = JsonPainel.Dec(d, "preco_cliente", 0.60),
            PrecoRevisor        = JsonPainel.Dec(d, "preco_revisor", 0.25),
            RiTotalMatriculas   = Json.Int(d, "ri_total_matriculas"),
            RiNormais           = Json.Int(d, "ri_normais"),
            RiDuplicadas        = Json.Int(d, "ri_duplicadas"),
            RiEspeciais         = Json.Int(d, "ri_especiais"),
            RiReceitaTotal      = JsonPainel.Dec(d, "ri_receita_total"),
            RiPrecoRevisor      = JsonPainel.Dec(d, "ri_preco_revisor", 1.00),
        };
    }
}

/// <summary>Resumo financeiro consolidado para o card da aba Financeiro.</summary>
public sealed record ResumoFinanceiro(
    double ReceitaEstimada,
    double ReceitaRecebida,
    double ReceitaPendente,
    double ReceitaNaoCobrada,
    double CustoRevisores,
    double CustoPago,
    double CustoPendente,
    double DespesasCobrancas,
    double DespesasOperacionais,
    double LucroEstimado,
    double LucroRealizado)
{
    public static ResumoFinanceiro Calcular(DadosFinanceiro f, DadosPainel? painel)
    {
        // Example: 1000 reviewed × 0.60 = 600, plus RI revenue 200, gives an estimate of 800. With
        // 300 received and 100 pending, 400 is not yet charged. Max clamps this to 0 when charges
        // exceed the estimate.
        double recNorm  = f.TotalRevisados * f.PrecoCliente;
        double recRi    = f.RiReceitaTotal;
        double estFull  = recNorm + recRi;
        double recebida = f.TotalRecebido;
        double pend     = f.TotalPendente;
        double naoCob   = Math.Max(0, estFull - recebida - pend);

        double custoRev; double cRevPago; double cRevPend;
        // When a panel is given, its CustoRevisores tuple supplies total, paid and pending cost,
        // and the unit prices here are not used.
        if (painel is not null)
        {
            (custoRev, cRevPago, cRevPend) = painel.CustoRevisores();
        }
        else
        {
            // Example: 1000 × 0.25 = 250, plus 50 registrations × 1.00 = 50, gives 300. With 120
            // paid, 180 is pending, and pending never goes below 0.
            custoRev = f.TotalRevisados * f.PrecoRevisor + f.RiTotalMatriculas * f.RiPrecoRevisor;
            cRevPago = f.CustoRevisoresPago;
            cRevPend = Math.Max(0, custoRev - cRevPago);
        }

        // Tax plus other costs of the charges currently in the list, so a Periodo filter changes
        // it.
        double custoCob = f.DespesasCobrancas;
        double custoOp  = f.DespesasOperacionais;

        // Estimated profit pairs estimated revenue with total reviewer cost; realized profit pairs
        // received revenue with paid cost. Both subtract the same charge and operating expenses.
        // Example: 800 − 300 − 20 − 30 = 450 estimated.
        return new ResumoFinanceiro(
            ReceitaEstimada:    estFull,
            ReceitaRecebida:    recebida,
            ReceitaPendente:    pend,
            ReceitaNaoCobrada:  naoCob,
            CustoRevisores:     custoRev,
            CustoPago:          cRevPago,
            CustoPendente:      cRevPend,
            DespesasCobrancas:  custoCob,
            DespesasOperacionais: custoOp,
            LucroEstimado:      estFull  - custoRev - custoCob - custoOp,
            LucroRealizado:     recebida - cRevPago - custoCob - custoOp);
    }
}

/// <summary>Pagamento em lote — registro de pagamentos mensais aos revisores.</summary>
public sealed class LotePagamento
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string UserNome { get; set; } = "";
    public string UserRole { get; set; } = "REVISOR";
    public double ValorTotal { get; set; }
    public double ValorPorTermo { get; set; }
    public int QtdTermos { get; set; }
    public int QtdLivros { get; set; }
    public string CriadoPorNome { get; set; } = "";
    public DateTime? CriadoEm { get; set; }
    /// <summary>
    /// Filled by De only with the JSON objects found under "detalhes".
    /// </summary>
    public List<JsonObject> Detalhes { get; set; } = [];

    public static LotePagamento De(JsonObject l)
    {
        // "detalhes" may be a JSON array or a string holding serialized JSON. Any other kind, a
        // parse error or a non-array result leaves the list empty, because the catch swallows the
        // error.
        var detalhes = new List<JsonObject>();
        try
        {
            var arrRaw = l["detalhes"];
            var arr = arrRaw as JsonArray
                   ?? (arrRaw?.GetValueKind() == System.Text.Json.JsonValueKind.String
                       ? JsonNode.Parse(arrRaw.GetValue<string>()) as JsonArray
                       : null);
            // Items that are not objects are dropped. DeepClone detaches each object from the
            // source tree so it can be kept or attached elsewhere.
            if (arr is not null)
                detalhes = arr.OfType<JsonObject>().Select(o => (JsonObject)o.DeepClone()).ToList();
        }
        catch { }
        return new LotePagamento
        {
            Id           = Json.Int(l, "id"),
            UserId       = Json.Int(l, "user_id"),
            UserNome     = Json.Str(l, "user_nome"),
            UserRole     = Json.Str(l, "user_role", "REVISOR"),
            ValorTotal   = JsonPainel.Dec(l, "valor_total"),
            ValorPorTermo = JsonPainel.Dec(l, "valor_por_termo"),
            QtdTermos    = Json.Int(l, "qtd_termos"),
            QtdLivros    = Json.Int(l, "qtd_livros"),
            CriadoPorNome = Json.Str(l, "criado_por_nome"),
            CriadoEm     = JsonPainel.Data(l, "created_at"),
            Detalhes     = detalhes,
        };
    }
}

/// <summary>Solicitação de saque de um revisor.</summary>
public sealed class SolicitacaoSaque
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string UserNome { get; set; } = "";
    public string UserRole { get; set; } = "REVISOR";
    public double Valor { get; set; }
    public double ValorPorTermo { get; set; }
    public int QtdTermos { get; set; }
    public string? PixTipo { get; set; }
    public string? PixChave { get; set; }
    public string Status { get; set; } = "Pendente";
    public string ObservacaoSolicitante { get; set; } = "";
    public string ObservacaoMaster { get; set; } = "";
    public DateTime? AprovadoEm { get; set; }
    public string AprovadoPorNome { get; set; } = "";
    public DateTime? CriadoEm { get; set; }

    /// <summary>
    /// Exact, case-sensitive match, the same test RecalcularTotais uses for pending charges.
    /// </summary>
    public bool Pendente => Status == "Pendente";

    /// <summary>
    /// Status receives "Pendente" as its fallback, so a request without a status counts as pending.
    /// The Pix fields go through StrOuNull rather than Str.
    /// </summary>
    public static SolicitacaoSaque De(JsonObject s) => new()
    {
        Id                    = Json.Int(s, "id"),
        UserId                = Json.Int(s, "user_id"),
        UserNome              = Json.Str(s, "user_nome"),
        UserRole              = Json.Str(s, "user_role", "REVISOR"),
        Valor                 = JsonPainel.Dec(s, "valor"),
        ValorPorTermo         = JsonPainel.Dec(s, "valor_por_termo"),
        QtdTermos             = Json.Int(s, "qtd_termos"),
        PixTipo               = Json.StrOuNull(s, "pix_tipo"),
        PixChave              = Json.StrOuNull(s, "pix_chave"),
        Status                = Json.Str(s, "status", "Pendente"),
        ObservacaoSolicitante = Json.Str(s, "observacao_solicitante"),
        ObservacaoMaster      = Json.Str(s, "observacao_master"),
        AprovadoEm            = JsonPainel.Data(s, "aprovado_em"),
        AprovadoPorNome       = Json.Str(s, "aprovado_por_nome"),
        CriadoEm              = JsonPainel.Data(s, "created_at"),
    };
}

/// <summary>Despesa operacional com categoria e data.</summary>
public sealed class Despesa
{
    /// <summary>Categorias disponíveis: Value=código interno, Label=rótulo exibido.</summary>
    public static readonly (string Value, string Label)[] Categorias =
    [
        ("IA_API",        "IA / API"),
        ("INFRAESTRUTURA","Infraestrutura"),
        ("SOFTWARE",      "Software"),
        ("PESSOAL",       "Pessoal"),
        ("BOLETO",        "Boleto"),
        ("OUTROS",        "Outros"),
    ];

    public int Id { get; set; }
    public string Categoria { get; set; } = "OUTROS";
    public string Descricao { get; set; } = "";
    public double Valor { get; set; }
    public DateTime? CriadaEm { get; set; }

    /// <summary>
    /// When no category matches, FirstOrDefault returns a default tuple whose Label is null, so the
    /// raw code is shown; for example, "MARKETING" displays as "MARKETING".
    /// </summary>
    public string NomeCategoria =>
        Categorias.FirstOrDefault(c => c.Value == Categoria).Label ?? Categoria;

    /// <summary>
    /// Categoria receives "OUTROS" as its fallback, which maps to the label "Outros".
    /// </summary>
    public static Despesa De(JsonObject d) => new()
    {
        Id        = Json.Int(d, "id"),
        Categoria = Json.Str(d, "categoria", "OUTROS"),
        Descricao = Json.Str(d, "descricao"),
        Valor     = JsonPainel.Dec(d, "valor"),
        CriadaEm  = JsonPainel.Data(d, "created_at"),
    };
}

/// <summary>Uso acumulado de IA — chamadas e custo em BRL.</summary>
public sealed record UsoIa(
    string Provedor,
    string Modelo,
    int Chamadas,
    double CustoBrl,
    double PrecoInput,
    double PrecoOutput);
