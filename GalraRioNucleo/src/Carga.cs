/*
 * Loads the book list for a cartório from JSON, sorts it by book number, and downloads the XML
 * load files for the chosen books. ApiCarga gets its ApiVenus, cartório and user from factories at
 * each call. ListarAsync writes the raw reply to a per-user, per-cartório cache, which Guardada
 * reads back. ExportarAsync sends one request for a single book type and reports the file's path,
 * counts and size. ArquivoCarga holds file-name helpers and a check for a truncated file. Cidades
 * keeps a municipality list on disk, refreshes it when it is older than 30 days, and searches it
 * by lowercase keys with accents removed, built once in Definir.
 */
namespace GalraRio.Nucleo;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

public sealed record UltimaCarga(DateTime? Em, int Registros, string Origem, string? Usuario, int Novos);

public sealed record ResultadoCarga(string Caminho, string Nome, int Registros, int Livros, long Bytes);

/// <summary>
/// Um livro da lista de cargas, com o que a carga sabe sobre ele.
/// </summary>
public sealed class LivroCarga
{
    public int Id { get; set; }
    public string NumeroLivro { get; set; } = "";
    public string TipoLivro { get; set; } = TiposLivro.Nascimento;   // NASCIMENTO | CASAMENTO | OBITO
    public string? TipoCasamento { get; set; }
    public int? Ano { get; set; }
    public string Descricao { get; set; } = "";
    public string Status { get; set; } = "";
    public int Termos { get; set; }
    public int Revisados { get; set; }
    public int Faltantes { get; set; }
    public int FaltantesRevisados { get; set; }
    public int Extraidos { get; set; }
    public int Pendentes { get; set; }
    public int Erros { get; set; }
    public UltimaCarga? UltimaCarga { get; set; }

    public string Titulo => TiposLivro.Letra(TipoLivro, TipoCasamento) + "-" + NumeroLivro;
    /// <summary>
    /// Clamped at zero, so if Revisados ever exceeds Termos this gives 0 rather than a negative
    /// count.
    /// </summary>
    public int ARevisar => Math.Max(0, Termos - Revisados);
    /// <summary>
    /// A book with no terms gives 0 instead of dividing by zero; 30 reviewed of 120 terms gives
    /// 0.25.
    /// </summary>
    public double Fracao => Termos == 0 ? 0 : (double)Revisados / Termos;
    public bool Exportavel => Revisados > 0;

    /// <summary>
    /// Termos is tested first, so a book with 0 terms is SemTermos even if Revisados is positive,
    /// and Revisados equal to or above Termos counts as Completo.
    /// </summary>
    public SituacaoCarga Situacao =>
        Termos == 0 ? SituacaoCarga.SemTermos :
        Revisados == 0 ? SituacaoCarga.SemRevisados :
        Revisados < Termos ? SituacaoCarga.Parcial : SituacaoCarga.Completo;

    /// <summary>Crescimento desde a última carga: é o que justifica baixar o livro de novo.</summary>
    public bool TemNovidade => Revisados > 0 && (UltimaCarga is null || UltimaCarga.Novos > 0);

    /// <summary>
    /// An empty or blank search matches every book. A missing year becomes "", and the trimmed
    /// query is checked against the number, the title, the year and the description.
    /// </summary>
    public bool Combina(string busca)
    {
        if (string.IsNullOrWhiteSpace(busca)) return true;
        var q = busca.Trim();
        return NumeroLivro.Contains(q, StringComparison.OrdinalIgnoreCase)
            || Titulo.Contains(q, StringComparison.OrdinalIgnoreCase)
            || (Ano?.ToString() ?? "").Contains(q)
            || Descricao.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Ordena "1", "2", "10" pela parte numérica, e não como texto comum.</summary>
    public static int CompararNumero(string a, string b)
    {
        // Each side is split into the text before the first digit run, that run as a number, and
        // the rest. Parts are compared in that order. For "A10" against "A2", the prefixes "A" tie
        // and 2 < 10, so "A2" sorts first.
        var (pa, na, sa) = Separar(a);
        var (pb, nb, sb) = Separar(b);
        var c = string.Compare(pa, pb, StringComparison.OrdinalIgnoreCase);
        return c != 0 ? c : na.CompareTo(nb) == 0 ? string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase) : na.CompareTo(nb);

        static (string, long, string) Separar(string s)
        {
            // A string with no digits, or with a digit run that long.TryParse rejects, gets
            // long.MaxValue, so it sorts after numbered strings with the same prefix.
            int i = 0; while (i < s.Length && !char.IsDigit(s[i])) i++;
            int j = i; while (j < s.Length && char.IsDigit(s[j])) j++;
            return (s[..i], j > i && long.TryParse(s[i..j], out var n) ? n : long.MaxValue, s[j..]);
        }
    }

