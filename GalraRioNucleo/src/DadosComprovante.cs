/*
 * Maps painel JSON objects into the data holders for the receipt and the billing report, and holds
 * default receiving details. Each static De reads its keys through Json and JsonPainel helpers
 * with explicit fallbacks such as "-", "", 0, "normal" or the birth book type. The lote and
 * cobranca nodes are instead cast straight to JsonObject and passed to their own De parsers. Each
 * holder is built in one pass.
 */
#nullable disable
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GalraRio.Nucleo;

/// <summary>Dados do comprovante (comprovante_pdf.py).</summary>
public sealed class DadosComprovante
{
    public LotePagamento Lote { get; set; } = new();
    /// <summary>
    /// Each tuple is one book line read from "livros". TipoCasamento stays null when StrOuNull
    /// finds no value, while the other text fields fall back to a book type or "-".
    /// </summary>
    public List<(string TipoLivro, string TipoCasamento, string NomeLivro, string AnoRef, int Termos, double ValorPago)> Livros { get; set; } = new();
    /// <summary>
    /// Null means the payload had no "ri" object. Otherwise it holds the matriculation count, unit
    /// price and total, read from ri_matriculas, ri_preco and ri_valor.
    /// </summary>
    public (int qtd, double valorUn, double total)? Ri { get; set; }
    public List<(string Numero, string Tipo)> RiMatriculas { get; set; } = new();
    public CartorioRelatorio Cartorio { get; set; } = new("", "");

    public static DadosComprovante De(JsonObject d)
    {
        // The cast throws InvalidCastException if "lote" is some other kind of JSON node.
        var lote = LotePagamento.De((JsonObject)d["lote"]);
        // The as-cast yields null both for a missing key and for a non-object value, which leaves
        // Ri null below.
        var ri = d["ri"] as JsonObject;
        return new DadosComprovante
        {
            Lote = lote,
            Livros = JsonPainel.Lista(d, "livros")
                .Select(l => (Json.Str(l, "tipo", TiposLivro.Nascimento), Json.StrOuNull(l, "tipo_casamento"),
                    Json.Str(l, "numero", "-"), Json.Str(l, "ano", "-"),
                    Json.Int(l, "termos", 0), JsonPainel.Dec(l, "valor", 0d))).ToList(),
            Ri = ri is null ? null
                : (Json.Int(ri, "ri_matriculas", 0), JsonPainel.Dec(ri, "ri_preco", 0d), JsonPainel.Dec(ri, "ri_valor", 0d)),
            RiMatriculas = JsonPainel.Lista(d, "ri_matriculas")
                .Select(m => (Json.Str(m, "numero", ""), Json.Str(m, "tipo", "normal"))).ToList(),
            Cartorio = new CartorioRelatorio(Json.Str(d["cartorio"], "nome", ""), Json.Str(d["cartorio"], "cns", "")),
        };
    }
}

/// <summary>Dados do relatório de cobrança (relatorio_pdf.py).</summary>
public sealed class DadosRelatorioCobranca
{
    public Cobranca Cobranca { get; set; } = new();
    public List<(string TipoLivro, string TipoCasamento, string NomeLivro, string AnoRef, int Cobrados, int Revisados, int Total)> Livros { get; set; } = new();
    public List<(string numero, string tipo, double valorUn)> RiMatriculas { get; set; } = new();
    public CartorioRelatorio Cartorio { get; set; } = new("", "");
    public System.DateTime? PeriodoInicio { get; set; }
    public System.DateTime? PeriodoFim { get; set; }

    public static DadosRelatorioCobranca De(JsonObject d) => new()
    {
        Cobranca = Cobranca.De((JsonObject)d["cobranca"]),
        Livros = JsonPainel.Lista(d, "livros").Select(l =>
        {
            // Cobrados prefers termos_novos, then revisados, then 0, and Revisados prefers
            // revisados, then that same value. For {termos_novos: 2, revisados: 4} the line gets 2
            // and 4, for {revisados: 5} alone both are 5, and for {termos_novos: 3} alone both are
            // 3.
            var novos = Json.IntOuNull(l, "termos_novos") ?? Json.Int(l, "revisados", 0);
            return (Json.Str(l, "tipo_livro", TiposLivro.Nascimento), Json.StrOuNull(l, "tipo_casamento"),
                Json.Str(l, "numero_livro", "-"), Json.Str(l, "ano", "-"),
                novos, Json.IntOuNull(l, "revisados") ?? novos, Json.Int(l, "total_termos", 0));
        }).ToList(),
        RiMatriculas = JsonPainel.Lista(d, "ri_matriculas")
            .Select(m => (Json.Str(m, "numero_matricula", ""), Json.Str(m, "tipo", "normal"),
                JsonPainel.Dec(m, "valor", 0d))).ToList(),
        PeriodoInicio = JsonPainel.Data(d, "periodo_inicio"),
        PeriodoFim = JsonPainel.Data(d, "periodo_fim"),
        Cartorio = new CartorioRelatorio(Json.Str(d["cartorio"], "nome", ""), Json.Str(d["cartorio"], "cns", "")),
    };
}

/// <summary>Dados de recebimento (tenant + CIAD PIX). Defaults do gerador Python.</summary>
public sealed class DadosRecebimento
{
    /// <summary>
    /// Every property starts with a fixed default, so an instance built without setters still
    /// carries a full set of receiving details. Callers overwrite only what they have.
    /// </summary>
    public string RazaoSocial { get; set; } = "EVVOTRO LTDA";
    public string ChavePix { get; set; } = "00000000000000";
    public string CnpjExibicao { get; set; } = "00.000.000/0000-00";
    public string CidadePix { get; set; } = "SAO LUIS";
    public string Banco { get; set; } = "364 - Efí S.A.";
    public string Agencia { get; set; } = "0001";
    public string Conta { get; set; } = "000000-0";
    public string Contato { get; set; } = "";
    public bool LembreteCogex { get; set; } = true;
}
