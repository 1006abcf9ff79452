/*
 * Shows a fixed-width dialog for paying a given amount by Pix. The same payload string is drawn as
 * a QR code on a white frame and also shown in a read-only monospace box, so both always carry
 * identical content. A button copies that payload through Arquivos.CopiarAsync and confirms with a
 * message. The amount, reference and bank details come only from the constructor arguments, and
 * the window closes through its button or the Escape key.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalraRio.Nucleo;

namespace GalraRio.Telas.Painel;

/// <summary>Pagamento via Pix: mostra o QR Code e o copia e cola do valor a cobrar.</summary>
public sealed class JanelaPix : Window
{
    public JanelaPix(string payload, double valor, DadosRecebimento r, string referencia)
    {
        // The width is fixed at 440 while the height follows the content, and resizing is
        // disabled.
        Title = "Pagar com Pix"; Width = 440; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        this.Recurso(BackgroundProperty, "Painel");

        var qr = new QrVisual(payload, 250) { HorizontalAlignment = HorizontalAlignment.Center };
        // The white border gives the QR code a light background even when the themed panel
        // background behind it differs.
        var moldura = new Border { Child = qr, Background = Brushes.White, CornerRadius = new(12), Padding = new(6), HorizontalAlignment = HorizontalAlignment.Center };

        var caixa = new TextBox { Text = payload, IsReadOnly = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 11, FontFamily = new FontFamily("Consolas, Menlo, monospace") };
        var copiadoMsg = Ui.Texto("", 12, FontWeight.SemiBold, Tema.Sucesso);
        var botaoCopiar = Ui.BotaoIcone(Icones.Arquivo, "Copiar código Pix", async () =>
        {
            // The "Copiado!" text is set only after the copy has completed, and it stays until the
            // window closes.
            await Arquivos.CopiarAsync(this, payload);
            copiadoMsg.Text = "Copiado!";
        }, "primario");

        var valorTxt = Ui.Texto(Moeda.Formatar(valor), 26, FontWeight.Bold, Tema.Sucesso);
        valorTxt.HorizontalAlignment = HorizontalAlignment.Center;

        var painel = Ui.Coluna(10,
            Ui.Titulo("Pix — " + referencia, 17),
            valorTxt,
            moldura,
            Ui.Secundario($"{r.RazaoSocial} · CNPJ {r.CnpjExibicao}\nBanco {r.Banco} · Ag. {r.Agencia} · Conta {r.Conta}", 12),
            Ui.Secundario("Pix copia e cola:", 11.5),
            caixa,
            Ui.Linha(10, botaoCopiar, copiadoMsg),
            Ui.Botao("Fechar", Close));
        // The index ^1 is the last child, the Fechar button, which is pushed to the right edge.
        painel.Children[^1].HorizontalAlignment = HorizontalAlignment.Right;
        painel.Margin = new(22);
        Content = painel;
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(); };
    }
}
