/*
 * Holds the data models for registry offices, book types, server and local books, terms and
 * images. `LivroLocal` aggregates terms, images and edit operations, each with an `EstadoSync`,
 * and derives counts from them. `ResumoLivroLocal.De` copies those counts into a flat summary.
 * `TiposLivro` maps the type codes to display names and book letters, used by `LivroLocal.Titulo`.
 */
namespace GalraRio.Nucleo;

public sealed class Cartorio
{
    public int Id { get; set; }
    public string Nome { get; set; } = "";
    public string Cns { get; set; } = "";

    /// <summary>
    /// E.g. Nome "Ofício 1" and Cns "123" give "Ofício 1 (CNS 123)"; an empty or null CNS gives the
    /// name alone.
    /// </summary>
    public override string ToString() =>
        string.IsNullOrEmpty(Cns) ? Nome : Nome + " (CNS " + Cns + ")";
}

public static class TiposLivro
{
    public const string Nascimento = "NASCIMENTO";
    public const string Casamento = "CASAMENTO";
    public const string Obito = "OBITO";

    public static readonly string[] Todos = [Nascimento, Casamento, Obito];

    /// <summary>
    /// Null or any unknown code falls back to "Nascimento", and `Letra` likewise falls back to "A".
    /// </summary>
    public static string Nome(string? tipo) => tipo switch
    {
        Casamento => "Casamento",
        Obito => "Óbito",
        _ => "Nascimento"
    };

    /// <summary>Letra do livro: A (nascimento), B / B-Auxiliar (casamento civil / religioso), C (óbito).</summary>
    public static string Letra(string? tipo, string? tipoCasamento) => tipo switch
    {
        Casamento => tipoCasamento == "RELIGIOSO" ? "B-Auxiliar" : "B",
        Obito => "C",
        _ => "A"
    };
}

public sealed class ReservaInfo
{
    public bool Minha { get; set; }
    public string Usuario { get; set; } = "";
    public string Dispositivo { get; set; } = "";
    /// <summary>
    /// Kept as raw strings, not parsed into dates.
    /// </summary>
    public string? Desde { get; set; }
    public string? UltimaSync { get; set; }
}

public sealed class LivroServidor
{
    public int Id { get; set; }
    public string NumeroLivro { get; set; } = "";
    public string TipoLivro { get; set; } = TiposLivro.Nascimento;
    public string? TipoCasamento { get; set; }
    public string Descricao { get; set; } = "";
    public int? Ano { get; set; }
    public string Status { get; set; } = "";
    public int TotalTermos { get; set; }
    public int TermosProcessados { get; set; }
    public int TermosRevisados { get; set; }
    public int TotalPaginas { get; set; }
    /// <summary>
    /// Layout defaults, kept when no value is assigned: 2 terms per page, 4 per sheet, 2 pages per
    /// sheet, numbering starting at term 1 and sheet 1.
    /// </summary>
    public int TermosPorPagina { get; set; } = 2;
    public int TermosPorFolha { get; set; } = 4;
    public int TermoInicial { get; set; } = 1;
    public int FolhaInicial { get; set; } = 1;
    public int PaginasPorFolha { get; set; } = 2;
    public bool ModoLivre { get; set; }
    public bool PdfUnico { get; set; }
    public ReservaInfo? Reserva { get; set; }
    public SituacaoExtracao? Extracao { get; set; }
}

public sealed record SituacaoExtracao(int Pendentes, int Erros, int Processando, int Extraidos, TrabalhoServidor? Trabalho)
{
    /// <summary>
    /// False when there is no job at all.
    /// </summary>
    public bool TrabalhoAtivo => Trabalho?.Ativo ?? false;

    /// <summary>
    /// Terms still to process are pending plus errored, e.g. 3 pending and 2 errors give 5;
    /// `Processando` and `Extraidos` are not included.
    /// </summary>
    public int AProcessar => Pendentes + Erros;
}

