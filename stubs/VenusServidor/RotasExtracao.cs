// Stand-in for the Vênus server (NOT the real server), used for development and tests of the
// GalraRio client. Extraction routes (PROTOCOL §3.C). The AI model is NOT rebuilt: this "AI" is a
// plain stand-in that reads no image. It moves each term Pendente → Processando → Extraido | Erro
// over time, fills only what the term itself gives (number, sheet, page; never personal data) and
// records the AI usage it stands for (Estado.UsoIa). Server jobs advance on a timer of their own, so
// they go on with the client closed. Cartório settings: config "extracao_ativa" = "0" switches
// extraction off (api_inexistente); "ia_provedores" (default "gemini") lists the providers with a key;
// "ia_modelo_padrao" picks the default model.
using System.Text.Json.Nodes;

namespace VenusServidor;

/// <summary>Um modelo de IA que o stand-in atende; preços em US$ por milhão de tokens.</summary>
public sealed class ModeloIaServidor
{
    public string Provedor { get; set; } = "gemini";
    public string Valor { get; set; } = "";
    public string Nome { get; set; } = "";
    public decimal PrecoInput { get; set; }
    public decimal PrecoOutput { get; set; }
}

public sealed partial class Estado
{
    /// <summary>Os modelos oferecidos; o primeiro de cada provedor é o padrão dele.</summary>
    public List<ModeloIaServidor> ModelosIa { get; set; } =
    [
        new() { Provedor = "gemini", Valor = "gemini-2.5-flash", Nome = "Gemini 2.5 Flash", PrecoInput = 0.30m, PrecoOutput = 2.50m },
        new() { Provedor = "gemini", Valor = "gemini-2.5-pro", Nome = "Gemini 2.5 Pro", PrecoInput = 1.25m, PrecoOutput = 10m },
        new() { Provedor = "openai", Valor = "gpt-4.1-mini", Nome = "GPT-4.1 mini", PrecoInput = 0.40m, PrecoOutput = 1.60m },
        new() { Provedor = "claude", Valor = "claude-sonnet-4", Nome = "Claude Sonnet 4", PrecoInput = 3m, PrecoOutput = 15m },
    ];
    /// <summary>Quanto a "IA" leva por termo (e o mapeamento por página), em ms.</summary>
    public int MsPorTermoIa { get; set; } = 400;
    /// <summary>Teto de itens ao mesmo tempo num trabalho do servidor.</summary>
    public int MaxServidorIa { get; set; } = 60;
    /// <summary>Reais por dólar no custo do uso da IA.</summary>
    public decimal CotacaoIa { get; set; } = 5.70m;
}