    public static LivroCarga De(JsonObject l)
    {
        // If ultima_carga is missing or is not an object, UltimaCarga is null, and TemNovidade
        // then treats a reviewed book as new.
        var uc = l["ultima_carga"] as JsonObject;
        return new LivroCarga
        {
            Id = Json.Int(l, "id"),
            NumeroLivro = Json.Str(l, "numero_livro"),
            TipoLivro = Json.Str(l, "tipo_livro", TiposLivro.Nascimento).ToUpperInvariant(),
            TipoCasamento = Json.StrOuNull(l, "tipo_casamento"),
            Ano = Json.IntOuNull(l, "ano"),
            Descricao = Json.Str(l, "descricao"),
            Status = Json.Str(l, "status"),
            Termos = Json.Int(l, "termos"),
            Revisados = Json.Int(l, "revisados"),
            Faltantes = Json.Int(l, "faltantes"),
            FaltantesRevisados = Json.Int(l, "faltantes_revisados"),
            Extraidos = Json.Int(l, "extraidos"),
            Pendentes = Json.Int(l, "pendentes"),
            Erros = Json.Int(l, "erros"),
            UltimaCarga = uc is null ? null : new UltimaCarga(
                JsonPainel.Data(uc, "em"), Json.Int(uc, "registros"), Json.Str(uc, "origem"),
                Json.StrOuNull(uc, "usuario"), Json.Int(uc, "novos")),
        };
    }
}

public sealed class ListaCarga
{
    public List<LivroCarga> Livros { get; set; } = new();
    public string Cns { get; set; } = "";
    public DateTime? GeradoEm { get; set; }

    /// <summary>
    /// Ties on book number, as CompararNumero judges them, are broken by Id, so the order is the
    /// same on every load.
    /// </summary>
    public static ListaCarga De(JsonObject d) => new()
    {
        Livros = JsonPainel.Lista(d, "livros").Select(LivroCarga.De)
                    .OrderBy(l => l.NumeroLivro, Comparer<string>.Create(LivroCarga.CompararNumero))
                    .ThenBy(l => l.Id).ToList(),
        Cns = Json.Str(d, "cns"),
        GeradoEm = JsonPainel.Data(d, "gerado_em"),
    };
}

public static class ArquivoCarga
{
    /// <summary>
    /// Any value other than the Casamento and Obito constants, unknown ones included, maps to
    /// "nascimento".
    /// </summary>
    public static string Tipo(string tipoLivro) => tipoLivro switch
    {
        TiposLivro.Casamento => "casamento",
        TiposLivro.Obito => "obito",
        _ => "nascimento",
    };

    public static string NomeSeguro(string nome)
    {
        // Invalid characters and the listed reserved ones become hyphens before trimming. Adding
        // those explicitly makes the result the same on every OS.
        var limpo = new string(nome.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|'
            ? '-' : c).ToArray()).Trim();
        if (!limpo.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) limpo += ".xml";
        // The cap is 150 characters: a 200-character name keeps its first 146 characters plus
        // ".xml". Truncating can cut off an existing extension, which is then added back.
        return limpo.Length > 150 ? limpo[..146] + ".xml" : limpo;
    }

    public static string SemColisao(string caminho)
    {
        // A free path comes back unchanged. Otherwise it tries "nome (2).ext", then "nome
        // (3).ext", and so on until one does not exist.
        if (!File.Exists(caminho)) return caminho;
        var diretorio = Path.GetDirectoryName(caminho)!;
        var nome = Path.GetFileNameWithoutExtension(caminho);
        var extensao = Path.GetExtension(caminho);
        var i = 2;
        while (true)
        {
            var candidato = Path.Combine(diretorio, $"{nome} ({i}){extensao}");
            if (!File.Exists(candidato)) return candidato;
            i++;
        }
    }

    /// <summary>
    /// Arquivo íntegro termina na tag de fechamento da raiz; um download interrompido não passa por isto.
    /// </summary>
    public static bool Completo(string arquivo)
    {
        try
        {
            using var s = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Only the last 256 bytes at most are read. A multibyte character split at the start
            // of that tail cannot affect the check at its end.
            var cauda = (int)Math.Min(s.Length, 256);
            if (cauda == 0) return false;
            s.Seek(-cauda, SeekOrigin.End);
            var bytes = new byte[cauda];
            s.ReadExactly(bytes);
            return Encoding.UTF8.GetString(bytes).TrimEnd().EndsWith("</CARGAREGISTROS>", StringComparison.Ordinal);
        }
        catch { return false; }
    }
}

