// Stand-in for the Vênus server (NOT the real server), used for development and tests of the
// GalraRio client. Earnings routes (PROTOCOL §3.D): summary, statement per cartório and the Pix
// withdrawal request of the logged-in user, computed from the reviews, payments and withdrawals held.
using System.Globalization;
using System.Text.Json.Nodes;

namespace VenusServidor;

public static class RotasGanhos
{
    public static readonly string[] TiposPix = ["CPF", "CNPJ", "EMAIL", "TELEFONE", "ALEATORIA"];

    /// <summary>As rotas de ganhos e, junto (mesma área), as da carga XML (RotasCarga.cs).</summary>
    public static void MapearGanhos(this WebApplication app, Estado e)
    {
        app.MapearCarga(e);

        // GET api/ganhos?acao=resumo | acao=extrato&cartorio_id=N
        app.MapGet("/api/ganhos", (HttpContext ctx) =>
        {
            var acao = ctx.Request.Query["acao"].ToString();
            lock (e.Trava)
            {
                var u = e.Autenticar(ctx);
                if (acao == "resumo") return Apoio.Json(Resumo(e, u));
                if (acao == "extrato")
                    return Apoio.Json(Extrato(e, u, e.ExigirCartorio(u, Apoio.Query(ctx.Request, "cartorio_id"))));
                throw Apoio.Falha(400, "acao_invalida", $"Ação de ganhos desconhecida: {acao}.");
            }
        });

        // POST api/ganhos?acao=saque&cartorio_id=N {"action":"solicitar","pix_tipo","pix_chave","observacao"}
        app.MapPost("/api/ganhos", async (HttpContext ctx) =>
        {
            var corpo = await Apoio.CorpoAsync(ctx.Request);
            var acao = ctx.Request.Query["acao"].ToString();
            lock (e.Trava)
            {
                var u = e.Autenticar(ctx);
                if (acao != "saque" || Apoio.Str(corpo, "action") != "solicitar")
                    throw Apoio.Falha(400, "acao_invalida", $"Ação de ganhos desconhecida: {acao}.");
                var c = e.ExigirCartorio(u, Apoio.Query(ctx.Request, "cartorio_id"));
                var tipo = Apoio.Str(corpo, "pix_tipo").Trim().ToUpperInvariant();
                var chave = Apoio.Str(corpo, "pix_chave").Trim();
                if (!TiposPix.Contains(tipo)) throw Apoio.Falha(400, "dados_invalidos", "Escolha o tipo da chave Pix.");
                if (chave.Length == 0) throw Apoio.Falha(400, "dados_invalidos", "Informe a chave Pix.");
                var g = Calcular(e, u, c);
                if (g.Pendente is not null)
                    throw Apoio.Falha(409, "saque_pendente", "Já existe um saque aguardando aprovação neste cartório.");
                if (g.Saldo <= 0 || g.Saldo < c.SaqueMinimo)
                    throw Apoio.Falha(422, "saldo_insuficiente", Motivo(g, c)!);
                var s = new Saque
                {
                    Id = e.NovoId("saque"), CartorioId = c.Id, UsuarioId = u.Id, Valor = g.Saldo, ValorPorTermo = g.Preco,
                    QtdTermos = g.TermosPendentes, PixTipo = tipo, PixChave = chave,
                    ObservacaoSolicitante = Apoio.Str(corpo, "observacao").Trim(), CriadoEm = DateTime.Now,
                };
                e.Saques.Add(s);
                e.Salvar();
                return Apoio.Json(new JsonObject { ["ok"] = true, ["id"] = s.Id, ["valor"] = s.Valor });
            }
        });
    }

    /// <summary>Os números de um usuário num cartório (dentro do lock).</summary>
    private sealed record Ganhos(
        List<(Livro Livro, Termo Termo)> Revisados, List<Pagamento> Pagamentos, List<Saque> Saques, Saque? Pendente,
        decimal Preco, decimal RiPreco, int TermosPagos, decimal ValorPago, decimal RiPago, int TermosEmSaque,
        decimal ValorEmSaque, int TermosPendentes, decimal RcSaldo, decimal Saldo);

