namespace GalraRio.Nucleo;

#nullable enable
using System.Globalization;

/// <summary>
/// Uma imagem (página do livro, ou um termo recortado do arquivo do usuário) e os termos que ela traz.
/// </summary>
public sealed record TermoPlano(string Arquivo, string Posicao, int Parte, int Partes,
    string NumeroTermo, string Folha, string? ArquivoVerso = null);
public sealed record PlanoPagina(int Pagina, List<TermoPlano> Termos, int? PaginaVerso);

/// <summary>
/// Builds file names and term/sheet numbers for one page from the book's setup; page numbers start
/// at 1.
/// </summary>
public static class PlanoCadastro
{
    /// <summary>Os termos de uma página de livro, com o número e a folha calculados a partir do cadastro.</summary>
    public static PlanoPagina ParaPagina(ConfigLivro c, int pagina, int totalPaginas)
    {
        var termos = new List<TermoPlano>();
        // Counts are clamped to at least 1, so a setup that was never validated cannot cause a
        // division by zero.
        int tpp = Math.Max(1, c.TermosPorPagina), tpf = Math.Max(1, c.TermosPorFolha);
        string num(int n) => n.ToString(CultureInfo.InvariantCulture);
        string nPag = pagina.ToString("000", CultureInfo.InvariantCulture);

        if (c.ModoLivre)
        {
            // Página inteira: cada termo leva a imagem da página inteira.
            for (int i = 0; i < tpp; i++)
            {
                string sufixo = tpp <= 1 ? "" : "_" + (char)('a' + i);
                // Running term index across the book: with 2 terms per page, page 3 gives idx 4
                // and 5.
                int idx = (pagina - 1) * tpp + i;
                termos.Add(new TermoPlano(
                    $"termo_p{nPag}{sufixo}.jpg", "inteira", -1, 1,
                    num(c.TermoInicial + idx), num(c.FolhaInicial + idx / (tpp * tpf))));
            }
            return new PlanoPagina(pagina, termos, null);
        }

        if (c.TipoLivro == TiposLivro.Casamento && tpp == 2)
        {
            if (pagina % 2 == 0) return new PlanoPagina(pagina, termos, null); // a página par é o verso da anterior: nada a ler
            // Pages 1, 3 and 5 map to terms 0, 1 and 2; each term is also one sheet.
            int termoIdx = (pagina - 1) / 2;
            // An odd last page has no verso and goes out without a back image.
            int? verso = pagina + 1 <= totalPaginas ? pagina + 1 : null;
            string? nomeVerso = verso is { } v ? "termo_p" + v.ToString("000", CultureInfo.InvariantCulture) + "_verso.jpg" : null;
            termos.Add(new TermoPlano($"termo_p{nPag}_frente.jpg", "inteira", -1, 1,
                num(c.TermoInicial + termoIdx), num(c.FolhaInicial + termoIdx),
                nomeVerso));
            return new PlanoPagina(pagina, termos, verso);
        }

        if (c.TipoLivro == TiposLivro.Casamento)
        {
            // uma página por termo (páginas não pareadas na captura): sem imagem de verso
            int termoIdx = pagina - 1;
            termos.Add(new TermoPlano($"termo_p{nPag}.jpg", "inteira", -1, 1,
                num(c.TermoInicial + termoIdx), num(c.FolhaInicial + termoIdx / tpf)));
            return new PlanoPagina(pagina, termos, null);
        }

        // partes gives the short file-name suffixes and chaves the matching position names; both
        // arrays have the same length, tpp.
        string[] chaves, partes = tpp == 1 ? new[] { "inteira" } : tpp == 2 ? new[] { "sup", "inf" } : new[] { "sup", "meio", "inf" };
        chaves = tpp == 1 ? new[] { "inteira" } : tpp == 2 ? new[] { "superior", "inferior" } : new[] { "superior", "meio", "inferior" };
        for (int i = 0; i < partes.Length; i++)
        {
            int idx = (pagina - 1) * tpp + i;
            termos.Add(new TermoPlano($"termo_p{nPag}_{partes[i]}.jpg", chaves[i],
                tpp == 1 ? -1 : i, tpp, num(c.TermoInicial + idx), num(c.FolhaInicial + idx / tpf)));
        }
        return new PlanoPagina(pagina, termos, null);
    }
}
