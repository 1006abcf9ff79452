namespace GalraRio.Nucleo;

#nullable enable
using System.Text.RegularExpressions;

/// <summary>O que o cadastro de livro pede ao usuário para uma captura.</summary>
public sealed class ConfigLivro
{
    public string TipoLivro { get; set; } = TiposLivro.Nascimento;
    public string? TipoCasamento { get; set; } // "CIVIL" ou "RELIGIOSO"
    public string NumeroLivro { get; set; } = "";
    public string Descricao { get; set; } = "";
    public int? Ano { get; set; }
    /// <summary>1, 2 ou 3: quantos termos cabem em uma página do livro. (Modo livre: 1 a 4.)</summary>
    public int TermosPorPagina { get; set; } = 2;
    /// <summary>Quantos termos correspondem a uma folha do livro.</summary>
    public int TermosPorFolha { get; set; } = 4;
    public int TermoInicial { get; set; } = 1;
    public int FolhaInicial { get; set; } = 1;

    // Modo livre: página inteira em cada termo, verso opcional (1 ou 2 imagens = 1 folha).
    public bool ModoLivre { get; set; }
    public bool PdfUnico { get; set; }
    /// <summary>Páginas que contam como uma folha no PDF único (de 1 a 4; 2 = frente e verso).</summary>
    public int PaginasPorFolha { get; set; } = 2;

    /// <summary>Lê os campos de um livro do portal (o cadastro vem de lá, não da digitação).</summary>
    public static ConfigLivro De(LivroServidor l) => new() {
        TipoLivro = l.TipoLivro, TipoCasamento = l.TipoCasamento, NumeroLivro = l.NumeroLivro,
        Descricao = l.Descricao, Ano = l.Ano, TermosPorPagina = l.TermosPorPagina,
        TermosPorFolha = l.TermosPorFolha, TermoInicial = l.TermoInicial, FolhaInicial = l.FolhaInicial,
        ModoLivre = l.ModoLivre, PdfUnico = l.PdfUnico, PaginasPorFolha = l.PaginasPorFolha
    };

    /// <summary>Coisas que impedem capturar com esta configuração. Vazio = pode.</summary>
    public List<string> Validar()
    {
        var probs = new List<string>();
        string num = NumeroLivro.Trim();
        // NumeroLivro is trimmed before checking, so a value of only spaces counts as empty.
        if (num.Length == 0) probs.Add("Informe o número do livro.");
        else if (!Regex.IsMatch(num, @"^[a-zA-Z0-9_\-\. ]{1,20}$"))
            probs.Add("Número do livro: use só letras, números, - e _ (até 20 caracteres).");
        if (TipoLivro == TiposLivro.Casamento && TipoCasamento is not ("CIVIL" or "RELIGIOSO"))
            probs.Add("Escolha o tipo de casamento (civil ou religioso).");
        // A null Ano matches neither pattern and passes, so the year is optional.
        if (Ano is < 1800 or > 2100) probs.Add("Ano do livro inválido.");
        if (TermoInicial < 1 || FolhaInicial < 1) probs.Add("Termo e folha iniciais devem ser maiores que zero.");
        // In single-PDF mode only PaginasPorFolha is checked; the per-page and per-sheet term
        // counts are ignored.
        if (PdfUnico)
        {
            if (PaginasPorFolha is < 1 or > 4) probs.Add("Páginas por folha deve ser de 1 a 4.");
        }
        else
        {
            // Free mode allows up to 4 terms per image, the normal mode only up to 3.
            if (ModoLivre ? TermosPorPagina is < 1 or > 4 : TermosPorPagina is < 1 or > 3)
                probs.Add(ModoLivre ? "Termos por imagem deve ser de 1 a 4." : "Termos por página deve ser 1, 2 ou 3.");
            if (TermosPorFolha < 1) probs.Add("Contagem de folha inválida.");
        }
        return probs;
    }

    /// <summary>A explicação que a tela mostra ao lado dos números de termo e folha.</summary>
    public string Explicacao() => PdfUnico
        ? "O PDF não é recortado: a IA identifica onde cada termo começa e termina, e a folha gravada é a da página inicial do termo. "
          + (PaginasPorFolha == 1 ? "Cada página conta como 1 folha." : $"Cada {PaginasPorFolha} páginas contam como 1 folha.")
        : ModoLivre
            ? $"Cada imagem vira {TermosPorPagina} termo(s) com a página inteira, para recortar depois. "
              + (TermosPorFolha == 1 ? "Cada imagem conta como 1 folha." : "Frente e verso: 2 imagens contam como 1 folha.")
            : TipoLivro == TiposLivro.Casamento
                ? (TermosPorPagina == 2
                    ? "Cada 2 páginas (frente e verso) formam 1 termo, com 2 imagens. Cada termo = 1 folha."
                    : TermosPorFolha == 2 ? "Cada página é 1 termo. A folha muda a cada 2 termos." : "Cada página é 1 termo e 1 folha.")
                : $"Cada página será dividida em {TermosPorPagina} termo(s). A folha muda a cada " +
                  $"{TermosPorFolha} termo(s)" +
                  (Math.Max(1, TermosPorFolha / Math.Max(1, TermosPorPagina)) == 2 ? " (frente e verso)." : ".");
}