public static class RotasExtracao
{
    public static void MapearExtracao(this WebApplication app, Estado e)
    {
        var api = app.MapGroup("/api/extracao");

        // §3.C.1-3: config, info e termos (GET app?acao=…).
        api.MapGet("/app", (HttpContext ctx) =>
        {
            lock (e.Trava)
            {
                var (u, c) = Exigir(e, ctx);
                var acao = ctx.Request.Query["acao"].ToString();
                if (acao == "config") return Apoio.Json(Config(e, u, c));
                if (acao is not ("info" or "termos")) throw Apoio.Falha(400, "dados_invalidos", $"acao desconhecida: {acao}.");
                var l = e.ExigirLivro(c, Apoio.Query(ctx.Request, "livro_id"));
                if (acao == "termos")
                {
                    var modo = ctx.Request.Query["modo"].ToString();
                    if (modo is not ("pendentes" or "pendentes_erros" or "erros" or "tudo"))
                        throw Apoio.Falha(400, "dados_invalidos", "modo deve ser pendentes, pendentes_erros, erros ou tudo.");
                    return Apoio.Json(new JsonObject
                    {
                        ["termos"] = new JsonArray(Termos(e, l, modo).Select(t => (JsonNode)t.Id).ToArray()),
                    });
                }
                var info = Config(e, u, c);
                info["livro"] = new JsonObject { ["id"] = l.Id, ["pdf_unico"] = l.PdfUnico, ["total_paginas"] = l.TotalPaginas };
                info["contadores"] = Contadores(l);
                info["total"] = l.Termos.Count;
                info["job"] = Job(Ultimo(e, l));
                return Apoio.Json(info);
            }
        });

        // §3.C.4: solta os termos presos em Processando, ou marca um termo com erro.
        api.MapPost("/resetar", async (HttpContext ctx) =>
        {
            var corpo = await Apoio.CorpoAsync(ctx.Request);
            lock (e.Trava)
            {
                var (_, c) = Exigir(e, ctx);
                switch (Apoio.Str(corpo, "action"))
                {
                    case "resetar_travados":
                    {
                        var l = e.ExigirLivro(c, Apoio.Int(corpo, "livro_id"));
                        var presos = l.Termos.Where(t => t.Status == "Processando" && !NoServidor(e, t.Id)).ToList();
                        foreach (var t in presos) { t.Status = "Pendente"; t.Tocar(); }
                        e.Salvar();
                        return Apoio.Json(new JsonObject { ["ok"] = true, ["resetados"] = presos.Count });
                    }
                    case "marcar_erro":
                    {
                        var (_, t) = TermoDo(e, c, Apoio.Int(corpo, "termo_id"));
                        if (t.Revisado) throw Apoio.Falha(409, "termo_revisado", "O termo já foi revisado e fica como está.");
                        t.Status = "Erro";
                        t.ErroMensagem = Apoio.Str(corpo, "mensagem") is { Length: > 0 } m ? m : "A extração deste termo falhou.";
                        t.Tocar();
                        e.Salvar();
                        return Apoio.Json(new JsonObject { ["ok"] = true });
                    }
                    default: throw Apoio.Falha(400, "dados_invalidos", "action deve ser resetar_travados ou marcar_erro.");
                }
            }
        });

        // §3.C.6: as contagens do livro, tiradas dos termos.
        api.MapPost("/contadores", async (HttpContext ctx) =>
        {
            var corpo = await Apoio.CorpoAsync(ctx.Request);
            lock (e.Trava)
            {
                var (_, c) = Exigir(e, ctx);
                var l = e.ExigirLivro(c, Apoio.Int(corpo, "livro_id"));
                return Apoio.Json(new JsonObject { ["ok"] = true, ["contadores"] = Contadores(l), ["total"] = l.Termos.Count });
            }
        });

        // §3.C.9: um termo pela "IA" (o app chama em paralelo). O termo fica em Processando durante a leitura.
        api.MapPost("/extrair", async (HttpContext ctx) =>
        {
            var corpo = await Apoio.CorpoAsync(ctx.Request);
            var id = Apoio.Int(corpo, "termo_id");
            var provedor = Apoio.Str(corpo, "provedor", "gemini");
            int ms;
            lock (e.Trava)
            {
                var (_, c) = Exigir(e, ctx);
                var (_, t) = TermoDo(e, c, id);
                if (t.Revisado) throw Apoio.Falha(409, "termo_revisado", "O termo já foi revisado: a IA não o processa de novo.");
                if (t.Faltante) throw Apoio.Falha(409, "termo_faltante", "Termo faltante: não há o que a IA ler.");
                if (NoServidor(e, id)) throw Apoio.Falha(409, "em_andamento", "Este termo está sendo processado no servidor.");
                if (t.Status is "Extraido" or "Erro" && !Apoio.Bool(corpo, "incluir_erros"))
                    return Apoio.Json(Resultado(true, $"O termo já estava {t.Status}: nada a fazer.", 0));
                t.Status = "Processando";
                t.Tocar();
                e.Salvar();
                ms = e.MsPorTermoIa;
            }
            await Task.Delay(ms);
            lock (e.Trava)
            {
                if (e.AcharTermo(id) is not ({ } l, { } t)) return Apoio.Json(Resultado(false, "O termo não existe mais no Vênus.", ms));
                if (t.Revisado) return Apoio.Json(Resultado(false, "O termo foi revisado enquanto a IA lia; ficou como está.", ms));
                var (ok, msg) = Aplicar(e, e.AcharCartorio(l.CartorioId)!, l, t, provedor, Apoio.StrOuNull(corpo, "modelo"));
                e.Salvar();
                return Apoio.Json(Resultado(ok, msg, ms));
            }
        });

        // §3.C.5: trabalhos no servidor.
        api.MapPost("/background", async (HttpContext ctx) =>
        {
            var corpo = await Apoio.CorpoAsync(ctx.Request);
            lock (e.Trava)
            {
                var (u, c) = Exigir(e, ctx);
                var acao = Apoio.Str(corpo, "action");
                if (acao is "status" or "cancelar")
                {
                    var job = e.Trabalhos.FirstOrDefault(j => j.Id == Apoio.Int(corpo, "job_id") && j.CartorioId == c.Id);
                    if (acao == "status") return Apoio.Json(new JsonObject { ["job"] = Job(job) });
                    if (job is null) throw Apoio.Falha(404, "trabalho_inexistente", "Processamento não encontrado.");
                    Apoio.ExigirAdmin(u, c, "Só administradores podem cancelar o processamento no servidor.");
                    if (!Ativo(job)) throw Apoio.Falha(409, "trabalho_encerrado", "Este processamento já terminou.");
                    if (job.Tipo == "extracao" && e.AcharLivro(job.LivroId) is { } lc)
                        foreach (var t in job.EmAndamento.Keys.Select(lc.AcharTermo).Where(t => t?.Status == "Processando"))
                        {
                            t!.Status = "Pendente";
                            t.Tocar();
                        }
                    job.Fila.Clear();
                    job.EmAndamento.Clear();
                    job.Status = "Cancelado";
                    job.UltimoLog = $"Cancelado por {u.Nome}: {job.Processados} de {job.Total} feito(s).";
                    e.Salvar();
                    return Apoio.Json(new JsonObject { ["ok"] = true, ["job"] = Job(job) });
                }
                if (acao is not ("iniciar" or "mapear_pdf" or "status_livro"))
                    throw Apoio.Falha(400, "dados_invalidos", "action deve ser iniciar, mapear_pdf, status, status_livro ou cancelar.");
                var l = e.ExigirLivro(c, Apoio.Int(corpo, "livro_id"));
                if (acao == "status_livro") return Apoio.Json(new JsonObject { ["job"] = Job(Ultimo(e, l)) });

                Apoio.ExigirAdmin(u, c, "Só administradores podem processar no servidor.");
                if (Ativa(e, l) is not null) throw Apoio.Falha(409, "em_andamento", "Este livro já está sendo processado no servidor.");
                var modelo = Modelo(e, c, "gemini", Apoio.StrOuNull(corpo, "modelo")).Valor;
                var concorrencia = Math.Clamp(Apoio.Int(corpo, "concorrencia", 1), 1, e.MaxServidorIa);
                TrabalhoExtracao novo;
                if (acao == "iniciar")
                {
                    var modo = Apoio.Str(corpo, "modo", "pendentes") == "tudo" ? "tudo" : "pendentes";
                    novo = NovoTrabalho(e, l, "extracao", modo, modelo, concorrencia,
                        Termos(e, l, modo == "tudo" ? "tudo" : "pendentes_erros").Select(t => t.Id));
                    if (novo.Total == 0) throw Apoio.Falha(409, "sem_termos", "Não há termos nessa situação para processar.");
                }
                else
                {
                    if (!l.PdfUnico) throw Apoio.Falha(409, "nao_pdf_unico", "Só um livro de PDF único é mapeado no servidor.");
                    if (l.TotalPaginas <= 0) throw Apoio.Falha(409, "sem_pdf", "O PDF deste livro ainda não está no Vênus.");
                    if (l.Termos.Count > 0) throw Apoio.Falha(409, "ja_mapeado", "Este livro já tem termos mapeados.");
                    novo = NovoTrabalho(e, l, "mapeamento", "pendentes", modelo, concorrencia, Enumerable.Range(1, l.TotalPaginas));
                    novo.ExtrairDepois = Apoio.Bool(corpo, "extrair_depois");
                }
                novo.UltimoLog = $"Na fila: {novo.Total} {(novo.Tipo == "mapeamento" ? "página(s)" : "termo(s)")}.";
                e.Salvar();
                return Apoio.Json(new JsonObject { ["job_id"] = novo.Id });
            }
        });

        // Os trabalhos andam sozinhos, com ou sem cliente.
        var relogio = new Timer(_ => Avancar(e, app.Logger), null, 100, 100);
        app.Lifetime.ApplicationStopping.Register(() => relogio.Dispose());
    }

