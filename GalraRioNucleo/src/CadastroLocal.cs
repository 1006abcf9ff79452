/*
 * Holds a book registration draft saved on disk and the repository that stores each draft as
 * cadastro.json in its own folder under a "cadastros" root. CadastroLocal carries the book config,
 * origin, state, source files, and either prepared pages or manual terms, and derives counts and
 * readiness from them. Properties marked JsonIgnore are computed or reassigned after loading
 * rather than written to disk. RepositorioCadastros creates a folder named by the draft Id, saves
 * the JSON, reopens drafts by restoring their folder path, lists a user's unsent drafts for an
 * office, and deletes draft folders.
 */
namespace GalraRio.Nucleo;

using System.Text.Json.Serialization;

public enum OrigemCadastro { PdfUnico, PdfPorPagina, Manual }
public enum EstadoCadastro { Preenchendo, Preparando, Pronto, Enviando, Enviado, ComPendencias, Erro }

public sealed class FonteCadastro
{
    public string Arquivo { get; set; } = "";
    public int Paginas { get; set; }
    public long Tamanho { get; set; }
}

public sealed record FontePagina(string Arquivo, int Indice, TipoFonte Tipo);

public sealed class ResumoEnvio
{
    public int TotalTermos { get; set; }
    public long PdfTamanho { get; set; }
    public long PdfParcial { get; set; }
    public long LimiteEnvio { get; set; }
    public HashSet<int> PaginasEnviadas { get; set; } = new();
    public HashSet<int> PaginasComTermos { get; set; } = new();
    public HashSet<int> MiniaturasEnviadas { get; set; } = new();
    public HashSet<string> Recursos { get; set; } = new();
}

public sealed class TermoPreparado
{
    public string Arquivo { get; set; } = "";
    public string Posicao { get; set; } = "";
    public string NumeroTermo { get; set; } = "";
    public string Folha { get; set; } = "";
    public string? ArquivoVerso { get; set; }
}

public sealed class PaginaPreparada
{
    public int Pagina { get; set; }
    public string Fonte { get; set; } = "";
    /// <summary>
    /// The page number is padded to three digits, so page 7 gives "pagina_007.jpg", while page 1234
    /// gives "pagina_1234.jpg".
    /// </summary>
    [JsonIgnore] public string ArquivoPagina => $"pagina_{Pagina:000}.jpg";
    /// <summary>
    /// A new record is built from Fonte, Indice and Tipo on each access, and it is not serialized.
    /// </summary>
    [JsonIgnore] public FontePagina FontePagina => new(Fonte, Indice, Tipo);
    public int Indice { get; set; }
    public TipoFonte Tipo { get; set; }
    public List<TermoPreparado> Termos { get; set; } = new();
    public int? PaginaVerso { get; set; }
    public bool Pronta { get; set; }
    public bool Enviada { get; set; }
}

public sealed class TermoManualPreparado
{
    public string Numero { get; set; } = "";
    public string Folha { get; set; } = "";
    public List<string> Imagens { get; set; } = new();
    /// <summary>Fotos como sairam da camera, intocadas (so preparadas se o usuario desmarcar a correcao automatica).</summary>
    public List<string> Originais { get; set; } = new();
    /// <summary>Id do termo ja recebido pelo servidor (preenchido no preparo). Quando existe, esta foto
    /// vira so a montagem do PDF: pular esta variavel duplicaria o termo e o PDF no cartorio.</summary>
    public int TermoId { get; set; }
    /// <summary>
    /// Enviado is derived only from TermoId, so a TermoId of zero means the server has not yet
    /// received the term.
    /// </summary>
    [JsonIgnore] public bool Enviado => TermoId != 0;
}

