/*
 * Shows the shared upload queue (`_ctx.Fila`) as one card per item and keeps it current while the
 * window is open. The queue's `Mudou` event posts `Atualizar` to the UI thread. `Atualizar` builds
 * a signature from each item's id and phase. If the signature changes, `Montar` rebuilds every
 * card and records its controls in `_linhas`. Otherwise only progress, step and detail text are
 * refreshed through `Preencher` on the controls already recorded. Buttons and the phase pill only
 * change on a rebuild, so they follow the phase that was in force when the signature last changed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalraRio.Nucleo;

namespace GalraRio.Telas;

/// <summary>Lista dos envios em segundo plano.</summary>
public sealed class JanelaFila : Window
{
    private readonly Contexto _ctx;
    private readonly StackPanel _lista = new() { Spacing = 10 };
    /// <summary>
    /// Maps each item id to the controls of its card, so progress updates can reach a card without
    /// rebuilding the list; only `Montar` refills it.
    /// </summary>
    private readonly Dictionary<string, (ProgressBar Barra, TextBlock Etapa, TextBlock Detalhe)> _linhas = new();
    /// <summary>
    /// Signature of the last rebuild, compared in `Atualizar` to choose between rebuilding and
    /// updating in place.
    /// </summary>
    private string _assinatura = "";

    public JanelaFila(Contexto ctx)
    {
        _ctx = ctx;
        Title = "Envios em segundo plano";
        Width = 640; Height = 560; MinWidth = 420; MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        this.Recurso(BackgroundProperty, "Fundo");

        var topo = Ui.Coluna(4,
            Ui.Titulo("Envios em segundo plano"),
            Ui.Secundario("Um livro é preparado enquanto outro é enviado. Pode continuar usando o app normalmente."));
        topo.Margin = new Thickness(20, 18, 20, 10);

        var limpar = Ui.Botao("Limpar concluídos", () => _ctx.Fila.LimparConcluidos(), "fantasma");
        var fechar = Ui.Botao("Fechar", Close, "primario");
        var rodape = Ui.Linha(8, limpar, fechar);
        rodape.HorizontalAlignment = HorizontalAlignment.Right;
        rodape.Margin = new Thickness(20, 10);

        // O título fica colado no topo e o rodapé no fim; a lista ocupa o espaço do meio.
        var raiz = new DockPanel();
        DockPanel.SetDock(topo, Dock.Top);
        DockPanel.SetDock(rodape, Dock.Bottom);
        raiz.Children.Add(topo);
        raiz.Children.Add(rodape);
        _lista.Margin = new Thickness(20, 0, 20, 10);
        raiz.Children.Add(new ScrollViewer { Content = _lista, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        Content = raiz;

        // A named local function is needed so the exact same delegate can be unsubscribed on
        // close. `Post` runs the refresh on Avalonia's UI thread, the only thread allowed to touch
        // these controls.
        void aoMudar() => Avalonia.Threading.Dispatcher.UIThread.Post(Atualizar);
        _ctx.Fila.Mudou += aoMudar;
        // Unsubscribing keeps the queue from calling back into a closed window and holding it in
        // memory.
        Closed += (_, _) => _ctx.Fila.Mudou -= aoMudar;
        Atualizar();
    }

    /// <summary>Remonta a lista quando entram, saem ou mudam de fase itens; caso contrário só
    /// atualiza barra, etapa e detalhe das linhas que já existem.</summary>
    private void Atualizar()
    {
        var itens = _ctx.Fila.Itens;
        // For example, item A uploading and item B waiting give "A:Enviando;B:Aguardando".
        // Progress alone leaves this unchanged. Adding, removing or reordering items, or a phase
        // change, alters it and forces a rebuild.
        var assinatura = string.Join(";", itens.Select(i => $"{i.Id}:{i.Fase}"));
        if (assinatura != _assinatura)
        {
            _assinatura = assinatura;
            Montar(itens);
            return;
        }
        // The signature matched, so every id already has a card. `TryGetValue` simply skips any id
        // that has none.
        foreach (var i in itens)
            if (_linhas.TryGetValue(i.Id, out var ctrl))
                Preencher(i, ctrl.Barra, ctrl.Etapa, ctrl.Detalhe);
    }

    private void Montar(IReadOnlyList<ItemFila> itens)
    {
        // Both are cleared together so `_linhas` never points at controls that are no longer
        // shown.
        _lista.Children.Clear();
        _linhas.Clear();
        if (itens.Count == 0)
        {
            var vazio = Ui.Coluna(8,
                Icones.Selo(Icones.CheckCirculo, Tema.CorSucesso, 48),
                Ui.Secundario("Nenhum envio na fila."));
            vazio.HorizontalAlignment = HorizontalAlignment.Center;
            foreach (var ch in vazio.Children) ch.HorizontalAlignment = HorizontalAlignment.Center;
            vazio.Margin = new Thickness(0, 40);
            _lista.Children.Add(vazio);
            return;
        }
        foreach (var i in itens)
        {
            // The id is copied to a local so each button's lambda captures this item's id and not
            // the loop variable's later value.
            var id = i.Id;
            var etapa = Ui.Texto("", 12.5, null, null, TextWrapping.Wrap);
            var detalhe = Ui.Secundario("", 11.5);
            var barra = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6 };
            // Registered before filling so later in-place updates from `Atualizar` can find these
            // controls.
            _linhas[id] = (barra, etapa, detalhe);
            Preencher(i, barra, etapa, detalhe); // o estado real do item desde o primeiro frame

            var cabec = Ui.Grade("Auto,*,Auto", "Auto");
            cabec.Children.Add(Ui.Em(Icones.Selo(Tema.IconeTipo(i.TipoLivro), Tema.CorTipo(i.TipoLivro), 36), 0, 0, 1));
            var titulo = Ui.Texto(i.Titulo, 14, FontWeight.SemiBold, null, TextWrapping.NoWrap);
            var pilula = Pilula(i);
            var textos = Ui.Coluna(1, titulo, pilula);
            textos.Margin = new Thickness(12, 0, 8, 0);
            cabec.Children.Add(Ui.Em(textos, 1, 0, 1));
            var acoes = Ui.Linha(4);
            if (i.Ativo)
                acoes.Children.Add(Ui.BotaoIcone(Icones.Relogio, "Pausar", () => _ctx.Fila.Pausar(id)));
            // Continue and remove are offered only for paused or failed items. Since the phase is
            // part of the signature, these buttons are rebuilt whenever it changes.
            if (i.Fase is FaseFila.Pausado or FaseFila.Erro)
                acoes.Children.Add(Ui.BotaoIcone(Icones.Atualizar, "Continuar", () => _ctx.Fila.Continuar(id)));
            if (i.Fase is FaseFila.Pausado or FaseFila.Erro)
                acoes.Children.Add(Ui.BotaoIcone(Icones.Fechar, null, () => _ctx.Fila.Remover(id), "fantasma",
                    "Tirar da fila (o cadastro continua guardado neste computador)"));
            // The link needs a saved book id, so it appears only for finished items with a
            // positive `LivroId`. The server address is normalized and its trailing slash removed
            // before the URL is built.
            if (i.Fase == FaseFila.Concluido && i.LivroId > 0)
            {
                acoes.Children.Add(Ui.BotaoIcone(Icones.Externo,
                    "Abrir no Vênus", () => JanelaPrincipal.AbrirNoSistema(
                        JanelaNovoLivro.UrlWeb(ApiVenus.NormalizarServidor(_ctx.Config.Servidor).TrimEnd('/'), i.Config, i.LivroId))));
            }
            cabec.Children.Add(Ui.Em(acoes, 2, 0, 1));

            _lista.Children.Add(Ui.Cartao(Ui.Coluna(8, cabec, etapa, barra, detalhe)));
        }
    }

    /// <summary>
    /// The default arm labels `Concluido` and any phase not listed as "Enviado".
    /// </summary>
    private static Border Pilula(ItemFila i) => i.Fase switch
    {
        FaseFila.Aguardando => Ui.Pilula("Na fila para preparar", Tema.CorNeutra, Icones.Relogio),
        FaseFila.Preparando => Ui.Pilula("Preparando no computador", Tema.CorInfo, Icones.Computador),
        FaseFila.AguardandoEnvio => Ui.Pilula("Pronto — na fila para enviar", Tema.CorNeutra, Icones.Relogio),
        FaseFila.Enviando => Ui.Pilula("Enviando", Tema.CorMarca, Icones.Enviar),
        FaseFila.Extraindo => Ui.Pilula("Extraindo com IA", Color.Parse("#8B5CF6"), Icones.Computador),
        FaseFila.SemConexao => Ui.Pilula("Sem conexão — tentando de novo", Tema.CorAviso, Icones.SemConexao),
        FaseFila.Pausado => Ui.Pilula("Pausado", Tema.CorNeutra, Icones.Relogio),
        FaseFila.Erro => Ui.Pilula("Parou com erro", Tema.CorPerigo, Icones.Alerta),
        _ => Ui.Pilula("Enviado", Tema.CorSucesso, Icones.Check),
    };

    /// <summary>Atualiza barra, etapa e detalhe de uma linha.</summary>
    internal static void Preencher(ItemFila i, ProgressBar barra, TextBlock etapa, TextBlock detalhe)
    {
        // Example: finished with 10 pages, 0 terms, `Total` 12, and extraction at 4 of 5 with 1
        // error gives "12 página(s) no Vênus · IA: 4 de 5 extraído(s), 1 erro(s)". A server
        // extraction job replaces the count with " · extraindo no servidor".
        etapa.Text = i.Fase switch
        {
            FaseFila.Erro => i.Mensagem ?? "Erro",
            FaseFila.SemConexao => i.Mensagem ?? "Sem conexão",
            FaseFila.Concluido when i.Resultado != null =>
                (i.Resultado.TermosCriados > 0
                    ? $"{i.Resultado.Paginas} página(s) e {i.Resultado.TermosCriados} termo(s) no Vênus"
                    : $"{Math.Max(i.Resultado.Paginas, i.Total)} página(s) no Vênus")
                + (i.Resultado.Extracao is { } ex
                    ? ex.TrabalhoServidor is not null ? " · extraindo no servidor"
                    : ex.Total > 0 ? $" · IA: {ex.Extraidos} de {ex.Total} extraído(s)" + (ex.Erros > 0 ? $", {ex.Erros} erro(s)" : "")
                    : ""
                    : ""),
            _ => i.Etapa,
        };
        etapa.Foreground = i.Fase == FaseFila.Erro ? Tema.Perigo : null;
        // Concluído → barra cheia; Erro → sem barra.
        barra.Value = i.Fase == FaseFila.Concluido ? 1 : i.Fracao;
        barra.IsVisible = i.Fase != FaseFila.Erro;
        // The `is` pattern binds tighter than `&&`, so `Total > 0` applies to all three phases.
        // Example: 3 of 12 with `Fracao` 0.25 reads "3 de 12 · 25%", plus byte sizes when
        // `BytesTotal` is positive.
        detalhe.Text = i.Total > 0 && i.Fase is FaseFila.Enviando or FaseFila.Extraindo or FaseFila.Preparando
            ? $"{i.Feitos} de {i.Total} · {i.Fracao * 100:0}%" + (i.BytesTotal > 0 ? " · " + Ui.Tamanho(i.Bytes) + " de " + Ui.Tamanho(i.BytesTotal) : "")
            : "";
        // An empty detail line is hidden so it adds no blank gap beneath the bar.
        detalhe.IsVisible = !string.IsNullOrEmpty(detalhe.Text);
    }
}
