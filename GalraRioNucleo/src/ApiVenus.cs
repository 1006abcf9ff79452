/*
 * Talks to the remote server over HTTP and turns its replies into the app's own types. The static
 * helpers normalize a typed address and probe candidate addresses to find a compatible server.
 * Every instance method builds a route and sends it through EnviarAsync. EnviarAsync adds the
 * bearer token and user agent, turns network failures into "sem_conexao" and turns error responses
 * into ErroApi through ErroDaRespostaAsync. JsonAsync accepts only a JSON object as a reply. The
 * two downloads stream straight to disk and delete partial files on failure. An instance is fixed
 * to one server and token; its only changing state is PodeCadastrar, set by LivrosAsync.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalraRio.Nucleo;

/// <summary>O que o login devolve: o token, quem entrou e os cartórios dele.</summary>
public sealed class SessaoLogin
{
    public string Token { get; set; } = "";
    public int UsuarioId { get; set; }
    public string Nome { get; set; } = "";
    public string Perfil { get; set; } = "";
    public bool PodeCadastrar { get; set; }
    public List<Cartorio> Cartorios { get; set; } = new();
}

/// <summary>
/// Cliente HTTP do Vênus. Toda conversa com o servidor passa por aqui: as rotas do app ficam em
/// /api/app, as do painel em /api/painel, as da extração em /api/extracao e as dos ganhos em
/// /api/ganhos. Falhas de rede viram <see cref="ErroApi"/> "sem_conexao".
/// </summary>
public sealed class ApiVenus
{
    /// <summary>A versão mais antiga do Vênus com as rotas do app.</summary>
    public static readonly Version VersaoMinima = new(2, 6, 0);

    /// <summary>
    /// Shared by every instance unless one is injected. Contexto builds a new ApiVenus whenever the
    /// token or server changes, and the connections held by this client are reused across those
    /// instances.
    /// </summary>
    private static readonly HttpClient HttpPadrao = new() { Timeout = TimeSpan.FromSeconds(100) };
    /// <summary>Descobrir o servidor testa vários endereços: cada um tem pouco tempo.</summary>
    private static readonly HttpClient HttpDescoberta = new() { Timeout = TimeSpan.FromSeconds(8) };

    private readonly HttpClient _http;

    public string Servidor { get; }
    public string Token { get; }

    /// <summary>Se este usuário pode cadastrar livros — vem na resposta da lista; null até lá.</summary>
    public bool? PodeCadastrar { get; private set; }

    /// <summary>
    /// A null token becomes "", so EnviarAsync can test its length. The server is stored as given;
    /// Contexto passes it already normalized.
    /// </summary>
    public ApiVenus(string servidor, string token, HttpClient? http = null)
    {
        Servidor = servidor;
        Token = token ?? "";
        _http = http ?? HttpPadrao;
    }

    /// <summary>
    /// A raiz web do Vênus: com esquema (https quando falta), sem espaços, sem a barra final e sem
    /// uma página no fim (login.php). Aplicar duas vezes dá o mesmo resultado.
    /// </summary>
    public static string NormalizarServidor(string endereco)
    {
        var s = (endereco ?? "").Trim();
        // Null, empty or blank input gives "", and DescobrirServidorAsync then returns null at
        // once.
        if (s.Length == 0) return "";
        if (!s.Contains("://")) s = "https://" + s;
        var corte = s.IndexOfAny(['?', '#']);
        if (corte >= 0) s = s[..corte];
        s = s.TrimEnd('/');
        var barra = s.LastIndexOf('/');
        if (barra > s.IndexOf("://", StringComparison.Ordinal) + 2 &&
            s[(barra + 1)..].EndsWith(".php", StringComparison.OrdinalIgnoreCase))
            s = s[..barra];
        return s.TrimEnd('/');
    }

    /// <summary>
    /// Procura o Vênus a partir do que a pessoa digitou (domínio, raiz ou página de login).
    /// Null quando nenhum endereço responde como um Vênus 2.6.0 ou mais novo.
    /// </summary>
    public static async Task<string?> DescobrirServidorAsync(string digitado, CancellationToken ct = default)
    {
        var normal = NormalizarServidor(digitado);
        if (normal.Length == 0) return null;
        // Decided from the raw input, because NormalizarServidor always adds a scheme: only a
        // scheme the person typed limits the probes to that one scheme.
        var temEsquema = (digitado ?? "").Trim().Contains("://");
        var uri = new Uri(normal);
        var raiz = uri.GetLeftPart(UriPartial.Authority);
        // The candidate paths are the normalized address, the bare host root and two fixed
        // subpaths under the root, tried in that order.
        var caminhos = new[] { normal, raiz, raiz + "/ocr/public", raiz + "/app/public" };
        var candidatos = new List<string>();
        foreach (var esquema in temEsquema ? [uri.Scheme] : new[] { "https", "http" })
            foreach (var c in caminhos)
            {
                // Swaps only the text before "://". Duplicates are dropped: "host" normalizes to
                // its own root, so each scheme yields three candidates, https first, six in all.
                var candidato = esquema + c[c.IndexOf("://", StringComparison.Ordinal)..];
                if (!candidatos.Contains(candidato)) candidatos.Add(candidato);
            }
        foreach (var c in candidatos)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Each probe uses the 8-second client, so a silent address costs at most that much
                // before the next is tried.
                using var resp = await HttpDescoberta.GetAsync(c + "/api/app/versao", ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) continue;
                var j = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)) as JsonObject;
                // Accepted only when the reply names the expected app and carries a parseable
                // version of at least VersaoMinima. The first candidate that passes wins.
                if (Json.Str(j, "app") == "venus" && Version.TryParse(Json.Str(j, "versao"), out var v)
                    && v >= VersaoMinima)
                    return c;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException
                                         or InvalidOperationException) { }
        }
        return null;
    }

    // ------------------------------------------------------------------ sessão

    public async Task<SessaoLogin> LoginAsync(string email, string senha, CancellationToken ct = default)
    {
        // The machine name and app version travel with the credentials.
        var j = await PostJsonAsync("api/app/login", new JsonObject
        {
            ["email"] = email, ["senha"] = senha,
            ["dispositivo"] = Environment.MachineName, ["versao_app"] = AppInfo.Versao,
        }, ct).ConfigureAwait(false);
        var u = j["usuario"] as JsonObject;
        return new SessaoLogin
        {
            Token = Json.Str(j, "token"),
            UsuarioId = Json.Int(u, "id"),
            Nome = Json.Str(u, "nome"),
            Perfil = Json.Str(u, "perfil"),
            PodeCadastrar = JsonPainel.Bool(u, "pode_cadastrar"),
            Cartorios = JsonPainel.Lista(j, "cartorios").Select(c => new Cartorio
            {
                Id = Json.Int(c, "id"), Nome = Json.Str(c, "nome"), Cns = Json.Str(c, "cns"),
            }).ToList(),
        };
    }

    /// <summary>
    /// The body is empty; the bearer token added by EnviarAsync is what identifies the session.
    /// </summary>
    public Task LogoutAsync(CancellationToken ct = default) =>
        PostJsonAsync("api/app/logout", new JsonObject(), ct);

    // ------------------------------------------------------------------ livros e revisão

    public async Task<List<LivroServidor>> LivrosAsync(int cartorioId, CancellationToken ct = default)
    {
        var j = await GetJsonAsync($"api/app/livros?cartorio_id={cartorioId}", ct).ConfigureAwait(false);
        // Updated only when the reply carries the key, so a reply without it keeps the previous
        // value (null on a fresh instance).
        if (j["pode_cadastrar"] is not null) PodeCadastrar = JsonPainel.Bool(j, "pode_cadastrar");
        // Reserva and Extracao are built only when their key holds a JSON object; any other value
        // leaves them null.
        return JsonPainel.Lista(j, "livros").Select(l => new LivroServidor
        {
            Id = Json.Int(l, "id"),
            NumeroLivro = Json.Str(l, "numero_livro"),
            TipoLivro = Json.Str(l, "tipo_livro", TiposLivro.Nascimento),
            TipoCasamento = Json.StrOuNull(l, "tipo_casamento"),
            Descricao = Json.Str(l, "descricao"),
            Ano = Json.IntOuNull(l, "ano"),
            Status = Json.Str(l, "status"),
            TotalTermos = Json.Int(l, "total_termos"),
            TermosProcessados = Json.Int(l, "termos_processados"),
            TermosRevisados = Json.Int(l, "termos_revisados"),
            TotalPaginas = Json.Int(l, "total_paginas"),
            TermosPorPagina = Json.Int(l, "termos_por_pagina", 2),
            TermosPorFolha = Json.Int(l, "termos_por_folha", 4),
            TermoInicial = Json.Int(l, "termo_inicial", 1),
            FolhaInicial = Json.Int(l, "folha_inicial", 1),
            PaginasPorFolha = Json.Int(l, "paginas_por_folha", 2),
            ModoLivre = JsonPainel.Bool(l, "modo_livre"),
            PdfUnico = JsonPainel.Bool(l, "pdf_unico"),
            Reserva = l["reserva"] is JsonObject r ? new ReservaInfo
            {
                Minha = JsonPainel.Bool(r, "minha"),
                Usuario = Json.Str(r, "usuario"),
                Dispositivo = Json.Str(r, "dispositivo"),
                Desde = Json.StrOuNull(r, "desde"),
                UltimaSync = Json.StrOuNull(r, "ultima_sync"),
            } : null,
            Extracao = l["extracao"] is JsonObject e ? new SituacaoExtracao(
                Json.Int(e, "pendentes"), Json.Int(e, "erros"), Json.Int(e, "processando"),
                Json.Int(e, "extraidos"), TrabalhoServidor.De(e["job"])) : null,
        }).ToList();
    }

    public Task<JsonObject> ReservarAsync(int cartorioId, int livroId, CancellationToken ct) =>
        PostJsonAsync("api/app/reservar", new JsonObject
        {
            ["cartorio_id"] = cartorioId, ["livro_id"] = livroId, ["dispositivo"] = Environment.MachineName,
        }, ct);

    public Task<JsonObject> LivroAsync(int cartorioId, int livroId, CancellationToken ct) =>
        GetJsonAsync($"api/app/livro?cartorio_id={cartorioId}&livro_id={livroId}", ct);

    /// <summary>Grava a imagem em <paramref name="destino"/> (largura 0 = o arquivo original).</summary>
    public async Task BaixarImagemAsync(int cartorioId, int livroId, string tipo, string arquivo, int largura,
        string destino, CancellationToken ct)
    {
        // tipo and arquivo are escaped, since they are file names placed in the query.
        using var req = new HttpRequestMessage(HttpMethod.Get, Url(
            $"api/app/imagem?cartorio_id={cartorioId}&livro_id={livroId}&tipo={Uri.EscapeDataString(tipo)}" +
            $"&arquivo={Uri.EscapeDataString(arquivo)}&largura={largura}"));
        // An error status throws here, before any file or folder is touched.
        using var resp = await EnviarAsync(req, ct).ConfigureAwait(false);
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        // Writes to a temporary file first, so a dropped connection never leaves half an image
        // under the final name.
        var temp = destino + ".baixando";
        try
        {
            await using (var arq = File.Create(temp))
                await resp.Content.CopyToAsync(arq, ct).ConfigureAwait(false);
            // Overwrites an older copy under the final name only after the whole body has been
            // written.
            File.Move(temp, destino, true);
        }
        catch (Exception e) when (e is HttpRequestException or IOException && !ct.IsCancellationRequested)
        {
            throw new ErroApi("sem_conexao", "A conexão caiu no meio do download da imagem.", 0);
        }
        finally { try { File.Delete(temp); } catch { } }
    }

    public Task DevolverAsync(int cartorioId, int livroId, CancellationToken ct) =>
        PostJsonAsync("api/app/devolver", new JsonObject { ["cartorio_id"] = cartorioId, ["livro_id"] = livroId }, ct);

    // ------------------------------------------------------------------ envio dos termos

    public async Task<List<ResultadoEnvio>> SalvarLoteAsync(int cartorioId, int livroId, List<ItemEnvio> itens,
        CancellationToken ct)
    {
        var corpo = new JsonObject
        {
            ["cartorio_id"] = cartorioId, ["livro_id"] = livroId,
            ["itens"] = new JsonArray(itens.Select(i =>
            {
                var campos = new JsonObject();
                // Each field is copied into its own object through the indexer, so a key repeated
                // in Campos keeps its last value.
                foreach (var (k, v) in i.Campos) campos[k] = v;
                return (JsonNode)new JsonObject
                {
                    ["id"] = i.Id, ["hash_base"] = i.HashBase, ["campos"] = campos,
                    ["rotacao"] = i.Rotacao, ["face"] = i.Face,
                };
            }).ToArray()),
        };
        var j = await PostJsonAsync("api/app/termos/salvar", corpo, ct).ConfigureAwait(false);
        return JsonPainel.Lista(j, "resultados").Select(r => new ResultadoEnvio
        {
            Id = Json.Int(r, "id"),
            Ok = JsonPainel.Bool(r, "ok"),
            Conflito = JsonPainel.Bool(r, "conflito"),
            Mensagem = Json.Str(r, "mensagem"),
            Termo = r["termo"]?.DeepClone() as JsonObject,
        }).ToList();
    }

    /// <summary>Uma edição do livro (numeração, inserir, excluir, faces, campos, dados do livro).</summary>
    public Task<JsonObject> SalvarDetalheTermoAsync(int cartorioId, int livroId, int termoId, string tipo,
        JsonObject operacao, CancellationToken ct)
    {
        // The caller's operation is cloned so it stays untouched. The ids and tipo set next
        // overwrite any keys of the same name it carried.
        var corpo = (JsonObject)operacao.DeepClone();
        corpo["cartorio_id"] = cartorioId;
        corpo["livro_id"] = livroId;
        corpo["termo_id"] = termoId;
        corpo["tipo"] = tipo;
        return PostJsonAsync("api/app/termos/edicao", corpo, ct);
    }

    /// <summary>Uma imagem nova de um termo: frente, verso ou extra.</summary>
    public Task<JsonObject> SalvarImagemTermoAsync(int cartorioId, int livroId, int termoId, string? face,
        string descricao, string? nome, byte[] bytes, CancellationToken ct)
    {
        // A missing face is sent as "frente" and a missing name as an empty field. The numbers use
        // invariant culture so they never carry local separators.
        var form = Formulario(new()
        {
            ["cartorio_id"] = cartorioId.ToString(CultureInfo.InvariantCulture),
            ["livro_id"] = livroId.ToString(CultureInfo.InvariantCulture),
            ["termo_id"] = termoId.ToString(CultureInfo.InvariantCulture),
            ["face"] = face ?? "frente", ["nome"] = nome ?? "", ["descricao"] = descricao,
        });
        // The file part is always named "arquivo"; without a name its file name is "imagem.jpg".
        form.Add(new ByteArrayContent(bytes), "arquivo", string.IsNullOrEmpty(nome) ? "imagem.jpg" : nome);
        return PostFormAsync("api/app/termos/imagem", form, ct);
    }

    // ------------------------------------------------------------------ cadastro

    public async Task<int> CriarLivroAsync(int cartorioId, ConfigLivro cfg, CancellationToken ct)
    {
        // The configuration goes out in the shape ArquivoSeguro.Json produces, with cartorio_id
        // added on top.
        var corpo = JsonSerializer.SerializeToNode(cfg, ArquivoSeguro.Json)!.AsObject();
        corpo["cartorio_id"] = cartorioId;
        var j = await PostJsonAsync("api/app/cadastro/livro", corpo, ct).ConfigureAwait(false);
        return Json.Int(j, "livro_id");
    }

    public async Task<ResumoEnvio> CadastroResumoAsync(int cartorioId, int livroId, CancellationToken ct)
    {
        var j = await GetJsonAsync($"api/app/cadastro/resumo?cartorio_id={cartorioId}&livro_id={livroId}", ct)
            .ConfigureAwait(false);
        // Reads an array of ids and drops any entry that is not a positive integer. A missing key
        // gives an empty set. Example: ["3", "x", 0, 5] becomes {3, 5}.
        HashSet<int> Ints(string k) => (j[k] as JsonArray)?
            .Select(x => int.TryParse(x?.ToString(), out var v) ? v : 0).Where(v => v > 0).ToHashSet() ?? new();
        return new ResumoEnvio
        {
            TotalTermos = Json.Int(j, "total_termos"),
            PdfTamanho = Json.Long(j, "pdf_tamanho"),
            PdfParcial = Json.Long(j, "pdf_parcial"),
            LimiteEnvio = Json.Long(j, "limite_envio"),
            PaginasEnviadas = Ints("paginas_enviadas"),
            PaginasComTermos = Ints("paginas_com_termos"),
            MiniaturasEnviadas = Ints("miniaturas_enviadas"),
            Recursos = (j["recursos"] as JsonArray)?.Select(x => x?.ToString() ?? "").ToHashSet() ?? new(),
        };
    }

    /// <summary>Uma página (e os termos recortados dela) em um só envio multipart.</summary>
    public Task<JsonObject> EnviarPaginaAsync(int cartorioId, int livroId, int pagina, Dictionary<string, byte[]> arquivos,
        JsonArray? termos, CancellationToken ct, string? paginaCopia = null)
    {
        var campos = new Dictionary<string, string>
        {
            ["cartorio_id"] = cartorioId.ToString(CultureInfo.InvariantCulture),
            ["livro_id"] = livroId.ToString(CultureInfo.InvariantCulture),
            ["pagina"] = pagina.ToString(CultureInfo.InvariantCulture),
        };
        // The terms go as one JSON text field and only when given, and likewise pagina_copia.
        if (termos is not null) campos["termos"] = termos.ToJsonString();
        if (paginaCopia is not null) campos["pagina_copia"] = paginaCopia;
        var form = Formulario(campos);
        // Each file's part is named by its key, with that key plus ".jpg" as the file name.
        foreach (var (nome, bytes) in arquivos)
            form.Add(new ByteArrayContent(bytes), nome, nome + ".jpg");
        return PostFormAsync("api/app/cadastro/pagina", form, ct);
    }

    public Task<JsonObject> FinalizarEnvioAsync(int cartorioId, int livroId, int totalPaginas, CancellationToken ct) =>
        PostJsonAsync("api/app/cadastro/finalizar", new JsonObject
        {
            ["cartorio_id"] = cartorioId, ["livro_id"] = livroId, ["total_paginas"] = totalPaginas,
        }, ct);

    /// <summary>Um pedaço do PDF; devolve quantos bytes o servidor já tem (de onde continuar).</summary>
    public async Task<long> PdfParteAsync(int cartorioId, int livroId, long offset, byte[] buffer, int count,
        CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post,
            Url($"api/app/cadastro/pdf-parte?cartorio_id={cartorioId}&livro_id={livroId}&offset={offset}"))
        {
            // The buffer is reused by the caller, so this request carries its own copy.
            Content = new ByteArrayContent(buffer.AsSpan(0, count).ToArray()),
        };
        // The chunk goes as raw bytes with the offset in the query, so no form encoding wraps it.
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        var j = await JsonAsync(req, ct).ConfigureAwait(false);
        return Json.Long(j, "offset");
    }

    public Task<JsonObject> PdfConcluirAsync(int cartorioId, int livroId, long tamanho, int totalPaginas,
        string nomeArquivo, CancellationToken ct) =>
        PostJsonAsync("api/app/cadastro/pdf-concluir", new JsonObject
        {
            ["cartorio_id"] = cartorioId, ["livro_id"] = livroId, ["tamanho"] = tamanho,
            ["total_paginas"] = totalPaginas, ["nome"] = nomeArquivo,
        }, ct);

    /// <summary>Um termo cadastrado à mão: imagem 0 é a frente, 1 o verso, as outras extras.</summary>
    public async Task<int> CriarTermoManualAsync(int cartorioId, int livroId, string numero, string folha,
        List<byte[]> imagens, CancellationToken ct)
    {
        var form = Formulario(new()
        {
            ["cartorio_id"] = cartorioId.ToString(CultureInfo.InvariantCulture),
            ["livro_id"] = livroId.ToString(CultureInfo.InvariantCulture),
            ["numero_termo"] = numero, ["folha"] = folha,
        });
        // The parts are numbered in list order, so the list order is what decides which image is
        // the front and which the back.
        for (var i = 0; i < imagens.Count; i++)
            form.Add(new ByteArrayContent(imagens[i]), "imagem" + i, $"imagem{i}.jpg");
        var j = await PostFormAsync("api/app/cadastro/termo-manual", form, ct).ConfigureAwait(false);
        return Json.Int(j, "termo_id");
    }

    // ------------------------------------------------------------------ painel, extração, ganhos

    public Task<JsonObject> PainelAsync(HttpMethod metodo, int cartorioId, string api, string query, JsonObject? corpo,
        CancellationToken ct) =>
        RotaAsync(metodo, $"api/painel/{Uri.EscapeDataString(api)}?cartorio_id={cartorioId}", query, corpo, ct);

    public Task<JsonObject> ExtracaoAsync(HttpMethod metodo, int cartorioId, string api, string query, JsonObject? corpo,
        CancellationToken ct) =>
        RotaAsync(metodo, $"api/extracao/{Uri.EscapeDataString(api)}?cartorio_id={cartorioId}", query, corpo, ct);

    /// <summary>Os ganhos de quem está logado, em todos os cartórios (o cartório, quando há, vem na query).</summary>
    public Task<JsonObject> GanhosAsync(HttpMethod metodo, string query, JsonObject? corpo, CancellationToken ct) =>
        RotaAsync(metodo, "api/ganhos?", query, corpo, ct);

    private Task<JsonObject> RotaAsync(HttpMethod metodo, string rota, string query, JsonObject? corpo,
        CancellationToken ct)
    {
        // The query is appended raw, so callers must escape it. Trace:
        // "api/painel/x?cartorio_id=3" with "a=1" becomes "…cartorio_id=3&a=1"; "api/ganhos?" with
        // "a=1" becomes "api/ganhos?a=1", and with no query it becomes "api/ganhos".
        if (!string.IsNullOrEmpty(query)) rota += (rota.EndsWith('?') ? "" : "&") + query;
        var req = new HttpRequestMessage(metodo, Url(rota.TrimEnd('?')));
        // Without a body the request carries no content at all, as a GET needs.
        if (corpo is not null)
            req.Content = new StringContent(corpo.ToJsonString(), Encoding.UTF8, "application/json");
        return JsonAsync(req, ct);
    }

    // ------------------------------------------------------------------ carga XML e municípios

    public Task<JsonObject> CargaLivrosAsync(int cartorioId, CancellationToken ct = default) =>
        GetJsonAsync($"api/app/carga/livros?cartorio_id={cartorioId}", ct);

    /// <summary>
    /// Baixa o XML da carga para <paramref name="pasta"/>, sem sobrescrever um arquivo de mesmo
    /// nome, e devolve o caminho, o nome, os registros e os livros.
    /// </summary>
    public async Task<(string caminho, string nome, int registros, int livros)> BaixarCargaAsync(int cartorioId,
        JsonObject pedido, string pasta, IProgress<long>? bytes, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Url($"api/app/carga/gerar?cartorio_id={cartorioId}"))
        {
            Content = new StringContent(pedido.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        using var resp = await EnviarAsync(req, ct).ConfigureAwait(false);
        // The file name is taken from the RFC 5987 form first, then the plain quoted form, and
        // otherwise from a name built from the local time.
        var sugerido = resp.Content.Headers.ContentDisposition?.FileNameStar
                       ?? resp.Content.Headers.ContentDisposition?.FileName?.Trim('"')
                       ?? $"carga_{DateTime.Now:yyyyMMdd_HHmmss}.xml";
        var nome = ArquivoCarga.NomeSeguro(sugerido);
        Directory.CreateDirectory(pasta);
        var caminho = ArquivoCarga.SemColisao(Path.Combine(pasta, nome));
        // A missing or non-numeric header counts as 0.
        int Cabecalho(string h) => resp.Headers.TryGetValues(h, out var v) && int.TryParse(v.FirstOrDefault(), out var n) ? n : 0;
        try
        {
            // The streams are declared inside the try, so both are closed before the catch deletes
            // the file.
            await using var origem = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var destino = File.Create(caminho);
            var buffer = new byte[81920];
            long total = 0;
            int lidos;
            while ((lidos = await origem.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await destino.WriteAsync(buffer.AsMemory(0, lidos), ct).ConfigureAwait(false);
                total += lidos;
                // Reports the running total of bytes, not the size of each chunk.
                bytes?.Report(total);
            }
        }
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException)
        {
            try { File.Delete(caminho); } catch { }
            // A requested cancellation rethrows the original exception after the cleanup; any
            // other failure becomes "sem_conexao".
            if (ct.IsCancellationRequested) throw;
            throw new ErroApi("sem_conexao", "A conexão caiu no meio do download da carga.", 0);
        }
        // A file cut short ends without the closing tag of its root: it is not kept.
        if (!ArquivoCarga.Completo(caminho))
        {
            try { File.Delete(caminho); } catch { }
            throw new ErroApi("sem_conexao", "A carga chegou incompleta. Tente de novo.", 0);
        }
        // The returned name is read back from the path, which may differ from the suggested one
        // after the collision check.
        return (caminho, Path.GetFileName(caminho), Cabecalho("X-Registros"), Cabecalho("X-Livros"));
    }

    public async Task<List<Municipio>> CidadesAsync(CancellationToken ct = default)
    {
        var j = await GetJsonAsync("api/app/cidades", ct).ConfigureAwait(false);
        return JsonPainel.Lista(j, "cidades").Select(m => new Municipio
        {
            Id = Json.Int(m, "id"), Nome = Json.Str(m, "nome"), Uf = Json.Str(m, "uf"), Label = Json.Str(m, "label"),
        }).ToList();
    }

    // ------------------------------------------------------------------ transporte

    private string Url(string rota) => Servidor.TrimEnd('/') + "/" + rota;

    private Task<JsonObject> GetJsonAsync(string rota, CancellationToken ct) =>
        JsonAsync(new HttpRequestMessage(HttpMethod.Get, Url(rota)), ct);

    private Task<JsonObject> PostJsonAsync(string rota, JsonObject corpo, CancellationToken ct) =>
        JsonAsync(new HttpRequestMessage(HttpMethod.Post, Url(rota))
        {
            Content = new StringContent(corpo.ToJsonString(), Encoding.UTF8, "application/json"),
        }, ct);

    private Task<JsonObject> PostFormAsync(string rota, MultipartFormDataContent form, CancellationToken ct) =>
        JsonAsync(new HttpRequestMessage(HttpMethod.Post, Url(rota)) { Content = form }, ct);

    /// <summary>
    /// Each field becomes a UTF-8 text part named by its key.
    /// </summary>
    private static MultipartFormDataContent Formulario(Dictionary<string, string> campos)
    {
        var form = new MultipartFormDataContent();
        foreach (var (k, v) in campos) form.Add(new StringContent(v, Encoding.UTF8), k);
        return form;
    }

    /// <summary>Envia e lê a resposta como um objeto JSON.</summary>
    private async Task<JsonObject> JsonAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // Both the request and the response are disposed here, so callers hand over ownership of
        // the request.
        using (req)
        using (var resp = await EnviarAsync(req, ct).ConfigureAwait(false))
        {
            string texto;
            // A body cut off mid-read outside a cancellation becomes "sem_conexao".
            try { texto = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
            catch (Exception e) when (e is HttpRequestException or IOException && !ct.IsCancellationRequested)
            {
                throw new ErroApi("sem_conexao", "A conexão com o Vênus caiu no meio da resposta.", 0);
            }
            try
            {
                // Only a JSON object is accepted. An array, a scalar, the literal null, an empty
                // body or invalid text all fall through to "resposta_invalida", even under a
                // success status.
                if (JsonNode.Parse(texto) is JsonObject j) return j;
            }
            catch (JsonException) { }
            throw new ErroApi("resposta_invalida", $"Resposta inesperada do Vênus ({(int)resp.StatusCode}).", (int)resp.StatusCode);
        }
    }

    /// <summary>
    /// Manda o pedido com o token. Sem rede ou sem resposta no tempo: "sem_conexao". Uma resposta
    /// de erro vira <see cref="ErroApi"/> com o código e a mensagem do servidor.
    /// </summary>
    private async Task<HttpResponseMessage> EnviarAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // Without a token, as during the login call, no Authorization header is sent.
        if (Token.Length > 0) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        req.Headers.UserAgent.Add(new ProductInfoHeaderValue("GalraRio", AppInfo.Versao));
        HttpResponseMessage resp;
        try
        {
            // Returns once the headers arrive, so the downloads can stream the body to disk
            // instead of holding it in memory.
            resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            throw new ErroApi("sem_conexao", "Sem conexão com o Vênus.", 0);
        }
        if (resp.IsSuccessStatusCode) return resp;
        // The error response is disposed after its body has been read into the exception.
        using (resp) throw await ErroDaRespostaAsync(resp, ct).ConfigureAwait(false);
    }

    private static async Task<ErroApi> ErroDaRespostaAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        var status = (int)resp.StatusCode;
        JsonObject? j = null;
        // An unreadable or non-object body leaves j null, and the status alone then decides the
        // code.
        try { j = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)) as JsonObject; }
        catch (Exception e) when (e is JsonException or HttpRequestException or IOException) { }
        var erro = j?["erro"] as JsonObject;
        // The code is looked up in erro.codigo, then in the top-level codigo, code and error keys.
        // The message is looked up in erro.mensagem, then mensagem and message.
        var codigo = Json.Str(erro, "codigo", Json.Str(j, "codigo", Json.Str(j, "code", Json.Str(j, "error"))));
        var mensagem = Json.Str(erro, "mensagem", Json.Str(j, "mensagem", Json.Str(j, "message")));
        // The status overrides the body's code for 401, 429 and 5xx. Any other status keeps the
        // server's code. A body that is not a JSON object gives "resposta_invalida", and an object
        // without a code gives "erro". Example: 404 with {"mensagem":"x"} gives "erro" and "x".
        if (status == 401)
        {
            codigo = "token_invalido";
            if (mensagem.Length == 0) mensagem = "Sua sessão no Vênus terminou. Entre novamente.";
        }
        else if (status == 429) codigo = "muitas_requisicoes";
        else if (status >= 500) codigo = "erro_interno";
        else if (j is null || codigo.Length == 0) codigo = j is null ? "resposta_invalida" : "erro";
        // A status of 500 or above gets a "try again later" text. Any other refusal without a
        // message gets the generic one with the status number.
        if (mensagem.Length == 0)
            mensagem = status >= 500 ? $"O Vênus está com problemas agora ({status}). Tente de novo daqui a pouco."
                : $"O Vênus recusou o pedido ({status}).";
        return new ErroApi(codigo, mensagem, status);
    }
}