    /// <summary>
    /// Preço pelo papel no cartório (MASTER/ADMIN: valor_master; os outros: valor_revisor);
    /// saldo = revisados × preço − pago − em saque pendente. Não há matrículas de RI: os campos ri_* vão zerados.
    /// </summary>
    private static Ganhos Calcular(Estado e, Usuario u, Cartorio c)
    {
        var admin = u.AdminEm(c.Id);
        var preco = admin ? c.Precos.ValorMaster : c.Precos.ValorRevisor;
        var riPreco = admin ? c.Precos.RiValorMaster : c.Precos.RiValorRevisor;
        var livros = e.Livros.Where(l => l.CartorioId == c.Id).ToList();
        var revisados = livros.SelectMany(l => l.Termos.Where(t => t.Revisado && t.RevisadoPor == u.Id).Select(t => (l, t))).ToList();
        var pagamentos = e.Pagamentos.Where(p => p.UsuarioId == u.Id && livros.Any(l => l.Id == p.LivroId)).ToList();
        var saques = e.Saques.Where(s => s.UsuarioId == u.Id && s.CartorioId == c.Id).OrderByDescending(s => s.CriadoEm).ToList();
        var pendente = saques.FirstOrDefault(s => s.Status == "Pendente");
        var riPago = e.Lotes.Where(x => x.UsuarioId == u.Id && x.CartorioId == c.Id)
            .SelectMany(x => x.Detalhes.OfType<JsonObject>()).Where(d => Apoio.Str(d, "tipo") == "RI_MATRICULAS")
            .Sum(d => decimal.TryParse(Apoio.Str(d, "valor"), CultureInfo.InvariantCulture, out var v) ? v : 0);
        var termosPagos = pagamentos.Sum(p => p.TermosPagos);
        var valorPago = pagamentos.Sum(p => p.ValorPago);
        var termosEmSaque = pendente?.QtdTermos ?? 0;
        var valorEmSaque = pendente?.Valor ?? 0;
        var rcSaldo = Math.Max(0, Math.Round(revisados.Count * preco - valorPago - valorEmSaque, 2));
        return new Ganhos(revisados, pagamentos, saques, pendente, preco, riPreco, termosPagos, valorPago, riPago,
            termosEmSaque, valorEmSaque, Math.Max(0, revisados.Count - termosPagos - termosEmSaque), rcSaldo, rcSaldo);
    }

    private static string? Motivo(Ganhos g, Cartorio c) =>
        g.Pendente is not null ? "Já existe um saque aguardando aprovação neste cartório."
        : g.Saldo <= 0 ? "Sem saldo para sacar neste cartório."
        : g.Saldo < c.SaqueMinimo ? $"O saque mínimo neste cartório é de {Reais(c.SaqueMinimo)}; o saldo é de {Reais(g.Saldo)}."
        : null;

    private static string Reais(decimal v) => "R$ " + v.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>Um item de cartorios[] do resumo (e a raiz do extrato).</summary>
    private static JsonObject Item(Cartorio c, Ganhos g)
    {
        int PorTipo(string tipo) => g.Revisados.Count(r => r.Livro.TipoLivro == tipo);
        var motivo = Motivo(g, c);
        return new JsonObject
        {
            ["id"] = c.Id, ["nome"] = c.Nome, ["cns"] = c.Cns,
            ["revisados"] = g.Revisados.Count,
            ["por_tipo"] = new JsonObject
            {
                ["NASCIMENTO"] = PorTipo("NASCIMENTO"), ["CASAMENTO"] = PorTipo("CASAMENTO"), ["OBITO"] = PorTipo("OBITO"),
            },
            ["termos_pagos"] = g.TermosPagos, ["termos_em_saque"] = g.TermosEmSaque, ["termos_pendentes"] = g.TermosPendentes,
            ["preco_termo"] = g.Preco, ["valor_pago"] = g.ValorPago,
            ["ri_matriculas"] = 0, ["ri_preco"] = g.RiPreco, ["ri_pago"] = g.RiPago, ["ri_saldo"] = 0m,
            ["rc_saldo"] = g.RcSaldo, ["saldo"] = g.Saldo, ["valor_em_saque"] = g.ValorEmSaque,
            ["total_ganho"] = g.ValorPago + g.RiPago + g.ValorEmSaque + g.Saldo,
            ["cofre_ativo"] = c.Precos.CofreAtivo,
            ["saque_pendente"] = g.Pendente is { } p ? new JsonObject { ["id"] = p.Id, ["criado_em"] = Apoio.Data(p.CriadoEm) } : null,
            ["pode_sacar"] = motivo is null,
            ["motivo"] = motivo,
        };
    }

