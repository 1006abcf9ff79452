/*
 * Reads panel JSON fields leniently, accepting numbers and booleans that may arrive as text, and
 * returning defaults instead of throwing.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalraRio.Nucleo;

/// <summary>Leitura tolerante dos campos que o painel devolve (números e booleanos podem vir como texto).</summary>
public static class JsonPainel
{
    public static double Dec(JsonNode? o, string chave, double padrao = 0)
    {
        var texto = Json.StrOuNull(o, chave);
        // Parsed with invariant culture and `NumberStyles.Float`, so "1.5" gives 1.5, while "1,5"
        // fails and returns `padrao`.
        if (texto == null || !double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out var valor))
        {
            return padrao;
        }
        return valor;
    }

    public static bool Bool(JsonNode? o, string chave)
    {
        var no = o?[chave];
        if (no == null)
        {
            return false;
        }

        switch (no.GetValueKind())
        {
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Number:
                // Any nonzero number is true, e.g. 2 gives true and 0 gives false.
                return Dec(o, chave, 0) != 0;
            case JsonValueKind.String:
                var texto = Json.Str(o, chave, "");
                // Only exact "1" or "true" count; "True" or "sim" give false.
                return texto == "1" || texto == "true";
            default:
                return false;
        }
    }

    public static DateTime? Data(JsonNode? o, string chave)
    {
        if (!DateTime.TryParse(Json.StrOuNull(o, chave), CultureInfo.InvariantCulture, DateTimeStyles.None, out var data))
        {
            return null;
        }
        return data;
    }

    /// <summary>
    /// A missing or non-array field gives an empty sequence, and non-object elements are skipped.
    /// </summary>
    public static IEnumerable<JsonObject> Lista(JsonNode? o, string chave) =>
        (o?[chave] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();
}
