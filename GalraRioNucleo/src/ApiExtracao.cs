using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalraRio.Nucleo;

/// <summary>
/// Opções de um tempo de extração — o que o app deixa pronto antes de rodar, para cada
/// termo já aplicar tudo sozinho, sem perguntar nada no meio.
/// </summary>
public sealed class OpcoesExtracao
{
    /// <summary>
    /// Provedor de ia que cada termo usa. Padrão: gemini.
    /// </summary>
    public string Provedor { get; set; } = "gemini";
    public ExtracaoNoCadastro? Quando { get; set; }

    /// <summary>
    /// Modelo da ia — vazio deixa o do cadastro.
    /// </summary>
    public string? Modelo { get; set; }

    /// <summary>
    /// Quantos termos processam ao mesmo tempo (1–20).
    /// </summary>
    public int Simultaneos { get; set; } = 20;

    /// <summary>
    /// Quantos termos o servidor processa ao mesmo tempo (1–60).
    /// </summary>
    public int SimultaneosServidor { get; set; } = 60;

    /// <summary>
    /// Uma cópia, para entregar a um termo que já vai trabalhando com a sua.
    /// </summary>
    public OpcoesExtracao Copia() => (OpcoesExtracao)MemberwiseClone();
}

/// <summary>
/// Um modelo de ia com o nome legível e o valor guardado.
/// </summary>
public sealed record ModeloIa(string Valor, string Nome)
{
    public override string ToString() => Nome;
}

/// <summary>
/// O trabalho que roda no servidor (extração ou mapeamento) — vive depois que o app
/// fecha, e o acompanhamento dele pode ser retomado.
/// </summary>
public sealed class TrabalhoServidor
{
    public int Id { get; set; }

    /// <summary>extracao ou mapeamento.</summary>
    public string Tipo { get; set; } = "extracao";

    /// <summary>Pendente, Executando, Concluido ou Erro.</summary>
    public string Status { get; set; } = "";
    public int Total { get; set; }
    public int Processados { get; set; }
    public int Erros { get; set; }
    public string UltimoLog { get; set; } = "";

    /// <summary>
    /// Only these two statuses count as running; any other or empty status counts as finished.
    /// </summary>
    public bool Ativo => Status is "Pendente" or "Executando";

    /// <summary>Fração feita, de 0 a 1 — para a barra de progresso.</summary>
    public double Fracao => Total <= 0 ? 0 : Math.Min(1, (double)Processados / Total);

    /// <summary>
    /// Any type other than "mapeamento", including an unknown one, is shown as extraction.
    /// </summary>
    public string NomeTipo => Tipo == "mapeamento" ? "Mapeamento" : "Extração";

    public static TrabalhoServidor? De(JsonNode? j)
    {
        // Anything that isn't a JSON object (missing key, null, array) yields null. UltimoLog
        // falls back to "last_log" when "ultimo_log" is absent.
        return j is JsonObject o ? new TrabalhoServidor
        {
            Id = Json.Int(o, "id"),
            Tipo = Json.Str(o, "tipo", "extracao"),
            Status = Json.Str(o, "status"),
            Total = Json.Int(o, "total"),
            Processados = Json.Int(o, "processados"),
            Erros = Json.Int(o, "erros"),
            UltimoLog = Json.Str(o, "ultimo_log", Json.Str(o, "last_log")),
        } : null;
    }
}

/// <summary>
/// A configuração de extração do cliente no servidor.
/// </summary>
public sealed class ConfigExtracaoServidor
{
    public List<ModeloIa> Modelos { get; set; } = new();

    /// <summary>
    /// Provedores de ia do cadastro.
    /// </summary>
    public List<string> Provedores { get; set; } = new();
    public string ModeloPadrao { get; set; } = "";
    public bool PodeServidor { get; set; }
    public bool PodeReprocessarTudo { get; set; }
    public int MaxServidor { get; set; } = 60;

    /// <summary>
    /// O nome que o app mostra para o provedor que o servidor devolve.
    /// </summary>
    public static string NomeProvedor(string p) => p switch
    {
        "openai" => "GPT (OpenAI)",
        "claude" => "Claude (Anthropic)",
        _ => "Gemini",
    };

