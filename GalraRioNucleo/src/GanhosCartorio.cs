namespace GalraRio.Nucleo;

/// <summary>
/// A soma de um cart&#243;rio como o painel a devolve. S&#243; leitura.
/// </summary>
public sealed class GanhosCartorio
{
  public int Id { get; set; }
  public string Nome { get; set; } = "";
  public string Cns { get; set; } = "";

  /// <summary>Quantos foram revisados.</summary>
  public int Revisados { get; set; }
  public int Nascimento { get; set; }
  public int Casamento { get; set; }
  public int Obito { get; set; }

  /// <summary>Os termos j&#225; pagos ao cart&#243;rio.</summary>
  public int TermosPagos { get; set; }
  public int TermosEmSaque { get; set; }

  /// <summary>Os termos que ainda n&#227;o entram no c&#225;lculo.</summary>
  public int TermosPendentes { get; set; }

  public double PrecoTermo { get; set; }
  public double ValorPago { get; set; }
  public int RiMatriculas { get; set; }
  public double RiPreco { get; set; }
  public double RiPago { get; set; }
  public double RiSaldo { get; set; }
  public double RcSaldo { get; set; }

  /// <summary>O que sobra para ser sacado.</summary>
  public double Saldo { get; set; }

  /// <summary>O valor em saques.</summary>
  public double ValorEmSaque { get; set; }

  public double TotalGanho { get; set; }

  /// <summary>Se o Cofre est&#225; ativo, como o servidor informa.</summary>
  public bool CofreAtivo { get; set; }

  /// <summary>O saque pendente, se o cart&#243;rio tem um.</summary>
  public int? SaquePendenteId { get; set; }
  public DateTime? SaquePendenteEm { get; set; }

  /// <summary>Se o saque pode ser pedido agora.</summary>
  public bool PodeSacar { get; set; }
  public string? Motivo { get; set; }

  /// <summary>L&#234; um cart&#243;rio da resposta do painel.</summary>
  public static GanhosCartorio De(System.Text.Json.Nodes.JsonObject c)
  {
    // May be missing; each count then comes from Json.Int with a missing node.
    var porTipo = c["por_tipo"];
    // Anything that is not an object, null included, counts as no pending withdrawal, and both
    // withdrawal fields stay null.
    var saque = c["saque_pendente"] as System.Text.Json.Nodes.JsonObject;
    return new GanhosCartorio
    {
      Id = Json.Int(c, "id"),
      Nome = Json.Str(c, "nome", ""),
      Cns = Json.Str(c, "cns", ""),
      Revisados = Json.Int(c, "revisados"),
      Nascimento = Json.Int(porTipo, "NASCIMENTO"),
      Casamento = Json.Int(porTipo, "CASAMENTO"),
      Obito = Json.Int(porTipo, "OBITO"),
      TermosPagos = Json.Int(c, "termos_pagos"),
      TermosEmSaque = Json.Int(c, "termos_em_saque"),
      TermosPendentes = Json.Int(c, "termos_pendentes"),
      PrecoTermo = JsonPainel.Dec(c, "preco_termo"),
      ValorPago = JsonPainel.Dec(c, "valor_pago"),
      RiMatriculas = Json.Int(c, "ri_matriculas"),
      RiPreco = JsonPainel.Dec(c, "ri_preco"),
      RiPago = JsonPainel.Dec(c, "ri_pago"),
      RiSaldo = JsonPainel.Dec(c, "ri_saldo"),
      RcSaldo = JsonPainel.Dec(c, "rc_saldo"),
      Saldo = JsonPainel.Dec(c, "saldo"),
      ValorEmSaque = JsonPainel.Dec(c, "valor_em_saque"),
      TotalGanho = JsonPainel.Dec(c, "total_ganho"),
      CofreAtivo = JsonPainel.Bool(c, "cofre_ativo"),
      SaquePendenteId = saque is null ? null : Json.Int(saque, "id"),
      SaquePendenteEm = saque is null ? null : JsonPainel.Data(saque, "criado_em"),
      PodeSacar = JsonPainel.Bool(c, "pode_sacar"),
      Motivo = Json.StrOuNull(c, "motivo")
    };
  }
}

/// <summary>
/// O resumo dos cart&#243;rios e seus totais, como o painel devolve.
/// </summary>
public sealed class ResumoGanhos
{
  public List<GanhosCartorio> Cartorios { get; set; } = new();

  public double Saldo { get; set; }
  public double ValorEmSaque { get; set; }
  public double ValorPago { get; set; }
  public double TotalGanho { get; set; }
  public int Revisados { get; set; }
  public int RiMatriculas { get; set; }
  /// <summary>
  /// Kept at 100 when nothing is read; De passes 100 as the default for a missing saque_minimo.
  /// </summary>
  public double SaqueMinimo { get; set; } = 100;
  public DateTime? GeradoEm { get; set; }

  /// <summary>L&#234; a resposta do painel.</summary>
  public static ResumoGanhos De(System.Text.Json.Nodes.JsonObject d)
  {
    // Totals sit in a separate object from the per-office list and are read from there, not summed
    // from the offices.
    var tot = d["totais"];
    return new ResumoGanhos
    {
      Cartorios = JsonPainel.Lista(d, "cartorios").Select(GanhosCartorio.De).ToList(),
      Saldo = JsonPainel.Dec(tot, "saldo"),
      ValorEmSaque = JsonPainel.Dec(tot, "valor_em_saque"),
      ValorPago = JsonPainel.Dec(tot, "valor_pago"),
      TotalGanho = JsonPainel.Dec(tot, "total_ganho"),
      Revisados = Json.Int(tot, "revisados"),
      RiMatriculas = Json.Int(tot, "ri_matriculas"),
      SaqueMinimo = JsonPainel.Dec(d, "saque_minimo", 100),
      GeradoEm = JsonPainel.Data(d, "gerado_em")
    };
  }
}
