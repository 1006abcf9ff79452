using System.Runtime.InteropServices;

namespace GalraRio.Nucleo;

/// <summary>
/// Pastas de dados do aplicativo. A raiz fica na pasta local de dados do usuário
/// (ou em <c>~/.local/share</c> quando ela não existe) e pode ser trocada por
/// <see cref="DefinirRaiz"/>.
/// </summary>
public static class Pastas
{
    private static string? _raiz;

    /// <summary>Aponta a raiz para uma pasta do aplicativo que já existe.</summary>
    public static void DefinirRaiz(string caminho) => Criar(_raiz = caminho);

    public static string Raiz
    {
        get
        {
            // Once computed or set, the root is cached for the rest of the process.
            if (_raiz != null) return _raiz;
            string dados = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create);
            // GetFolderPath returns an empty string when the folder is not available on the
            // platform.
            if (string.IsNullOrEmpty(dados))
                dados = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".local", "share");
            return Criar(_raiz = Path.Combine(dados, "EvvoTro", "venusocr"));
        }
    }

    public static string Livros => Criar(Path.Combine(Raiz, "livros"));

    public static string Logs => Criar(Path.Combine(Raiz, "logs"));

    public static string Criar(string p)
    {
        // CreateDirectory does nothing when the folder exists, so every property access can call
        // it safely and repeatedly.
        Directory.CreateDirectory(p);
        return p;
    }

    /// <summary>Tira os caracteres que não podem aparecer num nome de pasta.</summary>
    public static string NomeSeguro(string nome)
    {
        // '/', '\\' and ':' are added so a name behaves the same on every platform, since the
        // invalid set differs by operating system.
        var invalidos = Path.GetInvalidFileNameChars().Concat(['/', '\\', ':']).ToHashSet();
        string n = new(nome.Select(c => invalidos.Contains(c) ? '_' : c).ToArray());
        // A name that is blank, "." or ".." would point at the current or parent folder, so it is
        // replaced by "_".
        return n.Trim() is "" or "." or ".." ? "_" : n.Trim();
    }
}
