using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalraRio.Nucleo;

/// <summary>Despesas do cliente: manuais + custo rastreado da IA.</summary>
public sealed class DadosDespesas
{
  /// <summary>
  /// Each manual expense is converted by Despesa.De, and this list is kept separately from the
  /// aggregated AI usage in UsoIa.
  /// </summary>
  public List<Despesa> Despesas { get; set; } = new();
  public List<UsoIa> UsoIa { get; set; } = new();

  public double TotalManual { get; set; }
  public int IaChamadas { get; set; }
  public long IaTokensEntrada { get; set; }
  public long IaTokensSaida { get; set; }
  public double IaCustoUsd { get; set; }
  public double IaCustoBrl { get; set; }
  public double Cotacao { get; set; }
  /// <summary>
  /// This adds only the BRL amounts, so IaCustoUsd never enters the total. For example, 100 manual
  /// plus 12.5 of AI gives 112.5.
  /// </summary>
  public double TotalGeral => TotalManual + IaCustoBrl;

  public static DadosDespesas De(JsonObject d)
  {
    // The lines that build the aggregate AI fields all read from this node under "total_ia", not
    // from the root object.
    var resumo = d["total_ia"];
    return new DadosDespesas
    {
      Despesas = JsonPainel.Lista(d, "despesas").Select(Despesa.De).ToList(),
      TotalManual = JsonPainel.Dec(d, "total_manual"),
      UsoIa = JsonPainel.Lista(d, "resumo_ia")
        .Select(r => new UsoIa(
          Json.Str(r, "provedor"),
          Json.Str(r, "modelo"),
          Json.Int(r, "total_chamadas"),
          JsonPainel.Dec(r, "custo_brl"),
          JsonPainel.Dec(r, "preco_input"),
          JsonPainel.Dec(r, "preco_output")))
        .ToList(),
      IaChamadas = Json.Int(resumo, "chamadas"),
      IaTokensEntrada = Json.Long(resumo, "tokens_input"),
      IaTokensSaida = Json.Long(resumo, "tokens_output"),
      IaCustoUsd = JsonPainel.Dec(resumo, "custo_usd"),
      IaCustoBrl = JsonPainel.Dec(resumo, "custo_brl"),
      Cotacao = JsonPainel.Dec(resumo, "cotacao_atual", 5.7),
    };
  }
}

/// <summary>Livro do cartório — espelha o que a API devolve em /api/cartorio/meus-livros.</summary>
public sealed class LivroCartorio
{
  public int Id { get; set; }
  public string NumeroLivro { get; set; } = "";
  public int? Ano { get; set; }
  public string Descricao { get; set; } = "";
  public string TipoLivro { get; set; } = TiposLivro.Nascimento;
  public string? TipoCasamento { get; set; }
  public string Status { get; set; } = "";
  public int TotalTermos { get; set; }
  public int Revisados { get; set; }

  /// <summary>Codificação normalizada — por tipo (A/B/C/D) e número do livro.</summary>
  public string Titulo => TiposLivro.Letra(TipoLivro, TipoCasamento) + "-" + NumeroLivro;
  /// <summary>
  /// This stays between 0 and 1 and is 0 when the book has no entries. For example, 30 of 120 gives
  /// 0.25, and 130 of 120 is capped at 1.
  /// </summary>
  public double Progresso => TotalTermos <= 0 ? 0 : Math.Min(1, (double)Revisados / TotalTermos);
}

/// <summary>Usuário do próprio tenant — o gerente escolhe pra quem mandar livro.</summary>
public sealed record UsuarioPainel(int Id, string Nome, string Email, string Role);

/// <summary>Pagamento de um revisor por um livro.</summary>
public sealed record PagamentoLivro(bool Pago, int TermosPagos, double ValorPago, double ValorPorTermo, DateTime? PagoEm, string Observacao);

/// <summary>
/// O estado da nuvem — o que a API entrega em /api/cartorio/livros-e-atribuicoes.
/// Os IDs vêm como string do JSON (chave de objeto), tratados aqui pra tipo.
/// </summary>
public sealed class LivrosEAtribuicoes
{
  public List<LivroCartorio> Livros { get; set; } = new();

  /// <summary>id do livro → ids dos revisores a que foi atribuído.</summary>
  public Dictionary<int, List<int>> Atribuicoes { get; set; } = new();
  public List<UsuarioPainel> Revisores { get; set; } = new();

  /// <summary>id do livro → (id do usuário → termos que ela marcou).</summary>
  public Dictionary<int, Dictionary<int, int>> PorUsuario { get; set; } = new();