public sealed class ApiCarga
{
    /// <summary>
    /// These are factories called at each use, so a change of API client, cartório or user applies
    /// to the next call.
    /// </summary>
    private readonly Func<ApiVenus> _api;
    private readonly Func<int> _cartorio;
    private readonly Func<int> _usuario;

    public ApiCarga(Func<ApiVenus> api, Func<int> cartorio, Func<int> usuario)
    {
        _api = api;
        _cartorio = cartorio;
        _usuario = usuario;
    }

    public static string Pasta => Pastas.Criar(Path.Combine(Pastas.Raiz, "cargas-xml"));

    /// <summary>Cache por usuário e cartório.</summary>
    private string ArquivoCache => Path.Combine(
        Pastas.Criar(Path.Combine(Pastas.Raiz, "cache")), $"carga_{_usuario()}_{_cartorio()}.json");

    /// <summary>
    /// O último resultado deste cartório, para a janela abrir com os números na tela.
    /// Null quando este usuário ainda não abriu a carga.
    /// </summary>
    public ListaCarga? Guardada()
    {
        // A cache that is unreadable or cannot be parsed is treated the same as no cache.
        try
        {
            var lido = ArquivoSeguro.LerJson<JsonObject>(ArquivoCache);
            return lido is null ? null : ListaCarga.De(lido);
        }
        catch { return null; }
    }

    public async Task<ListaCarga> ListarAsync(CancellationToken ct = default)
    {
        // API errors propagate to the caller. A failure to write the cache is only logged, so the
        // freshly fetched list is still returned.
        var dados = await _api().CargaLivrosAsync(_cartorio(), ct).ConfigureAwait(false);
        try { ArquivoSeguro.GravarJson(ArquivoCache, dados); }
        catch (Exception ex) { Log.Escrever("carga", ex.Message); }
        return ListaCarga.De(dados);
    }

    /// <summary>
    /// Baixa os XML dos livros escolhidos.
    /// </summary>
    public async Task<ResultadoCarga> ExportarAsync(
        IReadOnlyCollection<LivroCarga> livros, bool somenteFaltantes, string? pasta = null,
        IProgress<long>? bytes = null, CancellationToken ct = default)
    {
        // Both checks run before any network call. After them, tipos holds exactly one entry, so
        // tipos[0] is safe to read.
        if (livros.Count == 0) throw new ErroApi("dados_invalidos", "Selecione ao menos um livro.", 0);

        var tipos = livros.Select(l => l.TipoLivro).Distinct().ToList();
        if (tipos.Count > 1)
            throw new ErroApi("dados_invalidos", "Uma carga reúne livros de um único tipo (nascimento, casamento ou óbito).", 0);

        var pedido = new JsonObject
        {
            ["tipo"] = ArquivoCarga.Tipo(tipos[0]),
            ["livro_ids"] = new JsonArray(livros.Select(l => (JsonNode)JsonValue.Create(l.Id)!).ToArray()),
            ["faltantes"] = somenteFaltantes,
        };
        // The download goes to the given folder, or to Pasta when it is null, and reports byte
        // progress through the bytes callback.
        var (caminho, nome, registros, total) =
            await _api().BaixarCargaAsync(_cartorio(), pedido, pasta ?? Pasta, bytes, ct).ConfigureAwait(false);

        Log.Escrever("carga", $"{nome}: {registros} registro(s) de {total} livro(s)");
        // The size comes from the file on disk after the download finishes.
        return new ResultadoCarga(caminho, nome, registros, total, new FileInfo(caminho).Length);
    }
}

