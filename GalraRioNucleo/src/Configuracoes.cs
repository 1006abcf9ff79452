using System.Text.Json;

namespace GalraRio.Nucleo;

/// <summary>Configurações persistidas em disco (config.json).</summary>
public sealed class Configuracoes
{
    /// <summary>Endereço do servidor.</summary>
    public string Servidor { get; set; } = "https://servidor.example/app/public";

    /// <summary>Último e-mail usado no login (facilita o trabalho entre sessões).</summary>
    public string UltimoEmail { get; set; } = "";

    public string Token { get; set; } = "";
    public int UsuarioId { get; set; }
    public string UsuarioNome { get; set; } = "";
    public string UsuarioPerfil { get; set; } = "";
    public bool PodeCadastrar { get; set; }

    public List<Cartorio> Cartorios { get; set; } = new();
    public int CartorioId { get; set; }

    /// <summary>Qualidade das imagens geradas (padrão: "original").</summary>
    public string QualidadeImagens { get; set; } = "original";

    public bool SincronizarAutomaticamente { get; set; } = true;

    /// <summary>Tema da interface (padrão: "sistema").</summary>
    public string Tema { get; set; } = "sistema";

    /// <summary>Largura do painel de formulário na extração recorte a recorte (em pixels).</summary>
    public double TamanhoPainelFormulario { get; set; } = 420;

    public DadosRecebimento Recebimento { get; set; } = new();
    public OpcoesExtracao ExtracaoPadrao { get; set; } = new();

    public Dictionary<int, string> ChavesPix { get; set; } = new();

    private static string Caminho => Path.Combine(Pastas.Raiz, "config.json");

    /// <summary>
    /// A missing or unreadable file gives a fresh object with the defaults below.
    /// </summary>
    public static Configuracoes Carregar() =>
        ArquivoSeguro.LerJson<Configuracoes>(Caminho) ?? new Configuracoes();

    public void Salvar() => ArquivoSeguro.GravarJson(Caminho, this);

    /// <summary>
    /// Both a token and a positive user ID are needed; either one alone does not count as logged
    /// in.
    /// </summary>
    public bool Logado => !string.IsNullOrEmpty(Token) && UsuarioId > 0;

    /// <summary>
    /// Null when CartorioId is 0 or is not in the current list, for example right after Sair.
    /// </summary>
    public Cartorio? CartorioAtual => Cartorios.FirstOrDefault(c => c.Id == CartorioId);

    /// <summary>
    /// Clears only the session and notary data; UltimoEmail, server address and preferences stay
    /// for the next login.
    /// </summary>
    public void Sair()
    {
        Token = "";
        UsuarioId = 0;
        UsuarioNome = "";
        UsuarioPerfil = "";
        PodeCadastrar = false;
        Cartorios = new List<Cartorio>();
        CartorioId = 0;
        // Saved at once so a restart does not bring the old session back.
        Salvar();
    }
}