public sealed class CadastroLocal
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, and Novo uses this Id as the draft's
    /// folder name.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public int UsuarioId { get; set; }
    public int CartorioId { get; set; }
    /// <summary>Liga este rascunho ao livro do servidor onde foi criado, para retomar de onde parou.</summary>
    public int LivroId { get; set; }
    public ConfigLivro Config { get; set; } = new();
    public OrigemCadastro Origem { get; set; }
    public EstadoCadastro Estado { get; set; } = EstadoCadastro.Preenchendo;

    public List<FonteCadastro> Fontes { get; set; } = new();
    public List<PaginaPreparada> Paginas { get; set; } = new();
    public List<TermoManualPreparado> Manuais { get; set; } = new();

    public string? PdfNome { get; set; }
    public long PdfTamanho { get; set; }
    public bool PdfEnviado { get; set; }
    public string? UltimoErro { get; set; }

    public DateTime CriadoEm { get; set; } = DateTime.Now;
    public DateTime AtualizadoEm { get; set; } = DateTime.Now;
    /// <summary>So em memoria: para nao gravar o rascunho inteiro a cada pagina preparada.</summary>
    [JsonIgnore] public DateTime UltimaGravacao { get; set; }

    /// <summary>Mantem o rascunho na fila mesmo depois de criar o livro, para conferir ou completar depois.</summary>
    public bool NaFila { get; set; }
    public bool Pausado { get; set; }
    public int? TrabalhoServidor { get; set; }
    public bool EnviarAposPreparar { get; set; } = true;
    public OpcoesExtracao Extracao { get; set; } = new();

    /// <summary>
    /// Pasta is not serialized, so Novo and Abrir must set it. Every path property below is built
    /// from it, and while it is empty those paths resolve relative to the working directory.
    /// </summary>
    [JsonIgnore] public string Pasta { get; set; } = "";
    [JsonIgnore] public string PastaPaginas => Path.Combine(Pasta, "paginas");
    [JsonIgnore] public string PastaTermos => Path.Combine(Pasta, "termos");
    [JsonIgnore] public string PastaMini => Path.Combine(Pasta, "paginas_mini");
    [JsonIgnore] public string PastaView => Path.Combine(Pasta, "paginas_view");
    [JsonIgnore] public string PastaManuais => Path.Combine(Pasta, "manuais");
    [JsonIgnore] public string CaminhoPdf => Path.Combine(Pasta, "livro.pdf");

    [JsonIgnore]
    public string Titulo => "Livro " + TiposLivro.Letra(Config.TipoLivro, Config.TipoCasamento) + "-" + Config.NumeroLivro;

    [JsonIgnore] public int TotalPaginas => Paginas.Count;
    [JsonIgnore] public int PaginasProntas => Paginas.Count(p => p.Pronta);
    [JsonIgnore] public int PaginasEnviadas => Paginas.Count(p => p.Enviada);
    /// <summary>
    /// Manual drafts count their manual terms. Other drafts sum the terms on each page, so pages
    /// holding 2, 0 and 3 terms give 5.
    /// </summary>
    [JsonIgnore] public int TotalTermos => Origem == OrigemCadastro.Manual ? Manuais.Count : Paginas.Sum(p => p.Termos.Count);
    /// <summary>
    /// A PdfUnico draft also needs livro.pdf to exist, a Manual draft needs at least one manual
    /// term, and a PdfPorPagina draft needs every page ready. An empty page list is never ready.
    /// </summary>
    [JsonIgnore] public bool Pronto => Origem == OrigemCadastro.PdfUnico
        ? Paginas.Count > 0 && Paginas.All(p => p.Pronta) && File.Exists(CaminhoPdf)
        : Origem == OrigemCadastro.Manual ? Manuais.Count > 0 : Paginas.Count > 0 && Paginas.All(p => p.Pronta);

    /// <summary>
    /// Adds up the sizes of all files in the folder and its subfolders. A missing folder, or any
    /// error while enumerating, gives 0.
    /// </summary>
    public long TamanhoEmDisco()
    {
        try
        {
            return Directory.Exists(Pasta)
                ? new DirectoryInfo(Pasta).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
                : 0;
        }
        catch { return 0; }
    }
}

