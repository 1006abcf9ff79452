/*
 * Stores the last server book list per user and registry office as JSON under the cache folder,
 * e.g. `livros_5_9.json`, so it can be read without network. Read and write errors are logged and
 * swallowed.
 */
using System.IO;

namespace GalraRio.Nucleo;

/// <summary>Última lista de livros do servidor por usuário e cartório, para uso sem rede.</summary>
public static class CacheLivrosServidor
{
    private static string Arquivo(int usuario, int cartorio) =>
        Path.Combine(Pastas.Criar(Path.Combine(Pastas.Raiz, "cache")), $"livros_{usuario}_{cartorio}.json");

    public static void Salvar(int usuario, int cartorio, List<LivroServidor> livros)
    {
        try
        {
            ArquivoSeguro.GravarJson(Arquivo(usuario, cartorio), livros);
        }
        catch (Exception e)
        {
            Log.Escrever("cache", e.Message);
        }
    }

    public static List<LivroServidor>? Ler(int usuario, int cartorio)
    {
        try
        {
            return ArquivoSeguro.LerJson<List<LivroServidor>>(Arquivo(usuario, cartorio));
        }
        catch (Exception e)
        {
            Log.Escrever("cache", e.Message);
            // Returns null on an unreadable file, so callers cannot tell it apart from having
            // nothing cached.
            return null;
        }
    }
}