    // ------------------------------------------------------------------ regras

    /// <summary>Quem pede e o cartório; extração desligada = 404 api_inexistente; sem cadastrar nem administrar = 403.</summary>
    private static (Usuario, Cartorio) Exigir(Estado e, HttpContext ctx)
    {
        var u = e.Autenticar(ctx);
        var c = e.ExigirCartorio(u, Apoio.Query(ctx.Request, "cartorio_id"));
        if (c.Config.GetValueOrDefault("extracao_ativa") is "0" or "false")
            throw Apoio.Falha(404, "api_inexistente", "A extração com IA não está ativada no Vênus deste cartório.");
        if (!u.PodeCadastrar && !u.AdminEm(c.Id))
            throw Apoio.Falha(403, "sem_permissao", "Só quem cadastra livros usa a extração com IA.");
        return (u, c);
    }

    private static (Livro, Termo) TermoDo(Estado e, Cartorio c, int id) =>
        e.AcharTermo(id) is ({ } l, { } t) && l.CartorioId == c.Id ? (l, t)
            : throw Apoio.Falha(404, "termo_inexistente", "Termo não encontrado neste cartório.");

    /// <summary>Os provedores com chave no cartório (config ia_provedores; sem ela, só o Gemini).</summary>
    private static List<string> Provedores(Cartorio c) =>
        (c.Config.GetValueOrDefault("ia_provedores") ?? "gemini")
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>O modelo pedido, se for do provedor; senão o padrão do cartório (Gemini) ou o primeiro do provedor.</summary>
    private static ModeloIaServidor Modelo(Estado e, Cartorio c, string provedor, string? valor)
    {
        var doProvedor = e.ModelosIa.Where(m => m.Provedor == provedor).ToList();
        if (doProvedor.Count == 0) doProvedor = e.ModelosIa.Where(m => m.Provedor == "gemini").ToList();
        return doProvedor.FirstOrDefault(m => m.Valor == valor)
               ?? doProvedor.FirstOrDefault(m => m.Valor == c.Config.GetValueOrDefault("ia_modelo_padrao"))
               ?? doProvedor[0];
    }

