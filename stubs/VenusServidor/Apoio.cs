// Stand-in for the Vênus server (NOT the real server), used for development and tests of the
// GalraRio client. Shared helpers for every route file: errors, body reading, auth and scoping.
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VenusServidor;

/// <summary>Uma recusa: vira o envelope <c>{"ok":false,"erro":{codigo,mensagem}}</c> com o status dado.</summary>
public sealed class ErroVenus(int status, string codigo, string mensagem) : Exception(mensagem)
{
    public int Status { get; } = status;
    public string Codigo { get; } = codigo;
}

public static class Apoio
{
    public static readonly JsonSerializerOptions Saida = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    // ------------------------------------------------------------------ respostas

    public static IResult Json(JsonNode corpo, int status = 200) =>
        Results.Text(corpo.ToJsonString(Saida), "application/json; charset=utf-8", Encoding.UTF8, status);

    public static JsonObject Envelope(string codigo, string mensagem) => new()
    {
        ["ok"] = false,
        ["erro"] = new JsonObject { ["codigo"] = codigo, ["mensagem"] = mensagem },
    };

    public static IResult Erro(int status, string codigo, string mensagem) => Json(Envelope(codigo, mensagem), status);

    /// <summary>Para lançar: <c>throw Apoio.Falha(409, "lock_lost", "…")</c>.</summary>
    public static ErroVenus Falha(int status, string codigo, string mensagem) => new(status, codigo, mensagem);

    /// <summary>
    /// Toda exceção vira o envelope de erro: <see cref="ErroVenus"/> com o seu status, pedido
    /// malformado 400/413, o resto 500 erro_interno (uma recusa de negócio nunca é 5xx).
    /// </summary>
    public static void UsarEnvelopeDeErros(this WebApplication app)
    {
        app.Use(async (ctx, proximo) =>
        {
            try { await proximo(ctx); }
            catch (ErroVenus e) when (!ctx.Response.HasStarted)
            {
                await EscreverAsync(ctx, e.Status, e.Codigo, e.Message);
            }
            catch (BadHttpRequestException e) when (!ctx.Response.HasStarted)
            {
                await EscreverAsync(ctx, e.StatusCode, e.StatusCode == 413 ? "arquivo_grande" : "dados_invalidos",
                    "Pedido inválido: " + e.Message);
            }
            catch (Exception e) when (!ctx.Response.HasStarted && !ctx.RequestAborted.IsCancellationRequested)
            {
                app.Logger.LogError(e, "Erro em {Rota}", ctx.Request.Path);
                await EscreverAsync(ctx, 500, "erro_interno", "Erro interno no stand-in do Vênus: " + e.Message);
            }
        });
    }

    private static async Task EscreverAsync(HttpContext ctx, int status, string codigo, string mensagem)
    {
        ctx.Response.Clear();
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.WriteAsync(Envelope(codigo, mensagem).ToJsonString(Saida));
    }

    public static string? Data(DateTime? d) => d?.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

    // ------------------------------------------------------------------ leitura do pedido

    /// <summary>O corpo JSON (objeto). Vazio = objeto vazio; malformado = 400 dados_invalidos.</summary>
    public static async Task<JsonObject> CorpoAsync(HttpRequest req)
    {
        var texto = await new StreamReader(req.Body, Encoding.UTF8).ReadToEndAsync(req.HttpContext.RequestAborted);
        if (string.IsNullOrWhiteSpace(texto)) return new JsonObject();
        try
        {
            if (JsonNode.Parse(texto) is JsonObject o) return o;
        }
        catch (JsonException) { }
        throw Falha(400, "dados_invalidos", "O corpo do pedido não é um objeto JSON.");
    }

    /// <summary>O formulário multipart; outro tipo de conteúdo = 400 dados_invalidos.</summary>
    public static async Task<IFormCollection> FormularioAsync(HttpRequest req)
    {
        if (!req.HasFormContentType) throw Falha(400, "dados_invalidos", "Este pedido precisa ser multipart/form-data.");
        return await req.ReadFormAsync(req.HttpContext.RequestAborted);
    }