    /// <summary>
    /// An absent max_servidor falls back to 60, which matches the clamp used when jobs are started.
    /// Null or empty provider entries are dropped.
    /// </summary>
    public static ConfigExtracaoServidor De(JsonObject d) => new()
    {
        Modelos = JsonPainel.Lista(d, "modelos")
            .Select(m => new ModeloIa(Json.Str(m, "valor"), Json.Str(m, "nome")))
            .ToList(),
        ModeloPadrao = Json.Str(d, "modelo_padrao"),
        Provedores = (d["provedores"] as JsonArray)?
            .Select(p => p?.ToString() ?? "").Where(p => p.Length > 0).ToList() ?? new(),
        PodeServidor = JsonPainel.Bool(d, "pode_servidor"),
        PodeReprocessarTudo = JsonPainel.Bool(d, "pode_reprocessar_tudo"),
        MaxServidor = Json.Int(d, "max_servidor", 60),
    };
}

/// <summary>
/// Um resultado por termo — o id do termo, se terminou, a mensagem e o tempo da ia em ms.
/// </summary>
public sealed record ResultadoTermo(int TermoId, bool Ok, string Mensagem, int MsIa);

/// <summary>
/// O resumo de uma extração — quantos, quantos extraídos, quantos erros, um aviso e o
/// id do trabalho no servidor, quando houver.
/// </summary>
public sealed record ResumoExtracao(int Total, int Extraidos, int Erros, string? Aviso = null,
    int? TrabalhoServidor = null);

/// <summary>
/// O que a API responde sobre os termos e a extração deles.
/// </summary>
public sealed class ApiExtracao
{
    /// <summary>
    /// Resolved on every call rather than captured once, so each request uses whatever client and
    /// cartório are current at that moment.
    /// </summary>
    private readonly Func<ApiVenus> _api;
    private readonly Func<int> _cartorio;

    public ApiExtracao(Func<ApiVenus> api, Func<int> cartorio)
    {
        _api = api;
        _cartorio = cartorio;
    }

    private Task<JsonObject> Get(string api, string query, CancellationToken ct)
        => _api().ExtracaoAsync(HttpMethod.Get, _cartorio(), api, query, null, ct);

    private Task<JsonObject> Post(string api, JsonObject? corpo, CancellationToken ct)
        => _api().ExtracaoAsync(HttpMethod.Post, _cartorio(), api, "", corpo, ct);

    /// <summary>
    /// Como cada modo se chama no contrato da API — pendentes, pendentes_erros, erros e tudo.
    /// </summary>
    public static string Modo(ModoExtracao m) => m switch
    {
        ModoExtracao.PendentesErros => "pendentes_erros",
        ModoExtracao.Erros => "erros",
        ModoExtracao.Tudo => "tudo",
        _ => "pendentes",
    };

    /// <summary>
    /// O que o servidor diz do cliente — os modelos, os provedores e se há modo servidor.
    /// </summary>
    public async Task<ConfigExtracaoServidor> ConfigAsync(CancellationToken ct = default)
    {
        var j = await Get("app", "acao=config", ct).ConfigureAwait(false);
        return ConfigExtracaoServidor.De(j);
    }

    /// <summary>
    /// O retrato do livro — os contadores e o que está rodando no servidor.
    /// </summary>
    public async Task<InfoExtracao> InfoAsync(int livroId, CancellationToken ct = default)
    {
        var j = await Get("app", $"acao=info&livro_id={livroId}", ct).ConfigureAwait(false);
        return InfoExtracao.De(j);
    }

    /// <summary>
    /// Os ids dos termos do modo pedido.
    /// </summary>
    public async Task<List<int>> TermosAsync(int livroId, ModoExtracao modo, CancellationToken ct = default)
    {
        var j = await Get("app", $"acao=termos&livro_id={livroId}&modo={Modo(modo)}", ct).ConfigureAwait(false);
        // Ids that are not numbers, or are 0 or less, are dropped. A missing "termos" array gives
        // an empty list, not null.
        return (j["termos"] as JsonArray)?
            .Select(x => int.TryParse(x?.ToString(), out var v) ? v : 0)
            .Where(v => v > 0).ToList() ?? new();
    }

    /// <summary>
    /// Põe de volta na fila os termos que ficaram em Processando por uma parada.
    /// </summary>
    public Task ResetarTravadosAsync(int livroId, CancellationToken ct = default)
        => Post("resetar", new JsonObject
        {
            ["action"] = "resetar_travados", ["livro_id"] = livroId,
        }, ct);

    /// <summary>
    /// Marca um termo como erro, com a mensagem.
    /// </summary>
    public Task MarcarErroAsync(int termoId, string mensagem, CancellationToken ct = default)
        => Post("resetar", new JsonObject
        {
            ["action"] = "marcar_erro", ["termo_id"] = termoId, ["mensagem"] = mensagem,
        }, ct);