    /// <summary>Os cartórios do usuário em que ele tem revisões, pagamentos ou saques.</summary>
    private static JsonObject Resumo(Estado e, Usuario u)
    {
        var itens = e.CartoriosDe(u).Select(c => (C: c, G: Calcular(e, u, c)))
            .Where(x => x.G.Revisados.Count > 0 || x.G.Pagamentos.Count > 0 || x.G.Saques.Count > 0).ToList();
        var lista = itens.Select(x => Item(x.C, x.G)).ToList();
        decimal Soma(string chave) => lista.Sum(o => o[chave]!.GetValue<decimal>());
        return new JsonObject
        {
            ["cartorios"] = new JsonArray(lista.Cast<JsonNode>().ToArray()),
            ["totais"] = new JsonObject
            {
                ["saldo"] = Soma("saldo"), ["valor_em_saque"] = Soma("valor_em_saque"), ["valor_pago"] = Soma("valor_pago"),
                ["total_ganho"] = Soma("total_ganho"), ["revisados"] = itens.Sum(x => x.G.Revisados.Count), ["ri_matriculas"] = 0,
            },
            // Um número só para todos: o menor dos cartórios listados (o de cada um vai no motivo).
            ["saque_minimo"] = itens.Count > 0 ? itens.Min(x => x.C.SaqueMinimo) : 100m,
            ["gerado_em"] = Apoio.Data(DateTime.Now),
        };
    }

    private static JsonObject Extrato(Estado e, Usuario u, Cartorio c)
    {
        var g = Calcular(e, u, c);
        var o = Item(c, g);
        o["cartorio"] = new JsonObject { ["id"] = c.Id, ["nome"] = c.Nome };
        var livros = new JsonArray();
        foreach (var grupo in g.Revisados.GroupBy(r => r.Livro))
        {
            var l = grupo.Key;
            var pago = g.Pagamentos.FirstOrDefault(p => p.LivroId == l.Id);
            var aReceber = Math.Max(0, grupo.Count() - (pago?.TermosPagos ?? 0));
            livros.Add(new JsonObject
            {
                ["id"] = l.Id, ["numero_livro"] = l.NumeroLivro, ["tipo_livro"] = l.TipoLivro, ["tipo_casamento"] = l.TipoCasamento,
                ["ano"] = l.Ano, ["revisados"] = grupo.Count(), ["pagos"] = pago?.TermosPagos ?? 0,
                ["valor_pago"] = pago?.ValorPago ?? 0m, ["a_receber"] = aReceber, ["valor_a_receber"] = aReceber * g.Preco,
                ["ultima_revisao"] = Apoio.Data(grupo.Max(r => r.Termo.RevisadoEm)),
            });
        }
        o["livros"] = livros;
        o["recebimentos"] = new JsonArray(e.Lotes.Where(x => x.UsuarioId == u.Id && x.CartorioId == c.Id)
            .OrderByDescending(x => x.CriadoEm).Select(x => (JsonNode)new JsonObject
            {
                ["id"] = x.Id, ["valor"] = x.ValorTotal, ["termos"] = x.QtdTermos, ["livros"] = x.QtdLivros,
                ["data"] = Apoio.Data(x.CriadoEm),
            }).ToArray());
        o["saques"] = new JsonArray(g.Saques.Select(s => (JsonNode)new JsonObject
        {
            ["id"] = s.Id, ["valor"] = s.Valor, ["termos"] = s.QtdTermos, ["status"] = s.Status,
            ["pix_tipo"] = s.PixTipo, ["pix_chave"] = s.PixChave, ["observacao"] = s.ObservacaoSolicitante,
            ["resposta"] = s.ObservacaoMaster, ["criado_em"] = Apoio.Data(s.CriadoEm), ["respondido_em"] = Apoio.Data(s.AprovadoEm),
        }).ToArray());
        return o;
    }
}
