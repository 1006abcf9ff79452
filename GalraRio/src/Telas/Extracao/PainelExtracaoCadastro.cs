/*
 * Shows the three choices for how an uploaded PDF is processed with AI, and writes the choice
 * straight into the OpcoesExtracao object it was given. Radio buttons, combo boxes and the
 * concurrency box all update that object through event handlers, and each change then calls
 * Detalhes to rebuild the dependent controls. At construction the panel draws once without
 * settings, then loads the server configuration in the background and redraws. The _montando flag
 * lets the handlers ignore the changes Detalhes itself makes while repopulating controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using GalraRio.Nucleo;

namespace GalraRio.Telas.Extracao;

/// Como o PDF que o cliente sobe no cadastro é processado: nada, enquanto envia com o app, ou direto no servidor (em segundo plano).
public sealed class PainelExtracaoCadastro : UserControl
{
    /// <summary>
    /// Edited in place and exposed unchanged through Opcoes, so the caller reads the final choice
    /// from the same instance it passed in.
    /// </summary>
    readonly OpcoesExtracao _op;
    readonly bool _pdfUnico;

    readonly RadioButton _nenhuma;
    readonly RadioButton _aoEnviar;
    readonly RadioButton _servidor;
    readonly StackPanel _detalhes = Ui.Coluna(10);
    readonly ComboBox _provedor = new() { MinWidth = 170 };
    readonly ComboBox _modelo = new() { MinWidth = 220 };
    readonly TextBox _simultaneos = new() { Width = 70 };
    readonly TextBlock _dicaSimult = Ui.Secundario("", 11);
    readonly TextBlock _aviso = Ui.Secundario("", 11.5);

    /// <summary>
    /// Stays null until CarregarAsync succeeds; the methods below treat null as "settings not known
    /// yet".
    /// </summary>
    ConfigExtracaoServidor? _cfg;
    /// <summary>
    /// Static, so every panel instance shares the last loaded configuration.
    /// </summary>
    static (string chave, DateTime quando, ConfigExtracaoServidor cfg)? _cache;
    bool _montando;

    public OpcoesExtracao Opcoes => _op;

    public PainelExtracaoCadastro(Contexto ctx, OpcoesExtracao op, bool pdfUnico)
    {
        _op = op;
        _pdfUnico = pdfUnico;
        // PDF único: extrair na vez do envio não faz sentido (o mapeamento dos termos só dá para fazer com o livro inteiro na mão);
        // o servidor mapeia e extrai sozinho depois que o PDF chega.
        if (pdfUnico && op.Quando == ExtracaoNoCadastro.AoEnviar) op.Quando = ExtracaoNoCadastro.NoServidor;

        _nenhuma = Opcao("Não extrair agora", "Só envia. O processamento com a IA fica para depois (aqui no app ou na web).");
        _aoEnviar = Opcao("Extrair enquanto envia", pdfUnico
            ? "Não disponível no PDF único: a IA precisa do livro inteiro para mapear os termos."
            : "Cada página que chega ao Vênus já vai para a IA. O livro termina de subir já extraído.");
        _servidor = Opcao(pdfUnico ? "Enviar e depois mapear e extrair no servidor" : "Enviar primeiro e processar no servidor",
            (pdfUnico ? "O servidor mapeia os termos do PDF e em seguida extrai. " : "")
            + "Roda no próprio servidor, com até 60 termos ao mesmo tempo, e continua mesmo com o app fechado (só administradores).");

        _aoEnviar.IsEnabled = !pdfUnico;
        _nenhuma.IsChecked = op.Quando == ExtracaoNoCadastro.Nenhuma;
        _aoEnviar.IsChecked = op.Quando == ExtracaoNoCadastro.AoEnviar;
        _servidor.IsChecked = op.Quando == ExtracaoNoCadastro.NoServidor;

        // Only the newly checked button calls Trocar, and says which it is: the one being unchecked
        // also raises the event, and only after the new one has, so both read as checked here.
        foreach (var r in new[] { _nenhuma, _aoEnviar, _servidor }) r.IsCheckedChanged += (_, _) => { if (r.IsChecked == true) Trocar(r); };
        _provedor.SelectionChanged += (_, _) =>
        {
            // The guard matters because Detalhes clears and refills the items and sets
            // SelectedIndex, which raises this event; without it those programmatic changes would
            // overwrite _op.Provedor.
            if (_montando || _cfg == null || _provedor.SelectedIndex < 0) return;
            // The combo holds display names added in the same order as ProvedoresDisponiveis, so
            // the index maps back to the provider key.
            _op.Provedor = ProvedoresDisponiveis()[_provedor.SelectedIndex];
            Detalhes();
        };
        _modelo.SelectionChanged += (_, _) =>
        {
            if (_montando || _cfg == null || _modelo.SelectedIndex < 0) return;
            // Same index mapping as the provider combo, here into _cfg.Modelos, which Detalhes
            // adds in order.
            _op.Modelo = _cfg.Modelos[_modelo.SelectedIndex].Valor;
        };
        // simultâneos: aplica direto no modelo de cada modo.
        _simultaneos.TextChanged += (_, _) =>
        {
            if (_montando || !int.TryParse(_simultaneos.Text, out var s)) return;
            // For example, "75" is stored as 60 and "0" as 1; the box keeps the typed text, and
            // non-numeric text is ignored.
            s = Math.Clamp(s, 1, 60);
            if (_op.Quando == ExtracaoNoCadastro.NoServidor) _op.SimultaneosServidor = s; else _op.Simultaneos = s;
        };

        var detSimult = Ui.Grade("Auto,Auto,Auto", "Auto");
        detSimult.Children.Add(Ui.Em(Rotulo("Provedor", _provedor), 0, 0));
        detSimult.Children.Add(Ui.Em(Rotulo("Modelo", _modelo), 1, 0));
        detSimult.Children.Add(Ui.Em(Rotulo("Ao mesmo tempo", _simultaneos), 2, 0));
        Ui.Espacar(detSimult, 12, 0);
        _detalhes.Children.Add(detSimult);
        _detalhes.Children.Add(_dicaSimult);

        var titulo = Ui.Linha(8, Icones.Criar(Icones.Computador, tamanho: 16, espessura: 2), Ui.Texto("Extração com IA", 14, FontWeight.SemiBold, quebra: TextWrapping.Wrap));

        Content = Ui.Cartao(Ui.Coluna(10, titulo, _nenhuma, _aoEnviar, _servidor, _detalhes, _aviso), 14);
        Detalhes();
        _ = CarregarAsync(ctx);
    }

    static RadioButton Opcao(string titulo, string texto) => new()
    {
        GroupName = "extracao_cadastro",
        Content = Ui.Coluna(1, Ui.Texto(titulo, 13, FontWeight.SemiBold, quebra: TextWrapping.Wrap), Ui.Secundario(texto, 11.5))
    };

    static Control Rotulo(string texto, Control c) => Ui.Coluna(4, Ui.Secundario(texto, 11.5), c);

    void Trocar(RadioButton marcado)
    {
        _op.Quando = marcado == _aoEnviar ? ExtracaoNoCadastro.AoEnviar
                     : marcado == _servidor ? ExtracaoNoCadastro.NoServidor
                     : ExtracaoNoCadastro.Nenhuma;
        Detalhes();
    }

    /// Os provedores da configuração, com o Gemini garantido na lista (caso ainda não tenha sido carregado).
    List<string> ProvedoresDisponiveis()
    {
        // With no settings this yields just ["gemini"]; with ["openai"] it yields ["gemini",
        // "openai"].
        var r = _cfg?.Provedores.ToList() ?? [];
        if (!r.Contains("gemini")) r.Insert(0, "gemini");
        return r;
    }

    void Detalhes()
    {
        // Set before touching any control and reset in finally, so the handlers stay silent even
        // if a step throws.
        _montando = true;
        try
        {
            var modo = _op.Quando;
            _detalhes.IsVisible = modo != ExtracaoNoCadastro.Nenhuma;
            var noServidor = modo == ExtracaoNoCadastro.NoServidor;

            // Servidor: o provedor fica fixo no Gemini.
            if (noServidor) _op.Provedor = "gemini";
            var provs = ProvedoresDisponiveis();
            _provedor.Items.Clear(); foreach (var p in provs) _provedor.Items.Add(ConfigExtracaoServidor.NomeProvedor(p));
            // A provider missing from the list gives IndexOf -1, which falls back to the first
            // entry without changing _op.Provedor.
            _provedor.SelectedIndex = Math.Max(0, provs.IndexOf(_op.Provedor));
            _provedor.IsEnabled = !noServidor && provs.Count > 1;

            _modelo.Items.Clear();
            if (_cfg != null) foreach (var m in _cfg.Modelos) _modelo.Items.Add(m.Nome);
            var modelo = string.IsNullOrEmpty(_op.Modelo) ? _cfg?.ModeloPadrao : _op.Modelo;
            // When the stored or default model is not found, the first model is shown; with no
            // settings nothing is selected.
            _modelo.SelectedIndex = _cfg == null ? -1 : Math.Max(0, _cfg.Modelos.FindIndex(m => m.Valor == modelo));
            _modelo.IsEnabled = _op.Provedor == "gemini" && _cfg != null;

            // Each mode keeps its own count, so switching modes shows that mode's value.
            _simultaneos.Text = (noServidor ? _op.SimultaneosServidor : _op.Simultaneos).ToString();
            _dicaSimult.Text = noServidor
                ? "Até 60. Se o provedor recusar por excesso de pedidos, o servidor diminui sozinho e volta a crescer."
                : "Até 60 termos ao mesmo tempo (sem o limite de 6 conexões do navegador). Se a IA recusar por cota, o app espera e tenta de novo.";

            // Without settings the text stays: it may hold the load failure set by CarregarAsync.
            _aviso.Text = _cfg == null ? _aviso.Text
                : noServidor && !_cfg.PodeServidor ? "Só administradores podem processar no servidor. Escolha \"Extrair enquanto envia\"."
                : _cfg.Provedores.Count == 0 ? "O Vênus não tem chave de IA cadastrada para este cartório (Administração > Config IA): a extração vai dar erro."
                : "";
            _aviso.Foreground = _aviso.Text.Length > 0 ? Tema.Aviso : null;
            // Hidden in the "no extraction" mode even when text is set.
            _aviso.IsVisible = _aviso.Text.Length > 0 && modo != ExtracaoNoCadastro.Nenhuma;
        }
        finally { _montando = false; }
    }

    async Task CarregarAsync(Contexto ctx)
    {
        try
        {
            // cache por cartório/usuário/servidor: abrir a mesma tela de novo não refaz a chamada
            var chave = $"{ctx.Config.Servidor}|{ctx.Config.CartorioId}|{ctx.Config.UsuarioId}";
            // A hit needs the same server, cartório and user key and an entry younger than five
            // minutes; otherwise the API is called and the cache replaced.
            if (_cache is var c && c.HasValue && c.Value.chave == chave && DateTime.Now - c.Value.quando < TimeSpan.FromMinutes(5))
                _cfg = c.Value.cfg;
            else
            {
                _cfg = await ctx.Extracao.Api.ConfigAsync();
                _cache = (chave, DateTime.Now, _cfg);
            }
            // A non-administrator cannot keep the server option, so a non-single-PDF choice moves
            // to extracting during upload; a single PDF stays on the server mode and Validar later
            // rejects it.
            if (!_cfg.PodeServidor && _op.Quando == ExtracaoNoCadastro.NoServidor && !_pdfUnico)
            {
                // Checking the button also fires Trocar, which sets Quando and redraws.
                _aoEnviar.IsChecked = true; _op.Quando = ExtracaoNoCadastro.AoEnviar;
            }
            _servidor.IsEnabled = _cfg.PodeServidor;
        }
        catch (ErroApi x)
        {
            _aviso.Text = x.Codigo == "api_inexistente" ? x.Message : "Não foi possível ler os modelos de IA: " + x.Message;
            _aviso.Foreground = Tema.Aviso;
            // When the API does not exist, only "no extraction" stays selectable.
            if (x.Codigo == "api_inexistente") { _nenhuma.IsChecked = true; _aoEnviar.IsEnabled = _servidor.IsEnabled = false; }
        }
        Detalhes();
        // Overrides the mode rule in Detalhes, so a load error stays visible even in the "no
        // extraction" mode.
        _aviso.IsVisible = _aviso.Text.Length > 0;
    }

    /// null se a escolha de extração estiver válida.
    public string? Validar()
    {
        // Returns null while settings are not loaded or failed to load, because the pattern only
        // matches a loaded configuration.
        if (_op.Quando == ExtracaoNoCadastro.NoServidor && _cfg is { PodeServidor: false })
            return "Só administradores podem processar no servidor. Escolha outra opção de extração.";
        return null;
    }
}