/// <summary>
/// Cadastro de municípios, guardado em disco e pesquisável por nome.
/// </summary>
public sealed class Cidades
{
    private static string Caminho => Path.Combine(Pastas.Raiz, "cidades.json");

    private List<Municipio> _lista = new();
    /// <summary>
    /// _indice pairs each normalized label with its municipality for searching, and _chaves maps an
    /// Id to its key for Corresponde.
    /// </summary>
    private List<(string Chave, Municipio M)> _indice = new();
    private Dictionary<int, string> _chaves = new();

    public int Total => _lista.Count;
    public bool Carregadas => _lista.Count > 0;

    public void CarregarDoDisco()
    {
        var gravada = ArquivoSeguro.LerJson<List<Municipio>>(Caminho);
        if (gravada is { Count: > 0 }) Definir(gravada);
    }

    /// <summary>Baixa de novo a cada 30 dias; uma falha não apaga a lista anterior.</summary>
    public async Task AtualizarSeNecessarioAsync(ApiVenus api, CancellationToken ct = default)
    {
        // The list counts as old when the file is missing or was last written more than 30 days
        // ago by local time.
        var antiga = !File.Exists(Caminho) || File.GetLastWriteTime(Caminho) < DateTime.Now.AddDays(-30);
        // A download is skipped only when the list is loaded and the file is fresh. A fresh file
        // that was never loaded still triggers a download.
        if (Carregadas && !antiga) return;
        try
        {
            var lista = await api.CidadesAsync(ct).ConfigureAwait(false);
            // A reply of 1000 entries or fewer is discarded, keeping the previous list. Only
            // ErroApi is caught, so other exceptions propagate.
            if (lista.Count > 1000)
            {
                ArquivoSeguro.GravarJson(Caminho, lista);
                Definir(lista);
            }
        }
        catch (ErroApi e) { Log.Escrever("cidades", e.Message); }
    }

    public void Definir(List<Municipio> lista)
    {
        _lista = lista;
        // A chave normalizada fica no índice, para não recalcular o texto a cada comparação.
        _indice = lista.Select(m => (Normalizar(m.Label), m)).ToList();
        // When Ids repeat, the first entry's key wins.
        _chaves = _indice.GroupBy(x => x.M.Id).ToDictionary(g => g.Key, g => g.First().Chave);
    }

    public IReadOnlyList<Municipio> Todas => _lista;

    public bool Corresponde(Municipio m, string texto)
    {
        var q = Normalizar(texto);
        if (q.Length == 0) return false;
        // An empty query never matches. A municipality missing from _chaves has its label
        // normalized on the spot.
        return (_chaves.TryGetValue(m.Id, out var chave) ? chave : Normalizar(m.Label)).Contains(q);
    }

    public List<Municipio> Buscar(string texto, int limite = 20)
    {
        var q = Normalizar(texto);
        // A query shorter than two characters returns nothing. Keys that start with the query come
        // first, then the rest alphabetically by key, up to the limit.
        if (q.Length < 2) return new();
        return _indice.Where(x => x.Chave.Contains(q))
            .OrderBy(x => x.Chave.StartsWith(q) ? 0 : 1).ThenBy(x => x.Chave)
            .Take(limite).Select(x => x.M).ToList();
    }

    public Municipio? Encontrar(string texto)
    {
        // "Santos - SP" becomes "santos/sp", and index keys are compared with their hyphens turned
        // the same way and their spaces removed, so "Santos/SP" and "Embu-Guaçu/SP" match as well.
        var q = Normalizar(texto).Replace(" - ", "/").Replace("-", "/").Replace(" ", "");
        if (q.Length == 0) return null;
        // When nothing matches, FirstOrDefault yields a default tuple, and its M is returned.
        return _indice.FirstOrDefault(x => x.Chave.Replace("-", "/").Replace(" ", "") == q).M;
    }

    /// <summary>
    /// A code that is not an integer returns null without searching.
    /// </summary>
    public Municipio? PorCodigo(string codigo) =>
        int.TryParse(codigo, out var id) ? _lista.FirstOrDefault(m => m.Id == id) : null;

    public static string Normalizar(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        // FormD splits accented letters into a base letter plus marks, the marks are dropped, and
        // FormC recomposes the rest, so "São Paulo" becomes "sao paulo".
        var n = s.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(n.Length);
        foreach (var c in n)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