    private static JsonObject Config(Estado e, Usuario u, Cartorio c) => new()
    {
        ["modelos"] = new JsonArray(e.ModelosIa.Where(m => m.Provedor == "gemini")
            .Select(m => (JsonNode)new JsonObject { ["valor"] = m.Valor, ["nome"] = m.Nome }).ToArray()),
        ["modelo_padrao"] = Modelo(e, c, "gemini", null).Valor,
        ["provedores"] = new JsonArray(Provedores(c).Select(p => (JsonNode)p).ToArray()),
        ["pode_servidor"] = u.AdminEm(c.Id),
        ["pode_reprocessar_tudo"] = u.AdminEm(c.Id),
        ["max_servidor"] = e.MaxServidorIa,
    };

    /// <summary>Por status (faltantes não contam: não têm imagem); Revisado inclui Concluido.</summary>
    private static JsonObject Contadores(Livro l)
    {
        int Conta(Func<Termo, bool> f) => l.Termos.Count(t => !t.Faltante && f(t));
        return new JsonObject
        {
            ["Pendente"] = Conta(t => t.Status == "Pendente"),
            ["Processando"] = Conta(t => t.Status == "Processando"),
            ["Extraido"] = Conta(t => t.Status == "Extraido"),
            ["Erro"] = Conta(t => t.Status == "Erro"),
            ["Revisado"] = Conta(t => t.Revisado),
        };
    }

    /// <summary>Os termos de um modo; tudo = o que não foi revisado nem está sendo processado.</summary>
    private static IEnumerable<Termo> Termos(Estado e, Livro l, string modo) => l.Termos
        .Where(t => !t.Faltante && modo switch
        {
            "pendentes" => t.Status == "Pendente",
            "pendentes_erros" => t.Status is "Pendente" or "Erro",
            "erros" => t.Status == "Erro",
            _ => t.Status is "Pendente" or "Erro" or "Extraido",
        })
        .OrderBy(t => t.Id);

    private static bool Ativo(TrabalhoExtracao j) => j.Status is "Pendente" or "Executando";

    /// <summary>O trabalho em andamento do livro (o que a lista de livros leva em extracao.job).</summary>
    public static TrabalhoExtracao? Ativa(Estado e, Livro l) =>
        e.Trabalhos.Where(j => j.LivroId == l.Id && Ativo(j)).MaxBy(j => j.Id);

    private static TrabalhoExtracao? Ultimo(Estado e, Livro l) =>
        Ativa(e, l) ?? e.Trabalhos.Where(j => j.LivroId == l.Id).MaxBy(j => j.Id);

