/*
 * Collects the sequence problems found in a book, keyed by term id, and turns them into a count
 * and readable labels. The sets are only read here, so an id added twice to one set still counts
 * once.
 */
namespace GalraRio.Nucleo;

/// <summary>Problemas de um livro mostrados ANTES da revisão (nunca bloqueio).</summary>
public sealed class DiagnosticoSequencia
{
    public HashSet<int> Duplicados { get; } = new();
    public HashSet<int> DepoisDeSalto { get; } = new();
    public HashSet<int> ForaDeOrdem { get; } = new();
    public HashSet<int> FolhaIrregular { get; } = new();
    public HashSet<int> SemNumero { get; } = new();
    public HashSet<int> SemImagem { get; } = new();
    public List<int> NumerosFaltando { get; } = new();

    /// <summary>
    /// Counts set entries, not distinct terms, so an id that is both duplicated and out of order
    /// adds 2. Like Tem, it ignores SemImagem and NumerosFaltando, so a term that only lacks its
    /// image counts as no problem here.
    /// </summary>
    public int Total => Duplicados.Count + DepoisDeSalto.Count + ForaDeOrdem.Count
                      + FolhaIrregular.Count + SemNumero.Count;

    public bool Tem(int id) => Duplicados.Contains(id) || DepoisDeSalto.Contains(id)
        || ForaDeOrdem.Contains(id) || FolhaIrregular.Contains(id) || SemNumero.Contains(id);

    /// <summary>
    /// Joins the labels in a fixed order, for example "sem número, sem imagem", and returns an
    /// empty string when the id is in no set.
    /// </summary>
    public string Descrever(int id)
    {
        var partes = new List<string>();
        if (SemNumero.Contains(id)) partes.Add("sem número");
        if (Duplicados.Contains(id)) partes.Add("número repetido");
        if (DepoisDeSalto.Contains(id)) partes.Add("salto na numeração");
        if (ForaDeOrdem.Contains(id)) partes.Add("fora da ordem das páginas");
        if (FolhaIrregular.Contains(id)) partes.Add("folha irregular");
        if (SemImagem.Contains(id)) partes.Add("sem imagem");
        return string.Join(", ", partes);
    }
}

/// <summary>Um passo de recuperação: descrição + operações para voltar atrás.</summary>
public sealed class PassoDesfazer
{
    public string Descricao { get; set; } = "";
    public List<OperacaoEdicao> Operacoes { get; set; } = new();
}
