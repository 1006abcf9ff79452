/*
 * Drives the login card against a local test server started by IniciarServidor. A good login
 * stores the full server address and the chosen office, then leads to the book cards. Wrong, empty
 * or unreachable credentials leave the app logged out with a message in the danger colour.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using GalraRio.Telas;
using Xunit;
using static GalraRio.Tests.Apoio;

namespace GalraRio.Tests;

/// <summary>Entrar no stand-in do Vênus pela tela de login.</summary>
public class LoginTests
{
    [AvaloniaFact]
    public async Task Entra_escolhe_o_cartorio_e_ve_os_livros()
    {
        var servidor = await IniciarServidor();
        // The address is typed without its scheme; the assert below shows login stores the full
        // address the server was started on.
        var janela = await Entrar(servidor.Replace("http://", ""), "ana@venus.test", "ana123", "Serra Azul");
        Assert.Equal(servidor, janela.Ctx.Config.Servidor);
        Assert.Equal("Ofício de Registro Civil de Serra Azul", janela.Ctx.Config.CartorioAtual!.Nome);
        await Esperar(() => Mostra(janela, "Livro A-"), oQue: "cartões dos livros");
        Assert.True(Mostra(janela, "Ana"));
        Quadro(janela, "livros");
        janela.Close();
    }

    private static async Task<string> TentarEntrar(string servidor, string email, string senha)
    {
        var janela = AbrirJanela();
        await Esperar(() => Todos<TelaAtivacao>(janela).Any());
        janela.MostrarLogin();
        Achar<TextBox>(janela, t => t.Watermark == "seu e-mail no Vênus").Text = email;
        Achar<TextBox>(janela, t => t.Watermark == "senha").Text = senha;
        Achar<TextBox>(janela, t => t.Watermark == "https://servidor.example/ocr/public").Text = servidor;
        Clicar(Botao(janela, "Entrar"));
        // Waits for any visible danger-coloured text with content, since each failure produces a
        // different message; the next line reads that same block back.
        await Esperar(() => Todos<TextBlock>(Achar<TelaLogin>(janela)).Any(t => t.IsVisible && t.Foreground == Tema.Perigo && t.Text?.Length > 0));
        var msg = Todos<TextBlock>(Achar<TelaLogin>(janela)).First(t => t.IsVisible && t.Foreground == Tema.Perigo).Text!;
        Assert.False(janela.Ctx.Config.Logado);
        janela.Close();
        return msg;
    }

    [AvaloniaFact]
    public async Task Login_recusado_mostra_o_motivo()
    {
        var servidor = await IniciarServidor();
        Assert.Equal("E-mail ou senha incorretos.", await TentarEntrar(servidor, "ana@venus.test", "errada"));
        Assert.Equal("Informe e-mail e senha.", await TentarEntrar(servidor, "ana@venus.test", ""));
        // A port from PortaLivre with nothing listening, so the connection itself fails instead of
        // the server refusing the login.
        var porta = PortaLivre();
        Assert.StartsWith("Não encontrei o Vênus nesse endereço", await TentarEntrar($"127.0.0.1:{porta}", "ana@venus.test", "ana123"));
    }
}