public sealed record ProgressoCadastro(string Etapa, int Feitos, int Total, long Bytes = 0, long BytesTotal = 0,
    string Fase = "preparar");
public sealed record ResultadoCadastro(int Paginas, int TermosCriados, int PaginasPuladas, List<string> Avisos)
{
    public ResumoExtracao? Extracao { get; init; }
}

public sealed class RepositorioCadastros
{
    /// <summary>
    /// Each access combines Pastas.Raiz with "cadastros" and passes the result through
    /// Pastas.Criar.
    /// </summary>
    public string Raiz => Pastas.Criar(Path.Combine(Pastas.Raiz, "cadastros"));
    /// <summary>
    /// Only Salvar and Excluir take this lock, and only against other calls on the same repository
    /// instance. Abrir and Listar read without it.
    /// </summary>
    private readonly object _trava = new();

    public CadastroLocal Novo(int usuarioId, int cartorioId, ConfigLivro config, int livroId = 0)
    {
        var cadastro = new CadastroLocal { UsuarioId = usuarioId, CartorioId = cartorioId, Config = config, LivroId = livroId };
        cadastro.Pasta = Path.Combine(Raiz, cadastro.Id);
        // The folder must exist before Salvar writes cadastro.json inside it.
        Directory.CreateDirectory(cadastro.Pasta);
        Salvar(cadastro);
        return cadastro;
    }

    public void Salvar(CadastroLocal cadastro)
    {
        lock (_trava)
        {
            // The timestamp is set inside the lock just before writing, so Listar's newest-first
            // order follows the latest save.
            cadastro.AtualizadoEm = DateTime.Now;
            ArquivoSeguro.GravarJson(Path.Combine(cadastro.Pasta, "cadastro.json"), cadastro);
        }
    }

    public CadastroLocal? Abrir(string id)
    {
        // The id goes through Pastas.NomeSeguro before it becomes part of the path.
        var pasta = Path.Combine(Raiz, Pastas.NomeSeguro(id));
        var c = ArquivoSeguro.LerJson<CadastroLocal>(Path.Combine(pasta, "cadastro.json"));
        // Pasta is not part of the JSON, so it is restored from the folder the draft was read
        // from.
        if (c is not null) c.Pasta = pasta;
        return c;
    }

    public List<CadastroLocal> Listar(int usuarioId, int cartorioId)
    {
        var lista = new List<CadastroLocal>();
        foreach (var dir in Directory.GetDirectories(Raiz))
        {
            var c = Abrir(Path.GetFileName(dir));
            // Skips unreadable folders, drafts of another user or office, and drafts already in
            // the Enviado state.
            if (c is null || c.UsuarioId != usuarioId || c.CartorioId != cartorioId || c.Estado == EstadoCadastro.Enviado) continue;
            lista.Add(c);
        }
        // Most recently saved drafts come first.
        return lista.OrderByDescending(c => c.AtualizadoEm).ToList();
    }

    /// <summary>Encontra o rascunho que deu origem a este livro, se ele ainda estiver no computador.</summary>
    public CadastroLocal? DoLivro(int usuarioId, int cartorioId, int livroId)
    {
        // A livroId of zero or less means no book link, so no scan is made. Because Listar skips
        // Enviado drafts, a draft already sent is not found here.
        if (livroId <= 0) return null;
        return Listar(usuarioId, cartorioId).FirstOrDefault(c => c.LivroId == livroId);
    }

    public void Excluir(CadastroLocal cadastro)
    {
        lock (_trava)
        {
            // A failed delete is only logged, and the caller is not told, so the folder may
            // remain.
            try { if (Directory.Exists(cadastro.Pasta)) Directory.Delete(cadastro.Pasta, true); }
            catch (Exception ex) { Log.Escrever("cadastro", "excluir: " + ex.Message); }
        }
    }
}
