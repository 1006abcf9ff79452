/*
 * Turns painel JSON into daily productivity rows for RC and RI work plus a user lookup, then
 * aggregates them. De parses everything once. PorRevisor groups the rows per user into a ranked
 * table, and PorDia yields a gap-free daily series from Inicio to Fim. Both queries read the lists
 * as they are at call time, so changes to Rc, Ri or Usuarios show up on the next call.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GalraRio.Nucleo;

/// <summary>
/// Porte .NET de produtividade.py — séries diárias + quadro por revisor.
/// Leituras do painel.
/// </summary>
public sealed class DadosProdutividade
{
    public DateTime Inicio { get; set; }
    public DateTime Fim { get; set; }
    /// <summary>
    /// The count is inclusive. From the 1st to the 3rd of a month, (Fim - Inicio).Days is 2, so
    /// Dias is 3, and equal bounds give 1.
    /// </summary>
    public int Dias => (Fim - Inicio).Days + 1;

    public List<(int userId, DateTime dia, string tipoLivro, int qtd)> Rc { get; set; } = new();
    public List<(int userId, DateTime dia, int qtd)> Ri { get; set; } = new();
    public Dictionary<int, (string nome, string role)> Usuarios { get; set; } = new();

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form. Any other or missing text yields today's date at
    /// midnight instead of an error.
    /// </summary>
    internal static DateTime Dia(JsonNode o, string k) =>
        DateTime.TryParseExact(Json.Str(o, k, ""), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d : DateTime.Today;

    public static DadosProdutividade De(JsonObject d) => new()
    {
        Inicio = Dia(d, "data_ini"), Fim = Dia(d, "data_fim"),
        Rc = JsonPainel.Lista(d, "rc").Select(r => (Json.Int(r, "user_id", 0), Dia(r, "dia"), Json.Str(r, "tipo_livro", ""), Json.Int(r, "qtd", 0))).ToList(),
        Ri = JsonPainel.Lista(d, "ri").Select(r => (Json.Int(r, "user_id", 0), Dia(r, "dia"), Json.Int(r, "qtd", 0))).ToList(),
        Usuarios = JsonPainel.Lista(d, "usuarios").ToDictionary(u => Json.Int(u, "id", 0), u => (Json.Str(u, "nome", ""), Json.Str(u, "role", ""))),
    };

    public sealed record LinhaRevisor(int UserId, string Nome, string Role,
        int Nascimento, int Casamento, int Obito, int Ri, int DiasAtivos, int MelhorDia)
    {
        public int TotalRc => Nascimento + Casamento + Obito;
        public int Total => TotalRc + Ri;
    }

    /// <summary>Quadro por revisor, ordenado por Total desc.</summary>
    public List<LinhaRevisor> PorRevisor()
    {
        var ids = Rc.Select(r => r.userId).Concat(Ri.Select(r => r.userId)).Distinct();
        return ids.Select(id =>
        {
            var rc = Rc.Where(r => r.userId == id).ToList();
            var ri = Ri.Where(r => r.userId == id).ToList();
            // Merges RC and RI quantities per day. RC rows of 2 and 3 on day A plus an RI row of 4
            // on day B give {A: 5, B: 4}, so DiasAtivos is 2 and MelhorDia is 5. Book types other
            // than the three counted below still add to these day totals.
            var porDia = rc.GroupBy(r => r.dia).ToDictionary(g => g.Key, g => g.Sum(x => x.qtd));
            foreach (var r in ri) porDia[r.dia] = porDia.GetValueOrDefault(r.dia) + r.qtd;
            // Ids with no user entry get a generated name and the REVISOR role.
            var (nome, role) = Usuarios.TryGetValue(id, out var u) ? u : ($"Usuário {id}", "REVISOR");
            return new LinhaRevisor(
                id, nome, role,
                rc.Where(r => r.tipoLivro == TiposLivro.Nascimento).Sum(r => r.qtd),
                rc.Where(r => r.tipoLivro == TiposLivro.Casamento).Sum(r => r.qtd),
                rc.Where(r => r.tipoLivro == TiposLivro.Obito).Sum(r => r.qtd),
                ri.Sum(r => r.qtd),
                porDia.Count,
                porDia.Count > 0 ? porDia.Values.Max() : 0);
        }).OrderByDescending(l => l.Total).ToList();
    }

    /// <summary>Termos por dia no período; userId=null = todos.</summary>
    public List<(DateTime dia, int qtd)> PorDia(int? userId = null)
    {
        var acc = new Dictionary<DateTime, int>();
        foreach (var r in Rc.Where(r => userId == null || r.userId == userId))
            acc[r.dia] = acc.GetValueOrDefault(r.dia) + r.qtd;
        foreach (var r in Ri.Where(r => userId == null || r.userId == userId))
            acc[r.dia] = acc.GetValueOrDefault(r.dia) + r.qtd;
        var saida = new List<(DateTime, int)>();
        // Walks every calendar day of the period and fills in 0 where nothing was recorded. Rows
        // dated outside the period are dropped, and a Fim before Inicio yields an empty list.
        for (var d = Inicio.Date; d <= Fim.Date; d = d.AddDays(1))
            saida.Add((d, acc.GetValueOrDefault(d)));
        return saida;
    }
}

/// <summary>Cartório dos relatórios (Nome/Cns).</summary>
public sealed record CartorioRelatorio(string Nome, string Cns);