    /// <summary>Texto de um nó JSON: string como está, número pelo texto, bool "1"/"0", null "".</summary>
    public static string Texto(JsonNode? n) => n switch
    {
        null => "",
        JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(),
        JsonValue v when v.GetValueKind() == JsonValueKind.True => "1",
        JsonValue v when v.GetValueKind() == JsonValueKind.False => "0",
        _ => n.ToJsonString(),
    };

    public static string Str(JsonNode? o, string chave, string padrao = "") =>
        o?[chave] is { } n && n.GetValueKind() != JsonValueKind.Null ? Texto(n) : padrao;

    public static string? StrOuNull(JsonNode? o, string chave) =>
        o?[chave] is { } n && n.GetValueKind() != JsonValueKind.Null ? Texto(n) : null;

    public static int? IntOuNull(JsonNode? o, string chave) => ParaInt(StrOuNull(o, chave));

    public static int Int(JsonNode? o, string chave, int padrao = 0) => IntOuNull(o, chave) ?? padrao;

    public static bool Bool(JsonNode? o, string chave) => Str(o, chave) is "1" or "true";

    public static int? ParaInt(string? s) =>
        int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v
        : double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (int)d : null;

    /// <summary>Um inteiro da query string (ou do formulário).</summary>
    public static int Query(HttpRequest req, string chave, int padrao = 0) => ParaInt(req.Query[chave].ToString()) ?? padrao;

    public static int Campo(IFormCollection form, string chave, int padrao = 0) => ParaInt(form[chave].ToString()) ?? padrao;

    // ------------------------------------------------------------------ quem pede e onde (dentro do lock)

    /// <summary>O usuário do token Bearer; sem token válido = 401 token_invalido.</summary>
    public static Usuario Autenticar(this Estado e, HttpContext ctx)
    {
        var cab = ctx.Request.Headers.Authorization.ToString();
        var token = cab.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? cab[7..].Trim() : "";
        var sessao = token.Length == 0 ? null : e.Sessoes.FirstOrDefault(s => s.Token == token);
        var u = sessao is null ? null : e.AcharUsuario(sessao.UsuarioId);
        if (sessao is null || u is null)
            throw Falha(401, "token_invalido", "Sua sessão no Vênus terminou. Entre novamente.");
        sessao.UltimoUso = DateTime.Now;
        return u;
    }

    /// <summary>O cartório, se o usuário pertence a ele (403 sem_permissao; 404 se não existe).</summary>
    public static Cartorio ExigirCartorio(this Estado e, Usuario u, int cartorioId)
    {
        var c = e.AcharCartorio(cartorioId);
        if (c is not null && u.PapelEm(c.Id) is not null) return c;
        if (c is null && u.Master) throw Falha(404, "cartorio_inexistente", "Cartório não encontrado.");
        throw Falha(403, "sem_permissao", "Você não tem acesso a este cartório.");
    }

    /// <summary>ADMIN do cartório ou MASTER; senão 403 sem_permissao.</summary>
    public static void ExigirAdmin(Usuario u, Cartorio c, string mensagem = "Só administradores podem fazer isso.")
    {
        if (!u.AdminEm(c.Id)) throw Falha(403, "sem_permissao", mensagem);
    }

    /// <summary>O livro do cartório; senão 404 livro_inexistente.</summary>
    public static Livro ExigirLivro(this Estado e, Cartorio c, int livroId) =>
        e.Livros.FirstOrDefault(l => l.Id == livroId && l.CartorioId == c.Id)
        ?? throw Falha(404, "livro_inexistente", "Livro não encontrado neste cartório.");

    /// <summary>O usuário precisa estar com a reserva do livro; senão 409 lock_lost.</summary>
    public static Reserva ExigirReserva(this Estado e, Livro l, Usuario u)
    {
        if (l.Reserva is { } r && r.UsuarioId == u.Id) return r;
        throw Falha(409, "lock_lost", l.Reserva is { } outra
            ? $"O livro agora está em revisão com {e.NomeUsuario(outra.UsuarioId)}."
            : "A reserva deste livro terminou. Baixe o livro de novo para continuar.");
    }
}