  /// <summary>id do livro → (id do usuário → pagamento). Quanto foi pago a cada revisor.</summary>
  public Dictionary<int, Dictionary<int, PagamentoLivro>> Pagamentos { get; set; } = new();

  /// <summary>
  /// A book or reviewer missing from por_usuario counts as 0, the same as having marked nothing.
  /// </summary>
  public int RevisadosPor(int livroId, int userId)
    => PorUsuario.TryGetValue(livroId, out var mapa) && mapa.TryGetValue(userId, out var n) ? n : 0;

  /// <summary>
  /// This returns null when there is no payment record for that book and reviewer pair.
  /// </summary>
  public PagamentoLivro? PagamentoDe(int livroId, int userId)
    => Pagamentos.TryGetValue(livroId, out var m) && m.TryGetValue(userId, out var p) ? p : null;

  /// <summary>
  /// A known book returns the stored list itself, so changes to it alter Atribuicoes. An unknown
  /// book returns a new empty list that is not stored.
  /// </summary>
  public List<int> RevisoresDo(int livroId)
    => Atribuicoes.TryGetValue(livroId, out var lista) ? lista : new();

  /// <summary>
  /// This scans every assignment, so its cost grows with the number of books.
  /// </summary>
  public List<int> LivrosDe(int userId)
    => Atribuicoes.Where(a => a.Value.Contains(userId)).Select(a => a.Key).ToList();

  public static LivrosEAtribuicoes De(JsonObject d)
  {
    var r = new LivrosEAtribuicoes
    {
      Livros = JsonPainel.Lista(d, "livros").Select(l => new LivroCartorio
      {
        Id = Json.Int(l, "id"),
        NumeroLivro = Json.Str(l, "numero_livro"),
        Ano = Json.IntOuNull(l, "ano"),
        Descricao = Json.Str(l, "descricao"),
        TipoLivro = Json.Str(l, "tipo_livro", TiposLivro.Nascimento),
        TipoCasamento = Json.StrOuNull(l, "tipo_casamento"),
        Status = Json.Str(l, "status"),
        TotalTermos = Json.Int(l, "total_termos"),
        Revisados = Json.Int(l, "revisados"),
      }).ToList(),
      Revisores = JsonPainel.Lista(d, "revisores").Select(u => new UsuarioPainel(
        Json.Int(u, "id"), Json.Str(u, "nome"), Json.Str(u, "email"), Json.Str(u, "role"))).ToList(),
    };

    // Quantos termos cada um marcou (`por_usuario`), pra medir quanto cada revisor fez
    // na hora do pagamento.
    if (d["por_usuario"] is JsonObject quem)
    {
      foreach (var (k, v) in quem)
      {
        // Keys that are not integers and values that are not objects are skipped silently.
        if (!int.TryParse(k, out var livroId) || v is not JsonObject m) continue;
        // Users whose key is not an integer are dropped. A count that cannot be read as an integer
        // becomes 0.
        r.PorUsuario[livroId] = m
          .Where(x => int.TryParse(x.Key, out _))
          .ToDictionary(x => int.Parse(x.Key), x => int.TryParse(x.Value?.ToString(), out var n) ? n : 0);
      }
    }

    if (d["pagamentos"] is JsonObject pag)
    {
      foreach (var (k, v) in pag)
      {
        if (!int.TryParse(k, out var livroId) || v is not JsonObject m) continue;
        // Only user entries that are JSON objects become payments, and anything else is ignored.
        r.Pagamentos[livroId] = m
          .Where(x => int.TryParse(x.Key, out _) && x.Value is JsonObject)
          .ToDictionary(x => int.Parse(x.Key), x => new PagamentoLivro(
            JsonPainel.Bool(x.Value, "pago"),
            Json.Int(x.Value, "termos_pagos"),
            JsonPainel.Dec(x.Value, "valor_pago"),
            JsonPainel.Dec(x.Value, "valor_por_termo"),
            JsonPainel.Data(x.Value, "pago_em"),
            Json.Str(x.Value, "observacao")));
      }
    }

    if (d["atribuicoes"] is JsonObject atr)
    {
      foreach (var (k, v) in atr)
      {
        if (!int.TryParse(k, out var livroId) || v is not JsonArray ids) continue;
        // Ids that cannot be read, and ids of zero or less, are removed, so the list holds only
        // positive ids.
        r.Atribuicoes[livroId] = ids
          .Select(x => int.TryParse(x?.ToString(), out var n) ? n : 0)
          .Where(n => n > 0)
          .ToList();
      }
    }
    return r;
  }
}