    /// <summary>O termo está nas mãos de um trabalho do servidor agora.</summary>
    private static bool NoServidor(Estado e, int termoId) =>
        e.Trabalhos.Any(j => Ativo(j) && j.Tipo == "extracao" && j.EmAndamento.ContainsKey(termoId));

    public static JsonObject? Job(TrabalhoExtracao? j) => j is null ? null : new JsonObject
    {
        ["id"] = j.Id, ["tipo"] = j.Tipo, ["status"] = j.Status, ["total"] = j.Total,
        ["processados"] = j.Processados, ["erros"] = j.Erros, ["ultimo_log"] = j.UltimoLog,
    };

    private static JsonObject Resultado(bool ok, string mensagem, int ms) =>
        new() { ["ok"] = ok, ["mensagem"] = mensagem, ["ms_ia"] = ms };

    private static TrabalhoExtracao NovoTrabalho(Estado e, Livro l, string tipo, string modo, string modelo,
        int concorrencia, IEnumerable<int> fila)
    {
        var j = new TrabalhoExtracao
        {
            Id = e.NovoId("trabalho"), CartorioId = l.CartorioId, LivroId = l.Id, Tipo = tipo, Modo = modo,
            Modelo = modelo, Concorrencia = concorrencia, Fila = fila.ToList(), CriadoEm = DateTime.Now,
        };
        j.Total = j.Fila.Count;
        e.Trabalhos.Add(j);
        return j;
    }

    /// <summary>
    /// A "IA" sobre um termo (dentro do lock): sem chave do provedor ou sem imagem, Erro; senão
    /// Extraido com um texto_bruto que só descreve o próprio termo, e o uso fica registrado.
    /// </summary>
    private static (bool, string) Aplicar(Estado e, Cartorio c, Livro l, Termo t, string provedor, string? modelo)
    {
        var img = t.ImagemTermo is { } nome ? l.AcharImagem("termo", nome) : null;
        var erro = !Provedores(c).Contains(provedor)
            ? $"Chave de IA do {provedor switch { "openai" => "OpenAI", "claude" => "Claude", _ => "Gemini" }} não configurada para este cartório."
            : img is null ? "O termo não tem imagem no Vênus: a IA não tem o que ler." : null;
        if (erro is not null)
        {
            t.Status = "Erro";
            t.ErroMensagem = erro;
            t.Tocar();
            return (false, erro);
        }
        var m = Modelo(e, c, provedor, modelo);
        t.Status = "Extraido";
        t.ErroMensagem = null;
        t.TextoBruto = $"Termo {t.NumeroTermo}, folha {t.Folha}, do livro {l.TipoLivro.ToLowerInvariant()} {l.NumeroLivro}"
                       + (t.PaginaNumero is { } p ? $", página {p} ({t.PosicaoNaPagina ?? "inteira"})" : "")
                       + $". [Stand-in da IA, {m.Nome}: nenhuma imagem é lida e nenhum dado pessoal é preenchido.]";
        t.Tocar();
        long entrada = 1000 + img!.Tamanho / 100, saida = 50 + t.TextoBruto.Length / 4;
        var usd = Math.Round((entrada * m.PrecoInput + saida * m.PrecoOutput) / 1_000_000m, 6);
        e.UsoIa.Add(new UsoIa
        {
            CartorioId = c.Id, Provedor = m.Provedor, Modelo = m.Valor, Chamadas = 1, TokensInput = entrada,
            TokensOutput = saida, CustoUsd = usd, CustoBrl = Math.Round(usd * e.CotacaoIa, 6), Em = DateTime.Now,
        });
        return (true, "");
    }

    /// <summary>Os termos de uma página do PDF: número, folha e posição tirados do livro; a imagem é a da página.</summary>
    private static int MapearPagina(Estado e, Livro l, int p)
    {
        var tpp = Math.Clamp(l.TermosPorPagina, 1, 4);
        var pagina = l.AcharImagem("pagina", $"pagina_{p:000}.jpg");
        for (var i = 0; i < tpp; i++)
        {
            var t = new Termo
            {
                Id = e.NovoId("termo"),
                NumeroTermo = (l.TermoInicial + (p - 1) * tpp + i).ToString(),
                Folha = (l.FolhaInicial + (p - 1) / Math.Max(1, l.PaginasPorFolha)).ToString(),
                PosicaoNaPagina = tpp == 1 ? "inteira" : i == 0 ? "superior" : i == tpp - 1 ? "inferior" : "meio",
                PaginaNumero = p,
            };
            if (pagina is not null)
            {
                t.ImagemTermo = $"termo_p{p:000}_t{i + 1}.jpg";
                l.GuardarImagem("termo", t.ImagemTermo, pagina.Bytes);
            }
            t.Tocar();
            l.Termos.Add(t);
        }
        return tpp;
    }

