/*
 * Shows the About dialog of the main window. It lists the version and system from AppInfo and,
 * when janela.Ctx.Licenca is set, the license details. A button releases this computer's license
 * seat. Release first asks for confirmation and then calls Ativacao.DesativarAsync. Only after
 * that succeeds does it clear the license in the shared context, close the dialog, stop sync and
 * switch the main window to the activation screen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalraRio.Nucleo;

namespace GalraRio.Telas;

/// <summary>Janela Sobre, com os dados da licença e a opção de liberar o computador.</summary>
public sealed class JanelaSobre : Window
{
    public JanelaSobre(JanelaPrincipal janela)
    {
        Title = "Sobre";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        this.Recurso(BackgroundProperty, "Painel");

        var lic = janela.Ctx.Licenca;
        // With no license, this column stays empty but is still added to the layout.
        var licenca = Ui.Coluna(4);
        if (lic is not null)
        {
            licenca.Children.Add(Ui.Texto($"Licenciado para {lic.ClienteNome}", 13, FontWeight.SemiBold, quebra: TextWrapping.Wrap));
            if (!string.IsNullOrEmpty(lic.ClienteCns))
                licenca.Children.Add(Ui.Secundario($"CNS {lic.ClienteCns}", 12));
            // A Plano of "perpetua" shows as perpetual; any other value shows as subscription. The
            // validity suffix appears only when Validade has a value.
            licenca.Children.Add(Ui.Secundario("Plano: " + (lic.Plano == "perpetua" ? "perpétuo" : "assinatura")
                + (lic.Validade is { } v ? $" · válido até {v:dd/MM/yyyy}" : ""), 12));
            licenca.Children.Add(Ui.Secundario($"Chave …{lic.ChaveFinal} · até {lic.Estacoes} computador(es)", 12));
            // RenovarAte is converted to local time before formatting, so the day shown follows
            // this computer's time zone; Validade is formatted as stored.
            licenca.Children.Add(Ui.Secundario($"Confirmar online até {lic.RenovarAte.ToLocalTime():dd/MM/yyyy}", 12));
        }

        var btLiberar = Ui.Botao("Liberar este computador", async () =>
        {
            var confirmar = await Dialogo.Confirmar(this, "Liberar este computador",
                "A licença deixa de valer aqui e a vaga fica livre para outro computador. Os livros baixados continuam guardados.",
                "Liberar", "Cancelar", perigo: true);
            // Nothing changes unless the user confirms.
            if (!confirmar) return;

            try
            {
                await janela.Ctx.Ativacao.DesativarAsync();
                // The license is cleared only after DesativarAsync completes, so a failed release
                // keeps the context's license intact.
                janela.Ctx.Licenca = null;
                Close();
                // Sync is stopped after the license is gone and before the main window swaps to
                // the activation screen.
                janela.Ctx.Sync.Parar();
                janela.MostrarAtivacao();
            }
            catch (Exception e)
            {
                // If DesativarAsync throws, the remaining steps are skipped and the exception text
                // is shown in a danger-styled dialog owned by this window.
                await Dialogo.Mensagem(this, "Não foi possível liberar", e.Message, "perigo");
            }
        });

        var btFechar = Ui.Botao("Fechar", Close, classe: "primario");
        var acoes = Ui.Linha(8, btLiberar, btFechar);
        acoes.HorizontalAlignment = HorizontalAlignment.Right;

        var conteudo = Ui.Coluna(12,
            Ui.Titulo("EvvoTro Vênus OCR", 20),
            Ui.Secundario($"Versão {AppInfo.Versao} · {AppInfo.Sistema()}", 12),
            Ui.Secundario("Revisão offline dos livros do Registro Civil (Nascimento, Casamento e Óbito) do Vênus OCR.", 12),
            licenca,
            Ui.Secundario("© EvvoTro LTDA", 11),
            acoes);
        conteudo.Margin = new Thickness(22);

        Content = conteudo;
    }
}