public sealed class TermoLocal
{
    public int Id { get; set; }
    public string NumeroTermo { get; set; } = "";
    public string Folha { get; set; } = "";
    public bool Faltante { get; set; }
    public string? PosicaoNaPagina { get; set; }
    public int? PaginaNumero { get; set; }
    public string Status { get; set; } = "";
    public string? ImagemTermo { get; set; }
    public string? ImagemTermoVerso { get; set; }
    public List<string> ImagensExtras { get; set; } = new();
    public string? TextoBruto { get; set; }
    public string? ErroMensagem { get; set; }
    public string? MatriculaCnj { get; set; }
    /// <summary>
    /// `Campos` holds the current values and `CamposServidor` a separate server copy; `Campo` reads
    /// only `Campos`.
    /// </summary>
    public Dictionary<string, string> Campos { get; set; } = new();
    public Dictionary<string, string> CamposServidor { get; set; } = new();
    public EstadoSync Estado { get; set; }
    public long Versao { get; set; }
    public string HashBase { get; set; } = "";
    public DateTime? AlteradoEm { get; set; }
    public DateTime? EnviadoEm { get; set; }
    public string Mensagem { get; set; } = "";
    public int RotacaoVisual { get; set; }
    public Dictionary<string, string>? ConflitoCampos { get; set; }
    public string? ConflitoHash { get; set; }
    public string? ConflitoStatus { get; set; }

    /// <summary>
    /// Exact, case-sensitive match on either status.
    /// </summary>
    public bool Revisado => Status == "Revisado" || Status == "Concluido";

    /// <summary>
    /// A missing field reads as "", never null.
    /// </summary>
    public string Campo(string nome) => Campos.TryGetValue(nome, out var valor) ? valor : "";

    /// <summary>Frente, verso e imagens extras, nessa ordem, sem as vazias.</summary>
    public IEnumerable<string> Imagens()
    {
        if (!string.IsNullOrEmpty(ImagemTermo))
        {
            yield return ImagemTermo;
        }
        if (!string.IsNullOrEmpty(ImagemTermoVerso))
        {
            yield return ImagemTermoVerso;
        }
        foreach (var extra in ImagensExtras)
        {
            if (!string.IsNullOrEmpty(extra))
            {
                yield return extra;
            }
        }
    }

    /// <summary>Nome do registrado; no casamento, os dois cônjuges unidos por " & ".</summary>
    public string NomePrincipal(string tipoLivro)
    {
        if (tipoLivro != TiposLivro.Casamento)
        {
            return Campo("nome_registrado");
        }
        // Empty names are dropped, e.g. "Ana" and "" give "Ana", and two empty names give "".
        return string.Join(" & ", new[] { Campo("conjuge1_nome"), Campo("conjuge2_nome") }.Where(s => s.Length > 0));
    }
}

public sealed class ImagemLocal
{
    public string Tipo { get; set; } = "termo";
    public string Arquivo { get; set; } = "";
    public long Tamanho { get; set; }
    public long Modificado { get; set; }
    public bool Baixada { get; set; }
    /// <summary>
    /// An image counts as on the server unless set otherwise, so it is included in
    /// `ImagensFaltando` until downloaded.
    /// </summary>
    public bool ExisteNoServidor { get; set; } = true;
    public string Qualidade { get; set; } = "original";
}

public sealed class LivroLocal
{
    public int Id { get; set; }
    public int CartorioId { get; set; }
    public int UsuarioId { get; set; }
    public string NumeroLivro { get; set; } = "";
    public string TipoLivro { get; set; } = TiposLivro.Nascimento;
    public string? TipoCasamento { get; set; }
    public string Descricao { get; set; } = "";
    public int? Ano { get; set; }
    public int TermosPorPagina { get; set; } = 2;
    public int TermoInicial { get; set; }
    public int FolhaInicial { get; set; }
    public int TermosPorFolha { get; set; }
    public bool ModoLivre { get; set; }
    public bool PdfUnico { get; set; }
    public List<string> CamposEditaveis { get; set; } = new();
    public List<TermoLocal> Termos { get; set; } = new();
    public List<ImagemLocal> Imagens { get; set; } = new();
    public DateTime BaixadoEm { get; set; }
    public DateTime? AtualizadoEm { get; set; }
    public string? ReservadoDesde { get; set; }
    public bool ReservaPerdida { get; set; }
    public string MensagemReserva { get; set; } = "";
    public List<OperacaoEdicao> Edicoes { get; set; } = new();
    public List<PassoDesfazer> Desfazer { get; set; } = new();
    /// <summary>
    /// Starts at -1, so it never collides with positive ids.
    /// </summary>
    public int ProximoIdProvisorio { get; set; } = -1;
    public int TermoAtualId { get; set; }

