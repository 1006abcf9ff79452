/*
 * Opens the main window headless and checks its first screens. With no stored license it shows the
 * activation card. A key that fails the local format check is refused on the spot and nothing is
 * kept. MostrarLogin swaps the activation card for the login card.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using GalraRio.Telas;
using Xunit;
using static GalraRio.Tests.Apoio;

namespace GalraRio.Tests;

/// <summary>A janela principal: a licença é conferida ao abrir e a ativação barra o resto.</summary>
public class JanelaTests
{
    [AvaloniaFact]
    public async Task Sem_licenca_abre_na_ativacao_e_chave_errada_nao_sai_daqui()
    {
        var janela = AbrirJanela();
        await Esperar(() => janela.Content is DockPanel d && Todos<TelaAtivacao>(janela).Any(), oQue: "tela de ativação");
        Assert.Null(janela.Ctx.Licenca);
        Quadro(janela, "ativacao");

        // This key has only two short groups of digits, so it fails NormalizarChave's format check
        // and the error comes from the client alone.
        Achar<TextBox>(janela).Text = "VOC-1234-5678";
        Clicar(Botao(janela, "Ativar este computador"));
        await Esperar(() => Mostra(janela, "Chave com erro de digitação"));
        // Refused before any request: the button never went into "Ativando…".
        Assert.NotNull(Todos<Button>(janela).FirstOrDefault(b => TextoDe(b) == "Ativar este computador" && b.IsEnabled));
        // A refused key is never kept, so ChaveGuardada stays null and the activation screen is
        // still the only one open.
        Assert.Null(janela.Ctx.Ativacao.ChaveGuardada);
        Assert.Single(Todos<TelaAtivacao>(janela));
        janela.Close();
    }

    [AvaloniaFact]
    public async Task MostrarLogin_mostra_o_cartao_de_login()
    {
        var janela = AbrirJanela();
        await Esperar(() => Todos<TelaAtivacao>(janela).Any());
        janela.MostrarLogin();
        await Esperar(() => Todos<TelaLogin>(janela).Any());
        Assert.True(Mostra(janela, "Entrar"));
        Quadro(janela, "login");
        janela.Close();
    }
}