    // ------------------------------------------------------------------ o relógio dos trabalhos

    private static void Avancar(Estado e, ILogger log)
    {
        try
        {
            lock (e.Trava)
            {
                var mudou = false;
                foreach (var j in e.Trabalhos.Where(Ativo).ToList()) mudou |= Avancar(e, j, DateTime.Now);
                if (mudou) e.Salvar();
            }
        }
        catch (Exception x) { log.LogError(x, "Trabalhos de extração"); }
    }

    /// <summary>Termina o que ficou pronto, pega os próximos (até a concorrência) e fecha o trabalho no fim.</summary>
    private static bool Avancar(Estado e, TrabalhoExtracao j, DateTime agora)
    {
        var l = e.AcharLivro(j.LivroId);
        var c = e.AcharCartorio(j.CartorioId);
        if (l is null || c is null)
        {
            (j.Status, j.UltimoLog) = ("Erro", "O livro não existe mais.");
            return true;
        }
        var mudou = false;
        if (j.Status == "Pendente")
        {
            (j.Status, j.UltimoLog) = ("Executando", j.Tipo == "mapeamento" ? "Mapeando as páginas do PDF…" : "Extraindo os termos…");
            mudou = true;
        }
        // O ritmo vale na hora: mudar MsPorTermoIa apressa ou segura o que já está em andamento.
        foreach (var (item, _) in j.EmAndamento.Where(p => p.Value.AddMilliseconds(e.MsPorTermoIa) <= agora)
                     .OrderBy(p => p.Value).ThenBy(p => p.Key).ToList())
        {
            j.EmAndamento.Remove(item);
            j.Processados++;
            mudou = true;
            if (j.Tipo == "mapeamento")
            {
                j.UltimoLog = $"Página {item}: {MapearPagina(e, l, item)} termo(s).";
                continue;
            }
            if (l.AcharTermo(item) is not { Status: "Processando" } t) continue;
            var (ok, msg) = Aplicar(e, c, l, t, "gemini", j.Modelo);
            if (!ok) j.Erros++;
            j.UltimoLog = ok ? $"Termo {t.NumeroTermo} extraído." : $"Termo {t.NumeroTermo}: {msg}";
        }
        while (j.EmAndamento.Count < j.Concorrencia && j.Fila.Count > 0)
        {
            var item = j.Fila[0];
            j.Fila.RemoveAt(0);
            mudou = true;
            if (j.Tipo == "extracao")
            {
                // Mudou desde a fila (revisado, extraído pelo app…): conta como feito, sem ler de novo.
                var t = l.AcharTermo(item);
                if (t is null || t.Faltante || t.Revisado || (j.Modo != "tudo" && t.Status is not ("Pendente" or "Erro")))
                {
                    j.Processados++;
                    continue;
                }
                t.Status = "Processando";
                t.Tocar();
            }
            j.EmAndamento[item] = agora;
        }
        if (j.Fila.Count > 0 || j.EmAndamento.Count > 0) return mudou;

        j.Status = "Concluido";
        if (j.Tipo == "extracao")
        {
            j.UltimoLog = $"Concluído: {j.Processados - j.Erros} termo(s) extraído(s), {j.Erros} com erro.";
            return true;
        }
        j.UltimoLog = $"{l.Termos.Count} termo(s) mapeados em {j.Total} página(s).";
        var ids = Termos(e, l, "pendentes_erros").Select(t => t.Id).ToList();
        if (j.ExtrairDepois && ids.Count > 0)
        {
            var x = NovoTrabalho(e, l, "extracao", "pendentes", j.Modelo ?? "", j.Concorrencia, ids);
            x.UltimoLog = $"Na fila: {x.Total} termo(s), depois do mapeamento #{j.Id}.";
            j.UltimoLog += $" A extração segue no trabalho #{x.Id}.";
        }
        return true;
    }
}
