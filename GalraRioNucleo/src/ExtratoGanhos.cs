/*
 * Builds a full earnings statement from one JSON object. The balance comes from GanhosCartorio.De,
 * and the statement adds lists of books, receipts and withdrawals, each mapped field by field into
 * its record. All four properties start non-null, so a new instance is usable while empty.
 */
using System.Text.Json.Nodes;

namespace GalraRio.Nucleo;

/// <summary>Extrato completo de ganhos do cartório (saldo + histórico).</summary>
public sealed class ExtratoGanhos
{
    public GanhosCartorio Saldo { get; set; } = new();
    public List<LivroGanho> Livros { get; set; } = [];
    public List<RecebimentoGanho> Recebimentos { get; set; } = [];
    public List<SaqueGanho> Saques { get; set; } = [];

    public static ExtratoGanhos De(JsonObject d)
    {
        var saldo = GanhosCartorio.De(d);
        // Id and name come from the nested "cartorio" object rather than from the top level of d.
        saldo.Id = Json.Int(d["cartorio"], "id");
        saldo.Nome = Json.Str(d["cartorio"], "nome");
        // Each list is read with JsonPainel.Lista under its own key, and each element is passed
        // positionally, so the argument order must follow the record's parameter order. Nullable
        // fields use the OuNull readers, and dates use JsonPainel.Data.
        return new ExtratoGanhos
        {
            Saldo = saldo,
            Livros = JsonPainel.Lista(d, "livros")
                .Select(l => new LivroGanho(
                    Json.Int(l, "id"),
                    Json.Str(l, "numero_livro"),
                    Json.Str(l, "tipo_livro", TiposLivro.Nascimento),
                    Json.StrOuNull(l, "tipo_casamento"),
                    Json.IntOuNull(l, "ano"),
                    Json.Int(l, "revisados"),
                    Json.Int(l, "pagos"),
                    JsonPainel.Dec(l, "valor_pago"),
                    Json.Int(l, "a_receber"),
                    JsonPainel.Dec(l, "valor_a_receber"),
                    JsonPainel.Data(l, "ultima_revisao"))).ToList(),
            Recebimentos = JsonPainel.Lista(d, "recebimentos")
                .Select(r => new RecebimentoGanho(
                    Json.Int(r, "id"),
                    JsonPainel.Dec(r, "valor"),
                    Json.Int(r, "termos"),
                    Json.Int(r, "livros"),
                    JsonPainel.Data(r, "data"))).ToList(),
            Saques = JsonPainel.Lista(d, "saques")
                .Select(x => new SaqueGanho(
                    Json.Int(x, "id"),
                    JsonPainel.Dec(x, "valor"),
                    Json.Int(x, "termos"),
                    Json.Str(x, "status"),
                    Json.StrOuNull(x, "pix_tipo"),
                    Json.StrOuNull(x, "pix_chave"),
                    Json.Str(x, "observacao"),
                    Json.Str(x, "resposta"),
                    JsonPainel.Data(x, "criado_em"),
                    JsonPainel.Data(x, "respondido_em"))).ToList(),
        };
    }
}
