// Stand-in for the Vênus server (NOT the real server), used for development and tests of the
// GalraRio client. Panel routes (PROTOCOL §3.B): api/painel/{api}?cartorio_id=…, for MASTER/ADMIN.
// Every answer is computed from the state: the reviews of the review routes (who reviewed each
// term and when), payments, batches, charges, expenses, AI usage and withdrawals.
// The voice service is NOT rebuilt: "voz" only records the messages in the state (a plain stand-in).
using System.Globalization;
using System.Text.Json.Nodes;

namespace VenusServidor;

/// <summary>Uma voz do serviço de voz (stand-in: a lista vem da semente).</summary>
public sealed class Voz
{
    public string VoiceId { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>Um aviso por voz "enviado" (o stand-in só o guarda).</summary>
public sealed class MensagemVoz
{
    public int CartorioId { get; set; }
    /// <summary>Null = para todos os revisores do cartório.</summary>
    public int? UsuarioId { get; set; }
    public string Tipo { get; set; } = "";
    public string Mensagem { get; set; } = "";
    public string VozId { get; set; } = "";
    public int EnviadoPor { get; set; }
    public DateTime Em { get; set; }
}

public sealed partial class Estado
{
    public List<Voz> Vozes { get; set; } = new();
    public List<MensagemVoz> MensagensVoz { get; set; } = new();
}

public static class RotasPainel
{
    private static readonly string[] Categorias = ["IA_API", "INFRAESTRUTURA", "SOFTWARE", "PESSOAL", "BOLETO", "OUTROS"];

    public static void MapearPainel(this WebApplication app, Estado e)
    {
        app.MapGet("/api/painel/{api}", (HttpContext ctx, string api) =>
        {
            var q = ctx.Request.Query;
            lock (e.Trava)
            {
                var (u, c) = Admin(e, ctx);
                return Apoio.Json(api switch
                {
                    "painel" => Painel(e, c),
                    "cobrancas" => Cobrancas(e, c, Dia(q["data_ini"]), Dia(q["data_fim"])),
                    "despesas" => Despesas(e, c),
                    "lotes" => new JsonObject { ["lotes"] = new JsonArray(e.Lotes.Where(x => x.CartorioId == c.Id)
                        .OrderByDescending(x => x.Id).Select(x => (JsonNode)LoteJson(e, c, x)).ToArray()) },
                    "saques" => new JsonObject { ["solicitacoes"] = new JsonArray(e.Saques.Where(x => x.CartorioId == c.Id)
                        .OrderByDescending(x => x.Id).Select(x => (JsonNode)SaqueJson(e, c, x)).ToArray()) },
                    "app" => q["acao"].ToString() switch
                    {
                        "livros" => LivrosEAtribuicoes(e, c),
                        "relatorio_lote" => RelatorioLote(e, c, Apoio.Query(ctx.Request, "id")),
                        "relatorio_cobranca" => RelatorioCobranca(e, c, Apoio.Query(ctx.Request, "id")),
                        "produtividade" => Produtividade(e, c, Dia(q["data_ini"]), Dia(q["data_fim"])),
                        var a => throw Apoio.Falha(400, "acao_desconhecida", $"Ação desconhecida: {a}."),
                    },
                    "config" => new JsonObject
                    {
                        ["key"] = q["key"].ToString(),
                        ["value"] = c.Config.TryGetValue(q["key"].ToString(), out var v) ? v : "",
                    },
                    "voz" when q["action"] == "vozes" => new JsonObject
                    {
                        ["vozes"] = new JsonArray(e.Vozes.Select(x => (JsonNode)new JsonObject { ["voice_id"] = x.VoiceId, ["name"] = x.Name }).ToArray()),
                    },
                    "ri_resync" => Ri(e, c, q["action"].ToString()),
                    _ => throw Apoio.Falha(404, "rota_inexistente", $"O stand-in do Vênus não conhece GET painel/{api}."),
                });
            }
        });

        app.MapPost("/api/painel/{api}", async (HttpContext ctx, string api) =>
        {
            var corpo = await Apoio.CorpoAsync(ctx.Request);
            lock (e.Trava)
            {
                var (u, c) = Admin(e, ctx);
                JsonObject r = api switch
                {
                    "precos" => SalvarPrecos(c, corpo),
                    "despesas" => AcaoDespesa(e, c, corpo),
                    "livro_revisores" => AtribuirRevisores(e, c, corpo),
                    "lotes" => ExcluirLote(e, c, corpo),
                    "pagamento" => GravarPagamento(e, c, corpo),
                    "app" when Apoio.Str(corpo, "acao") == "pagar_lote" => PagarLote(e, c, u, corpo),
                    "saques" => AcaoSaque(e, c, u, corpo),
                    "cobrancas" => AcaoCobranca(e, c, u, corpo),
                    "voz" => AcaoVoz(e, c, u, corpo),
                    "ri_migrar" => Ri(e, c, "migrar"),
                    _ => throw Apoio.Falha(404, "rota_inexistente", $"O stand-in do Vênus não conhece POST painel/{api}."),
                };
                e.Salvar();
                return Apoio.Json(r);
            }
        });
    }

    // ------------------------------------------------------------------ quem pede, leitura

    /// <summary>O painel é de MASTER (global) ou ADMIN do cartório; os outros papéis: 403 sem_permissao.</summary>
    private static (Usuario, Cartorio) Admin(Estado e, HttpContext ctx)
    {
        var u = e.Autenticar(ctx);
        var c = e.ExigirCartorio(u, Apoio.Query(ctx.Request, "cartorio_id"));
        Apoio.ExigirAdmin(u, c, "O painel do cartório é só para administradores.");
        return (u, c);
    }

    private static decimal Dec(JsonNode? o, string chave, decimal padrao = 0) =>
        decimal.TryParse(Apoio.StrOuNull(o, chave), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : padrao;

    /// <summary>Uma data yyyy-MM-dd da query; vazia = sem limite; malformada = 400.</summary>
    private static DateTime? Dia(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null
        : DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d
        : throw Apoio.Falha(400, "dados_invalidos", $"Data inválida: {s} (use aaaa-mm-dd).");

    private static string Papel(Usuario u, Cartorio c) => u.PapelEm(c.Id) ?? "REVISOR";

    private static decimal PrecoTermo(Precos p, string papel) => papel is "MASTER" or "ADMIN" ? p.ValorMaster : p.ValorRevisor;

    // ------------------------------------------------------------------ contas a partir das revisões

    private static List<Livro> LivrosDe(Estado e, Cartorio c) => e.Livros.Where(l => l.CartorioId == c.Id).OrderBy(l => l.Id).ToList();

    private static int Revisados(Livro l) => l.Termos.Count(t => t.Revisado);

    private static int RevisadosPor(Livro l, int usuario) => l.Termos.Count(t => t.Revisado && t.RevisadoPor == usuario);

    private static int Pct(Livro l) => l.Termos.Count == 0 ? 0 : (int)Math.Round(100.0 * Revisados(l) / l.Termos.Count);

    private static Pagamento? PagamentoDe(Estado e, int livro, int usuario) =>
        e.Pagamentos.FirstOrDefault(p => p.LivroId == livro && p.UsuarioId == usuario);

    /// <summary>Termos revisados que nenhuma cobrança cobriu, os mais antigos primeiro.</summary>
    private static List<Termo> TermosNovos(Estado e, Cartorio c)
    {
        var cobrados = e.Cobrancas.Where(x => x.CartorioId == c.Id).SelectMany(x => x.Termos).ToHashSet();
        return LivrosDe(e, c).SelectMany(l => l.Termos).Where(t => t.Revisado && !cobrados.Contains(t.Id))
            .OrderBy(t => t.RevisadoEm ?? DateTime.MinValue).ThenBy(t => t.Id).ToList();
    }

    private static bool SemRevisor(Livro l) => l.Revisores.Count == 0 && !l.Termos.Any(t => t.Revisado && t.RevisadoPor is not null);

    /// <summary>Os livros de um revisor: atribuídos, com termos revisados por ele ou com pagamento a ele.</summary>
    private static List<Livro> LivrosDoRevisor(Estado e, Cartorio c, int usuario) =>
        LivrosDe(e, c).Where(l => l.Revisores.Contains(usuario) || RevisadosPor(l, usuario) > 0
                                  || PagamentoDe(e, l.Id, usuario) is { TermosPagos: > 0 }).ToList();

    /// <summary>Quem aparece no painel: quem tem livro atribuído, revisou ou recebeu neste cartório.</summary>
    private static List<Usuario> RevisoresDoPainel(Estado e, Cartorio c) =>
        e.Usuarios.Where(u => LivrosDoRevisor(e, c, u.Id).Count > 0).ToList();

    /// <summary>Os usuários do cartório (e os MASTER globais): quem pode receber livros.</summary>
    private static List<Usuario> UsuariosDe(Estado e, Cartorio c) => e.Usuarios.Where(u => u.PapelEm(c.Id) is not null).ToList();

    private static decimal DespesasOperacionais(Estado e, Cartorio c) =>
        e.Despesas.Where(d => d.CartorioId == c.Id).Sum(d => d.Valor) + e.UsoIa.Where(x => x.CartorioId == c.Id).Sum(x => x.CustoBrl);

    private static JsonObject PrecosJson(Precos p) => new()
    {
        ["valor_cliente"] = p.ValorCliente, ["valor_revisor"] = p.ValorRevisor, ["valor_master"] = p.ValorMaster,
        ["imposto_pct"] = p.ImpostoPct, ["custo_boleto"] = p.CustoBoleto, ["cofre_ativo"] = p.CofreAtivo,
        ["ri_valor_cliente"] = p.RiValorCliente, ["ri_valor_cliente_duplicada"] = p.RiValorClienteDuplicada,
        ["ri_valor_cliente_especial"] = p.RiValorClienteEspecial, ["ri_valor_revisor"] = p.RiValorRevisor,
        ["ri_valor_master"] = p.RiValorMaster, ["ri_cofre_ativo"] = p.RiCofreAtivo,
    };

    private static JsonObject LivroJson(Livro l) => new()
    {
        ["id"] = l.Id, ["numero_livro"] = l.NumeroLivro, ["ano"] = l.Ano, ["tipo_livro"] = l.TipoLivro,
        ["tipo_casamento"] = l.TipoCasamento, ["status"] = l.Status, ["total_termos"] = l.Termos.Count,
        ["total_revisados"] = Revisados(l), ["pct_revisado"] = Pct(l),
    };

    // ------------------------------------------------------------------ B.1 painel

    private static JsonObject Painel(Estado e, Cartorio c)
    {
        var livros = LivrosDe(e, c);
        var revisores = new JsonArray();
        int revisados = 0, pagos = 0, pendentes = 0, comLivros = 0;
        foreach (var u in RevisoresDoPainel(e, c))
        {
            var papel = Papel(u, c);
            var seus = new JsonArray();
            int total = 0, livrosPagos = 0, livrosPendentes = 0;
            foreach (var l in LivrosDoRevisor(e, c, u.Id))
            {
                var rev = RevisadosPor(l, u.Id);
                var pg = PagamentoDe(e, l.Id, u.Id);
                var termosPagos = pg?.TermosPagos ?? 0;
                var pendente = Math.Max(0, rev - termosPagos);
                total += rev;
                if (pg is { Pago: true } && termosPagos >= rev) livrosPagos++;
                if (pendente > 0) livrosPendentes++;
                var j = LivroJson(l);
                j["revisados_revisor"] = rev;
                j["pago"] = pg?.Pago ?? false;
                j["termos_pagos"] = termosPagos;
                j["valor_pago"] = pg?.ValorPago ?? 0;
                j["valor_por_termo"] = pg?.ValorPorTermo ?? 0;
                j["pendente_pgto"] = pendente;
                j["pago_em"] = Apoio.Data(pg?.PagoEm);
                j["observacao"] = pg?.Observacao ?? "";
                seus.Add(j);
            }
            revisados += total; pagos += livrosPagos; pendentes += livrosPendentes;
            if (seus.Count > 0) comLivros++;
            revisores.Add(new JsonObject
            {
                ["id"] = u.Id, ["nome"] = u.Nome, ["email"] = u.Email, ["role"] = papel,
                ["total_revisados"] = total, ["total_livros"] = seus.Count, ["livros_pagos"] = livrosPagos,
                ["livros_pendentes"] = livrosPendentes, ["ri_matriculas"] = 0, ["ri_valor_pago"] = 0, ["livros"] = seus,
            });
        }
        var sem = livros.Where(SemRevisor).ToList();
        var novos = TermosNovos(e, c).Count;
        return new JsonObject
        {
            ["precos"] = PrecosJson(c.Precos),
            ["stats"] = new JsonObject
            {
                ["revisores"] = comLivros, ["atribuidos"] = livros.Count - sem.Count, ["revisados"] = revisados,
                ["pagos"] = pagos, ["pendentes"] = pendentes, ["sem_revisor"] = sem.Count,
                ["total_revisados_geral"] = livros.Sum(Revisados),
            },
            // O stand-in não tem livros de Registro de Imóveis: as contagens de RI são zero.
            ["ri_stats"] = new JsonObject { ["total_matriculas"] = 0, ["normais"] = 0, ["duplicadas"] = 0, ["especiais"] = 0 },
            ["ri_novos"] = 0, ["ri_ja_cobradas"] = 0, ["ri_receita_total"] = 0, ["ri_valor_pendente"] = 0,
            ["ri_novos_normais"] = 0, ["ri_novos_duplicadas"] = 0, ["ri_novos_especiais"] = 0,
            ["cobrancas"] = new JsonObject { ["termos_ja_cobrados"] = livros.Sum(Revisados) - novos, ["termos_novos"] = novos },
            ["despesas_operacionais"] = DespesasOperacionais(e, c),
            ["revisores"] = revisores,
            ["livros_sem_revisor"] = new JsonArray(sem.Select(l => (JsonNode)LivroJson(l)).ToArray()),
        };
    }

    // ------------------------------------------------------------------ B.5 / B.6 livros e atribuições

    private static JsonObject LivrosEAtribuicoes(Estado e, Cartorio c)
    {
        var livros = LivrosDe(e, c);
        JsonObject PorLivro(Func<Livro, JsonNode?> f)
        {
            var o = new JsonObject();
            foreach (var l in livros) if (f(l) is { } v) o[l.Id.ToString(CultureInfo.InvariantCulture)] = v;
            return o;
        }
        return new JsonObject
        {
            ["livros"] = new JsonArray(livros.Select(l => (JsonNode)new JsonObject
            {
                ["id"] = l.Id, ["numero_livro"] = l.NumeroLivro, ["ano"] = l.Ano, ["descricao"] = l.Descricao,
                ["tipo_livro"] = l.TipoLivro, ["tipo_casamento"] = l.TipoCasamento, ["status"] = l.Status,
                ["total_termos"] = l.Termos.Count, ["revisados"] = Revisados(l),
            }).ToArray()),
            ["revisores"] = new JsonArray(UsuariosDe(e, c).Select(u => (JsonNode)new JsonObject
            {
                ["id"] = u.Id, ["nome"] = u.Nome, ["email"] = u.Email, ["role"] = Papel(u, c),
            }).ToArray()),
            ["por_usuario"] = PorLivro(l =>
            {
                var o = new JsonObject();
                foreach (var g in l.Termos.Where(t => t.Revisado && t.RevisadoPor is not null).GroupBy(t => t.RevisadoPor!.Value))
                    o[g.Key.ToString(CultureInfo.InvariantCulture)] = g.Count();
                return o.Count > 0 ? o : null;
            }),
            ["pagamentos"] = PorLivro(l =>
            {
                var o = new JsonObject();
                foreach (var p in e.Pagamentos.Where(p => p.LivroId == l.Id))
                    o[p.UsuarioId.ToString(CultureInfo.InvariantCulture)] = new JsonObject
                    {
                        ["pago"] = p.Pago, ["termos_pagos"] = p.TermosPagos, ["valor_pago"] = p.ValorPago,
                        ["valor_por_termo"] = p.ValorPorTermo, ["pago_em"] = Apoio.Data(p.PagoEm), ["observacao"] = p.Observacao,
                    };
                return o.Count > 0 ? o : null;
            }),
            ["atribuicoes"] = PorLivro(l => new JsonArray(l.Revisores.Select(x => (JsonNode)x).ToArray())),
        };
    }

    private static JsonObject AtribuirRevisores(Estado e, Cartorio c, JsonObject corpo)
    {
        var l = e.ExigirLivro(c, Apoio.Int(corpo, "livro_id"));
        var ids = (corpo["user_ids"] as JsonArray ?? throw Apoio.Falha(400, "dados_invalidos", "Informe user_ids (uma lista)."))
            .Select(x => Apoio.ParaInt(Apoio.Texto(x)) ?? 0).Distinct().ToList();
        foreach (var id in ids)
            if (e.AcharUsuario(id) is not { } u || u.PapelEm(c.Id) is null)
                throw Apoio.Falha(422, "usuario_invalido", $"O usuário {id} não faz parte deste cartório.");
        l.Revisores = ids;
        return new JsonObject { ["ok"] = true, ["livro_id"] = l.Id, ["user_ids"] = new JsonArray(ids.Select(x => (JsonNode)x).ToArray()) };
    }

    // ------------------------------------------------------------------ B.7–B.10 pagamentos, lotes, saques

    private static JsonObject LoteJson(Estado e, Cartorio c, Lote x) => new()
    {
        ["id"] = x.Id, ["user_id"] = x.UsuarioId, ["user_nome"] = e.NomeUsuario(x.UsuarioId),
        ["user_role"] = e.AcharUsuario(x.UsuarioId) is { } u ? Papel(u, c) : "REVISOR",
        ["valor_total"] = x.ValorTotal, ["valor_por_termo"] = x.ValorPorTermo, ["qtd_termos"] = x.QtdTermos,
        ["qtd_livros"] = x.QtdLivros, ["criado_por_nome"] = e.NomeUsuario(x.CriadoPor), ["created_at"] = Apoio.Data(x.CriadoEm),
        ["detalhes"] = x.Detalhes.DeepClone(),
    };

    private static JsonObject SaqueJson(Estado e, Cartorio c, Saque s) => new()
    {
        ["id"] = s.Id, ["user_id"] = s.UsuarioId, ["user_nome"] = e.NomeUsuario(s.UsuarioId),
        ["user_role"] = e.AcharUsuario(s.UsuarioId) is { } u ? Papel(u, c) : "REVISOR",
        ["valor"] = s.Valor, ["valor_por_termo"] = s.ValorPorTermo, ["qtd_termos"] = s.QtdTermos,
        ["pix_tipo"] = s.PixTipo, ["pix_chave"] = s.PixChave, ["status"] = s.Status,
        ["observacao_solicitante"] = s.ObservacaoSolicitante, ["observacao_master"] = s.ObservacaoMaster,
        ["aprovado_em"] = Apoio.Data(s.AprovadoEm), ["aprovado_por_nome"] = e.NomeUsuario(s.AprovadoPor),
        ["created_at"] = Apoio.Data(s.CriadoEm), ["lote_id"] = s.LoteId,
    };

    /// <summary>
    /// Paga os termos pendentes de cada livro pedido (até o limite do item, se houver) e cria o lote.
    /// Nada a pagar em nenhum livro = 409 nada_a_pagar.
    /// </summary>
    private static Lote Pagar(Estado e, Cartorio c, Usuario pagador, Usuario revisor, IEnumerable<(Livro Livro, int? Termos)> itens,
        decimal preco, string observacao)
    {
        var agora = DateTime.Now;
        var detalhes = new JsonArray();
        int qtd = 0;
        decimal total = 0;
        foreach (var (l, limite) in itens)
        {
            var pg = PagamentoDe(e, l.Id, revisor.Id);
            var n = Math.Min(RevisadosPor(l, revisor.Id) - (pg?.TermosPagos ?? 0), limite ?? int.MaxValue);
            if (n <= 0) continue;
            if (pg is null) e.Pagamentos.Add(pg = new Pagamento { LivroId = l.Id, UsuarioId = revisor.Id });
            var valor = Math.Round(n * preco, 2);
            pg.TermosPagos += n;
            pg.ValorPago += valor;
            pg.ValorPorTermo = preco;
            pg.Pago = true;
            pg.PagoEm = agora;
            if (observacao.Length > 0) pg.Observacao = observacao;
            detalhes.Add(new JsonObject
            {
                ["livro_id"] = l.Id, ["numero_livro"] = l.NumeroLivro, ["tipo_livro"] = l.TipoLivro,
                ["tipo_casamento"] = l.TipoCasamento, ["ano"] = l.Ano, ["termos"] = n, ["valor"] = valor,
            });
            qtd += n;
            total += valor;
        }
        if (detalhes.Count == 0)
            throw Apoio.Falha(409, "nada_a_pagar", $"{revisor.Nome} não tem termos a pagar nos livros escolhidos.");
        var lote = new Lote
        {
            Id = e.NovoId("lote"), CartorioId = c.Id, UsuarioId = revisor.Id, ValorTotal = total, ValorPorTermo = preco,
            QtdTermos = qtd, QtdLivros = detalhes.Count, CriadoPor = pagador.Id, CriadoEm = agora, Detalhes = detalhes,
        };
        e.Lotes.Add(lote);
        return lote;
    }

    private static Usuario RevisorDoCartorio(Estado e, Cartorio c, int id) =>
        e.AcharUsuario(id) is { } u && u.PapelEm(c.Id) is not null ? u
        : throw Apoio.Falha(404, "usuario_inexistente", "Revisor não encontrado neste cartório.");

    /// <summary>B.9: app acao=pagar_lote.</summary>
    private static JsonObject PagarLote(Estado e, Cartorio c, Usuario u, JsonObject corpo)
    {
        var revisor = RevisorDoCartorio(e, c, Apoio.Int(corpo, "user_id"));
        var itens = (corpo["itens"] as JsonArray ?? new JsonArray()).Select(i => (e.ExigirLivro(c, Apoio.Int(i, "livro_id")), Apoio.IntOuNull(i, "termos"))).ToList();
        var lote = Pagar(e, c, u, revisor, itens, PrecoTermo(c.Precos, Papel(revisor, c)), Apoio.Str(corpo, "observacao").Trim());
        return new JsonObject { ["ok"] = true, ["lote_id"] = lote.Id };
    }

    /// <summary>B.8: grava (ou desfaz) o pagamento de um revisor num livro.</summary>
    private static JsonObject GravarPagamento(Estado e, Cartorio c, JsonObject corpo)
    {
        var l = e.ExigirLivro(c, Apoio.Int(corpo, "livro_id"));
        var revisor = RevisorDoCartorio(e, c, Apoio.Int(corpo, "user_id"));
        var termos = Apoio.Int(corpo, "termos_pagos");
        if (termos < 0) throw Apoio.Falha(400, "dados_invalidos", "termos_pagos não pode ser negativo.");
        var pg = PagamentoDe(e, l.Id, revisor.Id);
        if (pg is null) e.Pagamentos.Add(pg = new Pagamento { LivroId = l.Id, UsuarioId = revisor.Id });
        pg.Pago = Apoio.Bool(corpo, "pago");
        pg.TermosPagos = termos;
        pg.ValorPago = Dec(corpo, "valor_pago");
        pg.ValorPorTermo = Dec(corpo, "valor_por_termo");
        pg.Observacao = Apoio.Str(corpo, "observacao");
        pg.PagoEm = pg.Pago ? DateTime.Now : null;
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>Só apaga o registro do lote (e o comprovante): os pagamentos dos livros continuam.</summary>
    private static JsonObject ExcluirLote(Estado e, Cartorio c, JsonObject corpo)
    {
        if (Apoio.Str(corpo, "action") != "excluir") throw Apoio.Falha(400, "acao_desconhecida", "Ação desconhecida para lotes.");
        var id = Apoio.Int(corpo, "id");
        if (e.Lotes.RemoveAll(x => x.Id == id && x.CartorioId == c.Id) == 0)
            throw Apoio.Falha(404, "lote_inexistente", $"O lote {id} não existe (ou já foi excluído).");
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>B.10: aprovar paga os termos pendentes do revisor (até os do pedido) num lote; rejeitar guarda o motivo.</summary>
    private static JsonObject AcaoSaque(Estado e, Cartorio c, Usuario u, JsonObject corpo)
    {
        var id = Apoio.Int(corpo, "id");
        var s = e.Saques.FirstOrDefault(x => x.Id == id && x.CartorioId == c.Id)
                ?? throw Apoio.Falha(404, "saque_inexistente", "Pedido de saque não encontrado.");
        if (s.Status != "Pendente")
            throw Apoio.Falha(409, "saque_processado", $"Este pedido já foi {s.Status.ToLowerInvariant()} por {e.NomeUsuario(s.AprovadoPor)}.");
        var obs = Apoio.Str(corpo, "observacao").Trim();
        var resposta = new JsonObject { ["ok"] = true };
        switch (Apoio.Str(corpo, "action"))
        {
            case "aprovar":
                var revisor = RevisorDoCartorio(e, c, s.UsuarioId);
                var restam = s.QtdTermos > 0 ? s.QtdTermos : int.MaxValue;
                var itens = new List<(Livro, int?)>();
                foreach (var l in LivrosDoRevisor(e, c, revisor.Id))
                {
                    var n = Math.Min(restam, RevisadosPor(l, revisor.Id) - (PagamentoDe(e, l.Id, revisor.Id)?.TermosPagos ?? 0));
                    if (n <= 0) continue;
                    itens.Add((l, n));
                    restam -= n;
                }
                var preco = s.ValorPorTermo > 0 ? s.ValorPorTermo : PrecoTermo(c.Precos, Papel(revisor, c));
                var lote = Pagar(e, c, u, revisor, itens, preco, obs);
                s.Status = "Aprovado";
                s.LoteId = lote.Id;
                resposta["lote_id"] = lote.Id;
                break;
            case "rejeitar":
                if (obs.Length == 0) throw Apoio.Falha(400, "dados_invalidos", "Informe o motivo da rejeição.");
                s.Status = "Rejeitado";
                break;
            default:
                throw Apoio.Falha(400, "acao_desconhecida", "Ação desconhecida para saques.");
        }
        s.ObservacaoMaster = obs;
        s.AprovadoEm = DateTime.Now;
        s.AprovadoPor = u.Id;
        return resposta;
    }

    // ------------------------------------------------------------------ B.2 / B.3 cobranças

    private static JsonObject CobrancaJson(Estado e, Cobranca x) => new()
    {
        ["id"] = x.Id, ["termos_cobrados"] = x.TermosCobrados, ["valor_por_termo"] = x.ValorPorTermo,
        ["ri_matriculas_cobradas"] = x.RiMatriculasCobradas, ["ri_valor_por_matricula"] = x.RiValorPorMatricula,
        ["valor_total"] = x.ValorTotal, ["valor_imposto"] = x.ValorImposto, ["valor_liquido"] = x.ValorLiquido,
        ["outros_custos"] = x.OutrosCustos, ["forma_pagamento"] = x.FormaPagamento, ["status"] = x.Status,
        ["pago_em"] = Apoio.Data(x.PagoEm), ["observacao"] = x.Observacao, ["criado_por_nome"] = e.NomeUsuario(x.CriadoPor),
        ["created_at"] = Apoio.Data(x.CriadoEm),
    };

    private static JsonObject Cobrancas(Estado e, Cartorio c, DateTime? ini, DateTime? fim)
    {
        var lista = e.Cobrancas.Where(x => x.CartorioId == c.Id && (ini is null || x.CriadoEm.Date >= ini)
                                           && (fim is null || x.CriadoEm.Date <= fim)).OrderByDescending(x => x.Id).ToList();
        var livros = LivrosDe(e, c);
        return new JsonObject
        {
            ["cobrancas"] = new JsonArray(lista.Select(x => (JsonNode)CobrancaJson(e, x)).ToArray()),
            ["resumo"] = new JsonObject
            {
                ["total_valor"] = lista.Sum(x => x.ValorTotal), ["total_imposto"] = lista.Sum(x => x.ValorImposto),
                ["total_liquido"] = lista.Sum(x => x.ValorLiquido), ["total_outros_custos"] = lista.Sum(x => x.OutrosCustos),
                ["total_recebido"] = lista.Where(x => x.Status == "Pago").Sum(x => x.ValorTotal),
                ["total_pendente"] = lista.Where(x => x.Status == "Pendente").Sum(x => x.ValorTotal),
            },
            ["total_revisados"] = livros.Sum(Revisados),
            ["termos_novos"] = TermosNovos(e, c).Count,
            ["custo_revisores_pago"] = e.Pagamentos.Where(p => livros.Any(l => l.Id == p.LivroId)).Sum(p => p.ValorPago),
            ["despesas_operacionais"] = DespesasOperacionais(e, c),
            ["preco_cliente"] = c.Precos.ValorCliente, ["preco_revisor"] = c.Precos.ValorRevisor,
            ["ri_total_matriculas"] = 0, ["ri_normais"] = 0, ["ri_duplicadas"] = 0, ["ri_especiais"] = 0,
            ["ri_receita_total"] = 0, ["ri_preco_revisor"] = c.Precos.RiValorRevisor,
        };
    }

    private static void Liquido(Cobranca x) => x.ValorLiquido = x.ValorTotal - x.OutrosCustos - x.ValorImposto;

    private static JsonObject AcaoCobranca(Estado e, Cartorio c, Usuario u, JsonObject corpo)
    {
        var acao = Apoio.Str(corpo, "action");
        if (acao == "criar")
        {
            var termos = Apoio.Int(corpo, "termos_cobrados");
            var vpt = Dec(corpo, "valor_por_termo");
            var ri = Apoio.Int(corpo, "ri_matriculas_cobradas");
            var outros = Dec(corpo, "outros_custos");
            var forma = Apoio.Str(corpo, "forma_pagamento", "pix");
            if (termos < 0 || vpt < 0 || ri < 0 || outros < 0 || forma is not ("pix" or "boleto"))
                throw Apoio.Falha(400, "dados_invalidos", "Confira os valores da cobrança.");
            if (termos == 0 && ri == 0) throw Apoio.Falha(400, "nada_a_cobrar", "Informe quantos termos cobrar.");
            if (ri > 0) throw Apoio.Falha(409, "sem_matriculas", "Não há matrículas de Registro de Imóveis a cobrar.");
            var novos = TermosNovos(e, c);
            if (termos > novos.Count)
                throw Apoio.Falha(409, "termos_insuficientes", $"Só há {novos.Count} termo(s) revisado(s) ainda não cobrado(s).");
            var x = new Cobranca
            {
                Id = e.NovoId("cobranca"), CartorioId = c.Id, TermosCobrados = termos, ValorPorTermo = vpt,
                RiValorPorMatricula = Dec(corpo, "ri_valor_por_matricula"), ValorTotal = Math.Round(termos * vpt, 2),
                OutrosCustos = outros, FormaPagamento = forma, Observacao = Apoio.Str(corpo, "observacao").Trim(),
                CriadoPor = u.Id, CriadoEm = DateTime.Now, Termos = novos.Take(termos).Select(t => t.Id).ToList(),
            };
            x.ValorImposto = Math.Round(x.ValorTotal * Dec(corpo, "imposto_pct") / 100, 2);
            Liquido(x);
            e.Cobrancas.Add(x);
            return new JsonObject { ["ok"] = true, ["id"] = x.Id };
        }
        var id = Apoio.Int(corpo, "id");
        var cob = e.Cobrancas.FirstOrDefault(x => x.Id == id && x.CartorioId == c.Id)
                  ?? throw Apoio.Falha(404, "cobranca_inexistente", $"A cobrança {id} não existe (ou foi excluída).");
        switch (acao)
        {
            case "pagar":
                if (cob.Status == "Pago") throw Apoio.Falha(409, "cobranca_recebida", $"A cobrança {id} já está recebida.");
                cob.Status = "Pago";
                cob.PagoEm = DateTime.Now;
                if (Apoio.Str(corpo, "observacao").Trim() is { Length: > 0 } obs) cob.Observacao = obs;
                break;
            case "desfazer_pagamento":
                if (cob.Status != "Pago") throw Apoio.Falha(409, "cobranca_em_aberto", $"A cobrança {id} não está recebida.");
                cob.Status = "Pendente";
                cob.PagoEm = null;
                break;
            case "excluir":
                e.Cobrancas.Remove(cob);
                break;
            case "atualizar_despesas":
                var v = Dec(corpo, "outros_custos", -1);
                if (v < 0) throw Apoio.Falha(400, "dados_invalidos", "Confira o valor das despesas.");
                cob.OutrosCustos = v;
                Liquido(cob);
                break;
            default:
                throw Apoio.Falha(400, "acao_desconhecida", "Ação desconhecida para cobranças.");
        }
        return new JsonObject { ["ok"] = true };
    }

    // ------------------------------------------------------------------ B.4 despesas e uso de IA

    private static JsonObject Despesas(Estado e, Cartorio c)
    {
        var manuais = e.Despesas.Where(d => d.CartorioId == c.Id).OrderByDescending(d => d.CriadoEm).ToList();
        var uso = e.UsoIa.Where(x => x.CartorioId == c.Id).ToList();
        var usd = uso.Sum(x => x.CustoUsd);
        return new JsonObject
        {
            ["despesas"] = new JsonArray(manuais.Select(d => (JsonNode)new JsonObject
            {
                ["id"] = d.Id, ["categoria"] = d.Categoria, ["descricao"] = d.Descricao, ["valor"] = d.Valor,
                ["created_at"] = Apoio.Data(d.CriadoEm),
            }).ToArray()),
            ["total_manual"] = manuais.Sum(d => d.Valor),
            ["resumo_ia"] = new JsonArray(uso.GroupBy(x => (x.Provedor, x.Modelo)).Select(g => (JsonNode)new JsonObject
            {
                ["provedor"] = g.Key.Provedor, ["modelo"] = g.Key.Modelo, ["total_chamadas"] = g.Sum(x => x.Chamadas),
                ["custo_brl"] = g.Sum(x => x.CustoBrl),
            }).ToArray()),
            ["total_ia"] = new JsonObject
            {
                ["chamadas"] = uso.Sum(x => x.Chamadas), ["tokens_input"] = uso.Sum(x => x.TokensInput),
                ["tokens_output"] = uso.Sum(x => x.TokensOutput), ["custo_usd"] = usd, ["custo_brl"] = uso.Sum(x => x.CustoBrl),
                // A cotação do uso mais recente (sem uso: nada; o cliente fica com a sua padrão).
                ["cotacao_atual"] = uso.Where(x => x.CustoUsd > 0).OrderBy(x => x.Em).LastOrDefault() is { } ult
                    ? Math.Round(ult.CustoBrl / ult.CustoUsd, 4) : null,
            },
        };
    }

    private static JsonObject AcaoDespesa(Estado e, Cartorio c, JsonObject corpo)
    {
        switch (Apoio.Str(corpo, "action"))
        {
            case "criar":
                var categoria = Apoio.Str(corpo, "categoria");
                var descricao = Apoio.Str(corpo, "descricao").Trim();
                var valor = Dec(corpo, "valor");
                if (!Categorias.Contains(categoria) || descricao.Length == 0 || valor <= 0)
                    throw Apoio.Falha(400, "dados_invalidos", "Informe a categoria, a descrição e um valor maior que zero.");
                var d = new Despesa
                {
                    Id = e.NovoId("despesa"), CartorioId = c.Id, Categoria = categoria, Descricao = descricao, Valor = valor,
                    CriadoEm = DateTime.Now,
                };
                e.Despesas.Add(d);
                return new JsonObject { ["ok"] = true, ["id"] = d.Id };
            case "excluir":
                var id = Apoio.Int(corpo, "id");
                if (e.Despesas.RemoveAll(x => x.Id == id && x.CartorioId == c.Id) == 0)
                    throw Apoio.Falha(404, "despesa_inexistente", $"A despesa {id} não existe (ou já foi excluída).");
                return new JsonObject { ["ok"] = true };
            default:
                throw Apoio.Falha(400, "acao_desconhecida", "Ação desconhecida para despesas.");
        }
    }

    // ------------------------------------------------------------------ B.11 preços

    private static JsonObject SalvarPrecos(Cartorio c, JsonObject corpo)
    {
        var p = c.Precos;
        var novo = new Precos
        {
            ValorCliente = Dec(corpo, "valor_cliente", p.ValorCliente), ValorRevisor = Dec(corpo, "valor_revisor", p.ValorRevisor),
            ValorMaster = Dec(corpo, "valor_master", p.ValorMaster), ImpostoPct = Dec(corpo, "imposto_pct", p.ImpostoPct),
            CustoBoleto = Dec(corpo, "custo_boleto", p.CustoBoleto),
            CofreAtivo = corpo.ContainsKey("cofre_ativo") ? Apoio.Bool(corpo, "cofre_ativo") : p.CofreAtivo,
            RiValorCliente = Dec(corpo, "ri_valor_cliente", p.RiValorCliente),
            RiValorClienteDuplicada = Dec(corpo, "ri_valor_cliente_duplicada", p.RiValorClienteDuplicada),
            RiValorClienteEspecial = Dec(corpo, "ri_valor_cliente_especial", p.RiValorClienteEspecial),
            RiValorRevisor = Dec(corpo, "ri_valor_revisor", p.RiValorRevisor), RiValorMaster = Dec(corpo, "ri_valor_master", p.RiValorMaster),
            RiCofreAtivo = corpo.ContainsKey("ri_cofre_ativo") ? Apoio.Bool(corpo, "ri_cofre_ativo") : p.RiCofreAtivo,
        };
        if (new[] { novo.ValorCliente, novo.ValorRevisor, novo.ValorMaster, novo.ImpostoPct, novo.CustoBoleto, novo.RiValorCliente,
                    novo.RiValorClienteDuplicada, novo.RiValorClienteEspecial, novo.RiValorRevisor, novo.RiValorMaster }.Any(v => v < 0))
            throw Apoio.Falha(400, "dados_invalidos", "Os valores não podem ser negativos.");
        c.Precos = novo;
        return new JsonObject { ["ok"] = true, ["precos"] = PrecosJson(novo) };
    }

    // ------------------------------------------------------------------ B.12–B.14 relatórios

    private static JsonObject CartorioJson(Cartorio c) => new() { ["nome"] = c.Nome, ["cns"] = c.Cns };

    private static JsonObject RelatorioLote(Estado e, Cartorio c, int id)
    {
        var lote = e.Lotes.FirstOrDefault(x => x.Id == id && x.CartorioId == c.Id)
                   ?? throw Apoio.Falha(404, "lote_inexistente", $"O lote {id} não existe (ou foi excluído).");
        return new JsonObject
        {
            ["lote"] = LoteJson(e, c, lote),
            ["livros"] = new JsonArray(lote.Detalhes.OfType<JsonObject>().Where(d => Apoio.Str(d, "tipo") != "RI_MATRICULAS")
                .Select(d => (JsonNode)new JsonObject
                {
                    ["tipo"] = Apoio.Str(d, "tipo_livro"), ["tipo_casamento"] = Apoio.StrOuNull(d, "tipo_casamento"),
                    ["numero"] = Apoio.Str(d, "numero_livro"), ["ano"] = Apoio.Str(d, "ano", "-"),
                    ["termos"] = Apoio.Int(d, "termos"), ["valor"] = Dec(d, "valor"),
                }).ToArray()),
            ["ri"] = null,
            ["ri_matriculas"] = new JsonArray(),
            ["cartorio"] = CartorioJson(c),
        };
    }

    private static JsonObject RelatorioCobranca(Estado e, Cartorio c, int id)
    {
        var cob = e.Cobrancas.FirstOrDefault(x => x.Id == id && x.CartorioId == c.Id)
                  ?? throw Apoio.Falha(404, "cobranca_inexistente", $"A cobrança {id} não existe (ou foi excluída).");
        var termos = cob.Termos.ToHashSet();
        var cobertos = LivrosDe(e, c).Select(l => (Livro: l, Termos: l.Termos.Where(t => termos.Contains(t.Id)).ToList()))
            .Where(x => x.Termos.Count > 0).ToList();
        var datas = cobertos.SelectMany(x => x.Termos).Select(t => t.RevisadoEm).OfType<DateTime>().ToList();
        return new JsonObject
        {
            ["cobranca"] = CobrancaJson(e, cob),
            ["livros"] = new JsonArray(cobertos.Select(x => (JsonNode)new JsonObject
            {
                ["tipo_livro"] = x.Livro.TipoLivro, ["tipo_casamento"] = x.Livro.TipoCasamento, ["numero_livro"] = x.Livro.NumeroLivro,
                ["ano"] = x.Livro.Ano?.ToString(CultureInfo.InvariantCulture) ?? "-", ["termos_novos"] = x.Termos.Count,
                ["revisados"] = Revisados(x.Livro), ["total_termos"] = x.Livro.Termos.Count,
            }).ToArray()),
            ["ri_matriculas"] = new JsonArray(),
            ["periodo_inicio"] = Apoio.Data(datas.Count > 0 ? datas.Min() : null),
            ["periodo_fim"] = Apoio.Data(datas.Count > 0 ? datas.Max() : null),
            ["cartorio"] = CartorioJson(c),
        };
    }

    /// <summary>B.14: revisões por revisor, dia e tipo de livro no período (datas inclusivas).</summary>
    private static JsonObject Produtividade(Estado e, Cartorio c, DateTime? ini, DateTime? fim)
    {
        if (ini is null || fim is null) throw Apoio.Falha(400, "dados_invalidos", "Informe data_ini e data_fim.");
        if (fim < ini) throw Apoio.Falha(400, "dados_invalidos", "A data final é anterior à inicial.");
        var linhas = LivrosDe(e, c)
            .SelectMany(l => l.Termos.Where(t => t.Revisado && t.RevisadoPor is not null && t.RevisadoEm?.Date >= ini && t.RevisadoEm?.Date <= fim)
                .Select(t => (Usuario: t.RevisadoPor!.Value, Dia: t.RevisadoEm!.Value.Date, l.TipoLivro)))
            .GroupBy(x => x).OrderBy(g => g.Key.Dia).ToList();
        var usuarios = RevisoresDoPainel(e, c).Select(u => u.Id).Concat(linhas.Select(g => g.Key.Usuario)).Distinct()
            .Select(e.AcharUsuario).OfType<Usuario>();
        return new JsonObject
        {
            ["data_ini"] = ini.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["data_fim"] = fim.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["rc"] = new JsonArray(linhas.Select(g => (JsonNode)new JsonObject
            {
                ["user_id"] = g.Key.Usuario, ["dia"] = g.Key.Dia.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["tipo_livro"] = g.Key.TipoLivro, ["qtd"] = g.Count(),
            }).ToArray()),
            ["ri"] = new JsonArray(),
            ["usuarios"] = new JsonArray(usuarios.Select(u => (JsonNode)new JsonObject
            {
                ["id"] = u.Id, ["nome"] = u.Nome, ["role"] = Papel(u, c),
            }).ToArray()),
        };
    }

    // ------------------------------------------------------------------ B.15 ferramentas do RI

    /// <summary>
    /// O stand-in não guarda livros de Registro de Imóveis: as ferramentas contam o que há (nenhuma
    /// matrícula) e dizem isso; os números vêm do estado.
    /// </summary>
    private static JsonObject Ri(Estado e, Cartorio c, string acao)
    {
        var livros = LivrosDe(e, c);
        var revisados = livros.Sum(Revisados);
        var revisores = RevisoresDoPainel(e, c).Count;
        return acao switch
        {
            "diagnostico" => new JsonObject
            {
                ["success"] = true,
                ["message"] = $"{livros.Count} livro(s) de Registro Civil e nenhum de Registro de Imóveis neste cartório: não há matrículas a contar.",
                ["livros_rc"] = livros.Count, ["termos_revisados_rc"] = revisados, ["livros_ri"] = 0, ["matriculas"] = 0,
                ["revisores"] = revisores,
            },
            "resync" => new JsonObject
            {
                ["success"] = true, ["message"] = $"Recontagem feita: 0 matrícula(s) para {revisores} revisor(es).",
                ["matriculas_contadas"] = 0, ["revisores_atualizados"] = revisores,
            },
            "migrar" => new JsonObject
            {
                ["success"] = true, ["message"] = "Nada a migrar: não há registros antigos de Registro de Imóveis.",
                ["livros_migrados"] = 0, ["registros_migrados"] = 0,
            },
            _ => throw Apoio.Falha(400, "acao_desconhecida", $"Ação desconhecida: {acao}."),
        };
    }

    // ------------------------------------------------------------------ B.16 voz (stand-in)

    private static JsonObject AcaoVoz(Estado e, Cartorio c, Usuario u, JsonObject corpo)
    {
        switch (Apoio.Str(corpo, "action"))
        {
            case "toggle":
                c.Config["voice_notifications_enabled"] = Apoio.Bool(corpo, "enabled") ? "1" : "0";
                return new JsonObject { ["ok"] = true, ["value"] = c.Config["voice_notifications_enabled"] };
            case "enviar":
                var msg = Apoio.Str(corpo, "message").Trim();
                var voz = Apoio.Str(corpo, "voice_id");
                var para = Apoio.IntOuNull(corpo, "user_id");
                if (msg.Length == 0) throw Apoio.Falha(400, "dados_invalidos", "Escreva a mensagem.");
                if (voz.Length > 0 && e.Vozes.All(v => v.VoiceId != voz))
                    throw Apoio.Falha(400, "voz_inexistente", "Essa voz não existe no serviço de voz.");
                if (para is { } id) RevisorDoCartorio(e, c, id);
                e.MensagensVoz.Add(new MensagemVoz
                {
                    CartorioId = c.Id, UsuarioId = para, Tipo = Apoio.Str(corpo, "tipo"), Mensagem = msg, VozId = voz,
                    EnviadoPor = u.Id, Em = DateTime.Now,
                });
                return new JsonObject { ["ok"] = true };
            default:
                throw Apoio.Falha(400, "acao_desconhecida", "Ação desconhecida para voz.");
        }
    }
}