    /// <summary>
    /// E.g. CASAMENTO, RELIGIOSO, number "12", year 1950 give "Casamento · Livro B-Auxiliar-12
    /// (1950)"; without a year the parentheses are omitted.
    /// </summary>
    public string Titulo =>
        $"{TiposLivro.Nome(TipoLivro)} · Livro {TiposLivro.Letra(TipoLivro, TipoCasamento)}-{NumeroLivro}"
        + (Ano.HasValue ? $" ({Ano})" : "");

    /// <summary>
    /// Pending terms and pending edits are added together, unlike `ContarEdicoesPendentes`, which
    /// counts edits only.
    /// </summary>
    public int ContarPendentes() =>
        Termos.Count(t => t.Estado == EstadoSync.Pendente) + Edicoes.Count(e => e.Estado == EstadoSync.Pendente);

    public int ContarEdicoesPendentes() => Edicoes.Count(e => e.Estado == EstadoSync.Pendente);

    public int ContarEdicoesComErro() => Edicoes.Count(e => e.Estado == EstadoSync.Erro);

    /// <summary>
    /// Only terms can be in conflict here; edits are not counted.
    /// </summary>
    public int ContarConflitos() => Termos.Count(t => t.Estado == EstadoSync.Conflito);

    public int ContarErros() =>
        Termos.Count(t => t.Estado == EstadoSync.Erro) + Edicoes.Count(e => e.Estado == EstadoSync.Erro);

    /// <summary>
    /// Missing terms are excluded here and in `ContarRevisaveis`, so progress such as 8 of 10
    /// ignores them on both sides.
    /// </summary>
    public int ContarRevisados() => Termos.Count(t => !t.Faltante && t.Revisado);

    public int ContarRevisaveis() => Termos.Count(t => !t.Faltante);

    /// <summary>
    /// Images not present on the server are never counted as missing.
    /// </summary>
    public int ImagensFaltando() => Imagens.Count(i => i.ExisteNoServidor && !i.Baixada);
}

public sealed class ResumoLivroLocal
{
    public int Id { get; set; }
    public int CartorioId { get; set; }
    public string NumeroLivro { get; set; } = "";
    public string TipoLivro { get; set; } = TiposLivro.Nascimento;
    public string? TipoCasamento { get; set; }
    public string Descricao { get; set; } = "";
    public int? Ano { get; set; }
    public int TotalTermos { get; set; }
    public int Revisados { get; set; }
    public int Pendentes { get; set; }
    public int Conflitos { get; set; }
    public int Erros { get; set; }
    public int ImagensFaltando { get; set; }
    public bool ReservaPerdida { get; set; }
    public DateTime BaixadoEm { get; set; }
    public DateTime? AtualizadoEm { get; set; }

    /// <summary>
    /// A snapshot taken at call time; `TotalTermos` takes the reviewable count, so missing terms
    /// are left out of the total.
    /// </summary>
    public static ResumoLivroLocal De(LivroLocal l) => new()
    {
        Id = l.Id,
        CartorioId = l.CartorioId,
        NumeroLivro = l.NumeroLivro,
        TipoLivro = l.TipoLivro,
        TipoCasamento = l.TipoCasamento,
        Descricao = l.Descricao,
        Ano = l.Ano,
        TotalTermos = l.ContarRevisaveis(),
        Revisados = l.ContarRevisados(),
        Pendentes = l.ContarPendentes(),
        Conflitos = l.ContarConflitos(),
        Erros = l.ContarErros(),
        ImagensFaltando = l.ImagensFaltando(),
        ReservaPerdida = l.ReservaPerdida,
        BaixadoEm = l.BaixadoEm,
        AtualizadoEm = l.AtualizadoEm
    };
}

public sealed class Municipio
{
    public int Id { get; set; }
    public string Nome { get; set; } = "";
    public string Uf { get; set; } = "";
    public string Label { get; set; } = "";

    /// <summary>
    /// Shows `Label`, not `Nome`, so an empty label displays as an empty string.
    /// </summary>
    public override string ToString() => Label;
}
