/*
 * Shows a fixed-width settings dialog that edits two values of the shared ctx.Config: the image
 * download quality and automatic sending. It also shows the server address and the data folder,
 * which cannot be edited here. The controls are filled from cfg when the dialog is built, and
 * nothing is written back until Salvar. Salvar copies both control values into the same config
 * object, persists it and closes. Cancelar only closes, so cfg is left untouched.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalraRio.Nucleo;

namespace GalraRio.Telas;

/// <summary>
/// Configurações simples do computador: qualidade das imagens nos downloads, envio automático e
/// atalhos. O endereço do Vênus e a sessão são definidos no login, não aqui.
/// </summary>
public sealed class JanelaConfiguracoes : Window
{
    public JanelaConfiguracoes(Contexto ctx)
    {
        Title = "Configurações";
        Width = 520;
        // The width is fixed at 520 and the height follows the content, so adding a section makes
        // the window taller, never wider.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        this.Recurso(BackgroundProperty, "Painel");

        var cfg = ctx.Config;

        var qualidade = new ComboBox { HorizontalAlignment = HorizontalAlignment.Left };
        qualidade.Items.Add("Original (máxima qualidade)");
        qualidade.Items.Add("Otimizada (até 2000 px de largura, download menor)");
        // Only the exact string "otimizada" selects index 1; any other stored value, including
        // null or a different casing, falls back to Original.
        qualidade.SelectedIndex = cfg.QualidadeImagens == "otimizada" ? 1 : 0;

        var auto = new CheckBox
        {
            Content = "Enviar ao Vênus automaticamente cada termo salvo",
            IsChecked = cfg.SincronizarAutomaticamente
        };

        // Selectable text lets the user copy the data folder path.
        var pasta = new SelectableTextBlock { Text = Pastas.Raiz, FontSize = 12, TextWrapping = TextWrapping.Wrap };

        var btAbrir = Ui.Botao("Abrir a pasta", () => JanelaPrincipal.AbrirNoSistema(Pastas.Raiz));
        var btSalvar = Ui.Botao("Salvar", () =>
        {
            // This index-to-string mapping must match the one used when loading the combo box, so
            // reordering the Items breaks both directions.
            cfg.QualidadeImagens = qualidade.SelectedIndex == 1 ? "otimizada" : "original";
            // IsChecked is a nullable bool; comparing with true turns an indeterminate (null)
            // state into false.
            cfg.SincronizarAutomaticamente = auto.IsChecked == true;
            cfg.Salvar();   // o endereço do Vênus é gravado pela tela de login, não aqui
            // Both cfg fields are assigned before Salvar runs, so if Salvar throws, the in-memory
            // config already holds the new values and the window stays open.
            Close();
        }, classe: "primario");
        var btCancelar = Ui.Botao("Cancelar", Close);

        var acoes = Ui.Linha(8, btCancelar, btSalvar);
        // Salvar is the last child of the row, so it ends up rightmost once the row is
        // right-aligned.
        acoes.HorizontalAlignment = HorizontalAlignment.Right;

        var conteudo = Ui.Coluna(14,
            Ui.Titulo("Configurações", 18),

            Ui.Coluna(4,
                Ui.Secundario("Imagens baixadas", 12),
                qualidade,
                Ui.Secundario("Vale para os próximos downloads. Imagens já baixadas não mudam.", 11)),

            Ui.Coluna(4,
                auto,
                Ui.Secundario("Desligado, o envio acontece só pelo botão \"Enviar agora\". As alterações ficam sempre guardadas no computador.", 11)),

            Ui.Coluna(4,
                Ui.Secundario("Endereço do Vênus", 12),
                Ui.Texto(cfg.Servidor, 12.5, quebra: TextWrapping.Wrap),
                Ui.Secundario("Para trocar, saia e informe o endereço na tela de login.", 11)),

            Ui.Coluna(4,
                Ui.Secundario("Pasta de dados (livros, imagens e registros)", 12),
                pasta,
                btAbrir),

            acoes);
        conteudo.Margin = new Thickness(22);

        Content = conteudo;
    }
}
