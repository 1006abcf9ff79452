/*
 * Login screen that checks the Vênus address, signs in and then leads to the cartório choice or
 * into the system. EntrarAsync resolves the typed address through ApiVenus.DescobrirServidorAsync
 * and writes the resolved address back to the config and the field. It then logs in with a
 * token-less ApiVenus and hands the session to the context. When the config has no current
 * cartório, MostrarCartorios replaces the card's content with a list whose confirmation saves
 * CartorioId and enters the system. The constructor can also open straight onto that list when the
 * account already has saved cartórios.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalraRio.Nucleo;

namespace GalraRio.Telas;

/// <summary>
/// Entrar com a mesma conta do Vênus OCR e escolher o cartório.
/// </summary>
public sealed class TelaLogin : UserControl {
    private readonly JanelaPrincipal _janela;
    /// <summary>
    /// This placeholder address is also the fallback EntrarAsync uses when the field is blank.
    /// </summary>
    private readonly TextBox _servidor = new() { Watermark = "https://servidor.example/ocr/public" };
    private readonly TextBox _email = new() { Watermark = "seu e-mail no Vênus" };
    private readonly TextBox _senha = new() { Watermark = "senha", PasswordChar = '•' };
    private readonly TextBlock _msg = Ui.Texto("", 12.5, quebra: TextWrapping.Wrap);
    private readonly Button _entrar;
    private readonly Border _cartao;

    public TelaLogin(JanelaPrincipal janela, bool escolherCartorio) {
        _janela = janela;
        var cfg = janela.Ctx.Config;
        _servidor.Text = cfg.Servidor;
        _email.Text = cfg.UltimoEmail;
        _msg.Foreground = Tema.Perigo;
        _msg.IsVisible = false;

        _entrar = Ui.Botao("Entrar", async () => await EntrarAsync(), "primario");
        _entrar.HorizontalAlignment = HorizontalAlignment.Stretch;
        _entrar.HorizontalContentAlignment = HorizontalAlignment.Center;
        _entrar.Padding = new Thickness(12, 10);
        // Enter in the password field submits directly, unless a login is already running; Enter in
        // the e-mail field only moves focus, so a half-filled form is not sent.
        _senha.KeyDown += async (_, e) => { if (e.Key == Key.Enter && _entrar.IsEnabled) await EntrarAsync(); };
        _email.KeyDown += (_, e) => { if (e.Key == Key.Enter) _senha.Focus(); };

        var avancado = new Expander {
            Header = "Endereço do Vênus",
            Content = Ui.Coluna(6, _servidor, Ui.Secundario("Pode ser o domínio (servidor.example) ou o endereço da página de login do Vênus: o app encontra o caminho certo sozinho.", 11.5)),
            IsExpanded = string.IsNullOrWhiteSpace(cfg.Servidor),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        var conteudo = Ui.Coluna(12,
            Ui.Titulo("Entrar"),
            Ui.Secundario("Use o mesmo e-mail e senha do Vênus OCR na web."),
            Rotulado("E-mail", _email), Rotulado("Senha", _senha),
            avancado, _msg, _entrar);

        _cartao = Ui.Cartao(conteudo);
        _cartao.Width = 440;
        _cartao.HorizontalAlignment = HorizontalAlignment.Center;
        _cartao.VerticalAlignment = VerticalAlignment.Center;
        Content = _cartao;

        // Já entrou antes e há cartórios na conta: mostra a escolha do cartório.
        if (escolherCartorio && cfg.Cartorios.Count > 0) {
            MostrarCartorios();
        }

        // Focus goes to the e-mail box when it is empty, otherwise to the password, since the
        // saved e-mail is prefilled.
        AttachedToVisualTree += (_, _) => {
            (string.IsNullOrEmpty(_email.Text) ? _email : _senha).Focus();
        };
    }

    private static Control Rotulado(string rotulo, Control campo)
        => Ui.Coluna(4, Ui.Secundario(rotulo, 12), campo);

    private async Task EntrarAsync() {
        // The e-mail is trimmed but the password is taken as typed, so spaces in a password are
        // kept.
        string email = (_email.Text ?? "").Trim();
        string senha = _senha.Text ?? "";
        if (email.Length == 0 || senha.Length == 0) {
            Mostrar("Informe e-mail e senha.");
            return;
        }
        var ctx = _janela.Ctx;
        string servidorDigitado = string.IsNullOrWhiteSpace(_servidor.Text) ? "https://servidor.example/ocr/public" : _servidor.Text!;

        // Limpa o acesso anterior: ao trocar de conta/endereço não vale o token antigo.
        ctx.Config.Token = "";
        // Disabling the button also stops the Enter shortcut in the password box, which checks
        // IsEnabled, so two logins cannot overlap.
        _entrar.IsEnabled = false;
        _entrar.Content = "Procurando o Vênus…";
        _msg.IsVisible = false;
        try {
            string? servidor = await ApiVenus.DescobrirServidorAsync(servidorDigitado);
            if (servidor is null) {
                Mostrar("Não encontrei o Vênus nesse endereço. Confira o endereço (o mesmo da página de login na web), a internet e se o Vênus está na versão 2.6.0 ou mais nova.");
                // Returning here still runs the finally block, which re-enables the button and
                // restores its label.
                return;
            }
            // The resolved address replaces what was typed, in both the config and the field. For
            // example, a bare domain becomes the full address that was found.
            ctx.Config.Servidor = servidor;
            _servidor.Text = servidor;
            _entrar.Content = "Entrando…";
            // A fresh client with an empty token is used, because the previous token was just
            // cleared.
            var sessao = await new ApiVenus(ctx.Config.Servidor, "", null).LoginAsync(email, senha);
            ctx.AplicarLogin(sessao, email);
            // After AplicarLogin, a null CartorioAtual means the user still has to pick a cartório
            // before entering.
            if (ctx.Config.CartorioAtual is null) {
                MostrarCartorios();
            } else {
                _janela.EntrarNoSistema();
            }
        } catch (ErroApi ex) {
            // When the API error comes from a missing connection, a hint about the internet and
            // the address is placed in front of the API message. Other API errors show their
            // message alone.
            Mostrar(ex.SemConexao
                ? "Não foi possível falar com o Vênus. Confira a internet e o endereço do Vênus.\n" + ex.Message
                : ex.Message);
        } finally {
            _entrar.IsEnabled = true;
            _entrar.Content = "Entrar";
        }
    }

    private void Mostrar(string texto) {
        _msg.Text = texto;
        _msg.IsVisible = true;
    }

    /// <summary>Mostra a lista dos cartórios da conta e troca esta tela por ela.</summary>
    private void MostrarCartorios() {
        var cfg = _janela.Ctx.Config;
        var lista = new ListBox {
            ItemsSource = cfg.Cartorios,
            MaxHeight = 360
        };
        // Preselects the saved cartório, or the first one. With an empty list FirstOrDefault
        // yields null and nothing is selected.
        lista.SelectedItem = cfg.CartorioAtual ?? cfg.Cartorios.FirstOrDefault();
        void confirmar() {
            // With no selection, Continuar and a double tap do nothing.
            if (lista.SelectedItem is not Cartorio escolhido) return;
            cfg.CartorioId = escolhido.Id;
            // The choice is saved before entering, so the next start finds CartorioAtual already
            // set.
            cfg.Salvar();
            _janela.EntrarNoSistema();
        }
        var continuar = Ui.Botao("Continuar", confirmar, "primario");
        continuar.HorizontalAlignment = HorizontalAlignment.Stretch;
        continuar.HorizontalContentAlignment = HorizontalAlignment.Center;
        continuar.Padding = new Thickness(12, 10);
        lista.DoubleTapped += (_, _) => confirmar();
        // Only the card's child is swapped, so the card keeps its width and centering.
        _cartao.Child = Ui.Coluna(12,
            Ui.Titulo("Escolha o cartório"),
            Ui.Secundario($"Olá, {cfg.UsuarioNome}. Em qual cartório você vai revisar?"),
            lista, continuar);
    }
}