    /// <summary>
    /// Extrai um termo com o provedor e o modelo escolhidos; o servidor grava os campos e o
    /// status (Extraido ou Erro) e diz quanto a ia levou.
    /// </summary>
    public async Task<ResultadoTermo> ProcessarTermoAsync(int termoId, OpcoesExtracao op, bool incluirErros,
        CancellationToken ct = default)
    {
        var j = await Post("extrair", new JsonObject
        {
            ["termo_id"] = termoId,
            ["provedor"] = op.Provedor,
            ["modelo"] = string.IsNullOrEmpty(op.Modelo) ? null : op.Modelo,
            ["incluir_erros"] = incluirErros,
        }, ct).ConfigureAwait(false);
        return new ResultadoTermo(termoId, JsonPainel.Bool(j, "ok"), Json.Str(j, "mensagem"), Json.Int(j, "ms_ia"));
    }

    /// <summary>
    /// Recalcula os contadores do livro.
    /// </summary>
    public Task AtualizarContadoresAsync(int livroId, CancellationToken ct = default)
        => Post("contadores", new JsonObject { ["livro_id"] = livroId }, ct);

    /// <summary>
    /// Passa a extração deste livro para o servidor e devolve o id do trabalho.
    /// </summary>
    public async Task<int> IniciarServidorAsync(int livroId, ModoExtracao modo, string modelo,
        int simultaneos, CancellationToken ct = default)
    {
        // The server's modo only takes "tudo" or "pendentes"; PendentesErros and Erros both go out
        // as "pendentes" here, unlike the query-string form that Modo builds.
        var j = await Post("background", new JsonObject
        {
            ["action"] = "iniciar",
            ["livro_id"] = livroId,
            ["modo"] = modo == ModoExtracao.Tudo ? "tudo" : "pendentes",
            ["modelo"] = string.IsNullOrEmpty(modelo) ? null : modelo,
            ["concorrencia"] = Math.Clamp(simultaneos, 1, 60),
        }, ct).ConfigureAwait(false);
        // Reads job_id through Json.Int; this method adds no check of its own on a reply that
        // lacks it.
        return Json.Int(j, "job_id");
    }

    /// <summary>
    /// Passa o mapeamento do PDF deste livro para o servidor e devolve o id do trabalho —
    /// no fim extrai o que o mapa achou, se extrair depois foi marcado.
    /// </summary>
    public async Task<int> MapearServidorAsync(int livroId, string modelo, int simultaneos,
        bool extrairDepois, CancellationToken ct = default)
    {
        var j = await Post("background", new JsonObject
        {
            ["action"] = "mapear_pdf",
            ["livro_id"] = livroId,
            ["modelo"] = string.IsNullOrEmpty(modelo) ? null : modelo,
            ["concorrencia"] = Math.Clamp(simultaneos, 1, 60),
            ["extrair_depois"] = extrairDepois,
        }, ct).ConfigureAwait(false);
        return Json.Int(j, "job_id");
    }

    /// <summary>
    /// Onde o trabalho está — nulo quando o servidor não devolve o trabalho.
    /// </summary>
    public async Task<TrabalhoServidor?> TrabalhoAsync(int jobId, CancellationToken ct = default)
    {
        var j = await Post("background", new JsonObject
        {
            ["action"] = "status", ["job_id"] = jobId,
        }, ct).ConfigureAwait(false);
        // A reply without a "job" object gives null instead of throwing, so callers must treat
        // null as "no such job".
        return TrabalhoServidor.De(j["job"]);
    }

    /// <summary>
    /// O trabalho do servidor deste livro — para retomar o acompanhamento de um trabalho
    /// iniciado antes.
    /// </summary>
    public async Task<TrabalhoServidor?> TrabalhoDoLivroAsync(int livroId, CancellationToken ct = default)
    {
        var j = await Post("background", new JsonObject
        {
            ["action"] = "status_livro", ["livro_id"] = livroId,
        }, ct).ConfigureAwait(false);
        // Null here means the book has no job to resume; a returned job may already be finished,
        // so check Ativo.
        return TrabalhoServidor.De(j["job"]);
    }

    /// <summary>
    /// Pede para o trabalho parar.
    /// </summary>
    public Task CancelarTrabalhoAsync(int jobId, CancellationToken ct = default)
        => Post("background", new JsonObject
        {
            ["action"] = "cancelar", ["job_id"] = jobId,
        }, ct);
}
