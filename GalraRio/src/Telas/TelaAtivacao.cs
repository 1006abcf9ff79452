/*
 * Shows a centered card where the user types an activation key. On success, it stores the returned
 * license in the shared context and moves the main window on. The key box is prefilled from
 * Ativacao.ChaveGuardada. A non-empty mensagem from the caller appears in the danger colour above
 * the button. Both the button and Enter in the key box run AtivarAsync, which validates and
 * normalises the key, disables the button during activation and restores it in finally. Only
 * ErroAtivacao is caught and shown inline; other exceptions propagate to the caller.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalraRio.Nucleo;

namespace GalraRio.Telas;

/// <summary>
/// Tela para o cartório digitar a chave e ativar este computador. Depois de ativado, segue para o login.
/// </summary>
public sealed class TelaAtivacao : UserControl
{
    private readonly JanelaPrincipal _janela;
    private readonly TextBox _chave;
    private readonly Button _ativar;
    private readonly TextBlock _msg;

    public TelaAtivacao(JanelaPrincipal janela, string mensagem)
    {
        _janela = janela;

        _chave = new TextBox
        {
            Watermark = "VOC-XXXXX-XXXXX-XXXXX-XXXXX",
            FontSize = 16,
            FontFamily = new FontFamily("Consolas, Menlo, monospace"),
        };
        _ativar = Ui.Botao("Ativar este computador", async () => await AtivarAsync(), classe: "primario");
        _ativar.HorizontalAlignment = HorizontalAlignment.Left;
        _ativar.HorizontalContentAlignment = HorizontalAlignment.Center;
        _ativar.Padding = new Thickness(12, 10);
        _msg = Ui.Texto("", 12.5, quebra: TextWrapping.Wrap);

        // Enter in the key box takes the same path as clicking the button.
        _chave.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await AtivarAsync(); };

        var guardada = janela.Ctx.Ativacao.ChaveGuardada;
        if (!string.IsNullOrEmpty(guardada)) _chave.Text = guardada;

        _msg.Foreground = Tema.Perigo;
        _msg.Text = mensagem;
        // An empty mensagem hides the line, so no blank gap appears in the card.
        _msg.IsVisible = mensagem.Length > 0;

        var computador = Ui.Secundario("Computador: " + Environment.MachineName, 11.5);

        var cartao = Ui.Cartao(Ui.Coluna(14,
            Ui.Titulo("Ativar o EvvoTro Vênus OCR", 22),
            Ui.Secundario("Digite a chave de ativação fornecida pela EvvoTro. Ela começa com VOC-. A ativação precisa de internet só neste momento; depois o aplicativo funciona até 30 dias sem conexão com o portal.", 13),
            _chave,
            _msg,
            _ativar,
            computador), padding: 28);
        cartao.Width = 480;
        cartao.HorizontalAlignment = HorizontalAlignment.Center;
        cartao.VerticalAlignment = VerticalAlignment.Center;

        Content = cartao;
    }

    private async Task AtivarAsync()
    {
        // NormalizarChave returns null for a key it rejects; otherwise the normalised form is
        // written back into the box, so the user sees exactly what is sent.
        var chave = _janela.Ctx.Ativacao.NormalizarChave(_chave.Text);
        if (chave is null)
        {
            Mostrar("Chave com erro de digitação. Confira as letras e os números (ela começa com VOC-).");
            return;
        }
        _chave.Text = chave;

        // The button is disabled and relabelled during the call. The finally block restores both
        // after success, after ErroAtivacao, or after any other exception.
        _ativar.IsEnabled = false;
        _ativar.Content = "Ativando…";
        try
        {
            var lic = await _janela.Ctx.Ativacao.AtivarAsync(chave);
            // The license is stored before the success dialog is shown, so the context already
            // holds it while the dialog is open.
            _janela.Ctx.Licenca = lic;
            // This is awaited, so the navigation below runs only after the user dismisses the
            // success dialog. Without Logado it goes to login. Without CartorioAtual it goes to
            // login with sessao: true. Otherwise it enters the system.
            await Dialogo.Mensagem(_janela, "Computador ativado", $"Licença ativada para {lic.ClienteNome}.", "sucesso");
            // Ativado. Segue para o login, ou direto para o sistema se já conhece o Vênus e quem entra.
            if (!_janela.Ctx.Config.Logado) _janela.MostrarLogin();
            else if (_janela.Ctx.Config.CartorioAtual is null) _janela.MostrarLogin(sessao: true);
            else _janela.EntrarNoSistema();
        }
        catch (ErroAtivacao e)
        {
            // Only activation errors are shown here, reusing the danger colour set in the
            // constructor.
            Mostrar(e.Message);
        }
        finally
        {
            _ativar.IsEnabled = true;
            _ativar.Content = "Ativar este computador";
        }
    }

    private void Mostrar(string texto)
    {
        // The message stays visible until the next call replaces it; nothing hides it again.
        _msg.Text = texto;
        _msg.IsVisible = true;
    }
}
