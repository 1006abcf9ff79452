/*
 * Shows the user's earnings for each notary office and lets them request withdrawals. The
 * constructor first shows the summary stored by the last run (`ApiGanhos.Guardado`), then
 * `CarregarAsync` refreshes it when the control is attached to the visual tree. Every state change
 * ends in `Mostrar`, which rebuilds the whole content from `_resumo`, `_extratos`, `_abertos`,
 * `_erro` and `_doCache`. Withdrawal buttons stay disabled while the data is cached or the last
 * load failed. Both withdrawal flows use the same Pix fields, save the key in the config, call the
 * API and then reload the summary.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalraRio.Nucleo;
using GalraRio.Telas.Painel;

namespace GalraRio.Telas.Ganhos;

/// <summary>
/// "Meus ganhos": os ganhos de cada cartório, vindos do Vênus, e o saque por cartório.
/// Mostra na hora o que ficou guardado da última vez e atualiza em seguida.
/// </summary>
public sealed class TelaGanhos : UserControl
{
    /// <summary>
    /// Used only by `D` to format dates in the pt-BR pattern.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    private static readonly Color Roxo = Color.Parse("#8B5CF6");

    private const string IconeVoltar = Icones.Voltar;
    private const string IconeAtualizar = Icones.Atualizar;
    private const string IconeSaque = Icones.Carteira;
    private const string IconeRelogio = Icones.Relogio;
    private const string IconeSemConexao = Icones.SemConexao;
    private const string IconeRecebido = Icones.CheckCirculo;
    private const string IconeGrade = Icones.Grade;
    private const string IconeCima = Icones.Cima;
    private const string IconeBaixo = Icones.Baixo;

    private readonly JanelaPrincipal _janela;
    private readonly ApiGanhos _api;
    /// <summary>
    /// Statements already fetched, keyed by office id. Every successful refresh clears this, so
    /// open statements are fetched again.
    /// </summary>
    private readonly Dictionary<int, ExtratoGanhos> _extratos = new();
    /// <summary>
    /// Ids of offices whose statement panel is expanded. This set survives refreshes, and
    /// `CarregarAsync` re-fetches each one.
    /// </summary>
    private readonly HashSet<int> _abertos = new();
    private readonly ContentControl _conteudo = new();
    private readonly ScrollViewer _rolagem;
    private readonly TextBlock _subtitulo = Ui.Secundario("");
    private readonly Button _sacarTodos;
    private readonly Button _atualizar;
    /// <summary>
    /// Null until a stored or fetched summary exists; while it is null, `Mostrar` shows only a
    /// placeholder.
    /// </summary>
    private ResumoGanhos? _resumo;
    /// <summary>
    /// True while `_resumo` is the stored copy and has not yet been confirmed by a successful
    /// fetch; it blocks every withdrawal button.
    /// </summary>
    private bool _doCache;
    /// <summary>
    /// Re-entry guard so a click on "Atualizar" cannot start a second load while one is running.
    /// </summary>
    private bool _carregando;
    /// <summary>
    /// Message of the last failed load; a successful load resets it to null.
    /// </summary>
    private string? _erro;

    private Contexto Ctx => _janela.Ctx;

    public TelaGanhos(JanelaPrincipal janela)
    {
        _janela = janela;
        // Passed as lambdas so each request reads the current `Ctx.Api` and user id, not the
        // values at construction time.
        _api = new ApiGanhos(() => Ctx.Api, () => Ctx.Config.UsuarioId);

        var voltar = Ui.BotaoIcone(IconeVoltar, "Livros", () => _janela.MostrarLivros(),
            classe: "fantasma", dica: "Voltar à lista de livros");
        var titulo = Ui.Coluna(0, Ui.Titulo("Meus ganhos", 20), _subtitulo);
        titulo.Margin = new Thickness(6, 0, 0, 0);

        _atualizar = Ui.BotaoIcone(IconeAtualizar, "Atualizar", async () => await CarregarAsync(),
            dica: "Busca os valores atuais no Vênus");
        _sacarTodos = Ui.BotaoIcone(IconeSaque, "Sacar de todos…", async () => await SacarVariosAsync(),
            classe: "primario",
            dica: "Pede o saque em todos os cartórios com saldo disponível, de uma vez");
        var barra = Ui.Grade("Auto,*,Auto");
        barra.Children.Add(Ui.Em(voltar, 0, 0, 1));
        barra.Children.Add(Ui.Em(titulo, 1, 0, 1));
        barra.Children.Add(Ui.Em(Ui.Linha(8, _atualizar, _sacarTodos), 2, 0, 1));

        var topo = new Border
        {
            Child = barra,
            Padding = new Thickness(20, 14),
            BorderThickness = new Thickness(0, 0, 0, 1),
        }.Recurso(Border.BackgroundProperty, "Lateral").Recurso(Border.BorderBrushProperty, "Borda");

        _conteudo.Margin = new Thickness(20, 16, 20, 24);
        _rolagem = new ScrollViewer { Content = _conteudo, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        var principal = new DockPanel();
        DockPanel.SetDock(topo, Dock.Top);
        principal.Children.Add(topo);
        principal.Children.Add(_rolagem);
        Content = principal;

        // The cached summary is shown at once. `_doCache` marks it as stored so withdrawals stay
        // off until the real fetch succeeds.
        _resumo = _api.Guardado();
        _doCache = _resumo is not null;
        Mostrar();
        // The refresh starts on attach, not in the constructor, so the first `Mostrar` can render
        // the cached data first.
        AttachedToVisualTree += async (_, _) => await CarregarAsync();
    }

    private static string M(double v) => Moeda.Formatar(v);
    private static string N(long v) => Moeda.Inteiro(v);
    /// <summary>
    /// A null date shows as an em dash. With `hora` true the time is added, e.g. "05/03/2024
    /// 14:05".
    /// </summary>
    private static string D(DateTime? d, bool hora = false) => d?.ToString(hora ? "dd/MM/yyyy HH:mm" : "dd/MM/yyyy", Br) ?? "—";

    /// <summary>
    /// On an invalid token it shows a message and switches to the login screen without redrawing;
    /// `finally` still re-enables the button. Any other `ErroApi` keeps the previous `_resumo` and
    /// only sets `_erro`, so old values stay visible under a banner.
    /// </summary>
    private async Task CarregarAsync()
    {
        if (_carregando) return;
        _carregando = true;
        _atualizar.IsEnabled = false;
        AtualizarCabecalho();
        try
        {
            _resumo = await _api.ResumoAsync();
            _doCache = false; _erro = null;
            // Statements can be stale after a refresh. The cache is cleared and only the expanded
            // ones are fetched again, each without being awaited. Each fetch redraws on its own
            // when it finishes.
            _extratos.Clear();
            foreach (var id in _abertos.ToList())
                CarregarExtratoAsync(id);   // sem await: CarregarExtratoAsync trata o erro e chama Mostrar().
        }
        catch (ErroApi ex) when (ex.Codigo == "token_invalido")
        {
            await Dialogo.Mensagem(_janela, "Entre novamente", ex.Message);
            _janela.MostrarLogin();
            return;
        }
        catch (ErroApi ex)
        {
            // When there is no connection the text says stored values are shown. Any other error
            // shows the server's message as it is.
            _erro = ex.SemConexao ? "Sem conexão com o Vênus — mostrando os valores guardados." : ex.Message;
        }
        finally
        {
            _carregando = false;
            _atualizar.IsEnabled = true;
        }
        // Runs after `finally`, so `_carregando` is already false and the subtitle leaves the
        // "Atualizando…" state.
        Mostrar(true);
    }

    /// <summary>
    /// On failure the id is also removed from `_abertos`. Without that, the redraw would leave the
    /// panel showing the loading bar forever.
    /// </summary>
    private async Task CarregarExtratoAsync(int cartorioId)
    {
        try { _extratos[cartorioId] = await _api.ExtratoAsync(cartorioId); }
        catch (ErroApi ex) { await Dialogo.Erro(_janela, ex); _abertos.Remove(cartorioId); }
        Mostrar(true);
    }

    /// <summary>
    /// The subtitle is chosen in this order: first load with no data, error (plus the time of the
    /// data shown), refresh in progress, nothing, then the normal summary. Example: 3 offices
    /// generated at 14:05 from the stored copy gives "3 cartório(s) · atualizado às 14:05
    /// (guardado)".
    /// </summary>
    private void AtualizarCabecalho()
    {
        var r = _resumo;
        _subtitulo.Text = _carregando && r is null ? "Buscando seus ganhos em todos os cartórios…"
            : _erro is not null ? _erro + (r?.GeradoEm is { } d ? $" (de {D(d, true)})" : "")
            : _carregando ? "Atualizando…"
            : r is null ? ""
            : $"{r.Cartorios.Count} cartório(s) · atualizado às {r.GeradoEm:HH:mm}{(_doCache ? " (guardado)" : "")}";
        // Sacar usando o que ficou guardado só depois de conferir no Vênus — evita pedido com valor errado.
        _sacarTodos.IsEnabled = !_doCache && _erro is null && (r?.Cartorios.Count(c => c.PodeSacar) ?? 0) > 0;
    }

    /// <summary>
    /// Rebuilds the whole content on every call; no control is updated in place. Pass
    /// `manterRolagem` when the user is already looking at the list.
    /// </summary>
    private void Mostrar(bool manterRolagem = false)
    {
        var rolagem = _rolagem.Offset;             // manter o scroll ao reconstruir (buscar o extrato, expandir…)
        AtualizarCabecalho();
        var r = _resumo;
        // With no summary, a single placeholder is shown: loading if there is no error, offline if
        // there is one. It returns before restoring the scroll offset.
        if (r is null)
        {
            _conteudo.Content = _erro is null
                ? Vazio(IconeRelogio, "Buscando seus ganhos…", "Na próxima vez esta tela abre na hora.")
                : Vazio(IconeSemConexao, _erro, "Tente de novo quando estiver conectado.");
            return;
        }

        var pilha = Ui.Coluna(18);
        if (_erro is not null) pilha.Children.Add(Ui.Faixa(_erro));

        // The "Saldo disponível" card shows the overall balance, and its caption sums only offices
        // allowed to withdraw. Example: `Saldo` 300 with office A (200, `PodeSacar`) and office B
        // (100, blocked) shows 300 with "200 pode ser sacado agora".
        var podeSacar = r.Cartorios.Where(c => c.PodeSacar).ToList();
        pilha.Children.Add(Indicadores(
            PainelUi.Indicador("Saldo disponível", M(r.Saldo), Tema.CorSucesso,
                podeSacar.Count > 0 ? $"{M(podeSacar.Sum(c => c.Saldo))} pode ser sacado agora" : "a receber nos cartórios", IconeSaque),
            PainelUi.Indicador("Aguardando saque", M(r.ValorEmSaque), Tema.CorAviso, "pedidos em análise", IconeRelogio),
            PainelUi.Indicador("Já recebido", M(r.ValorPago), Tema.CorInfo, "pagamentos registrados", IconeRecebido),
            PainelUi.Indicador("Total ganho", M(r.TotalGanho), Roxo,
                N(r.Revisados) + " termo(s)" + (r.RiMatriculas > 0 ? " · " + N(r.RiMatriculas) + " matrícula(s)" : ""), IconeGrade)));

        if (r.Cartorios.Count == 0)
            pilha.Children.Add(Vazio(IconeSaque, "Você ainda não tem revisões nos seus cartórios.", "Os ganhos aparecem aqui assim que você revisar termos."));
        else
        {
            pilha.Children.Add(PainelUi.Grupo("Por cartório"));
            foreach (var c in r.Cartorios) pilha.Children.Add(Cartao(c));
            pilha.Children.Add(Ui.Secundario(
                $"Saque mínimo de {M(r.SaqueMinimo)} por cartório; um pedido por vez em cada cartório. " +
                "O valor do saque é todo o saldo disponível no cartório e é aprovado pelo responsável dele.", 11.5));
        }

        _conteudo.Content = pilha;
        // The old offset is restored through the dispatcher, so it is set after the current
        // rebuild rather than on the content being replaced.
        if (manterRolagem) Dispatcher.UIThread.Post(() => _rolagem.Offset = rolagem);
    }

    private static WrapPanel Indicadores(params Control[] itens)
    {
        var painel = new WrapPanel { Orientation = Orientation.Horizontal };
        // Each indicator gets the same fixed width, so the wrap panel lines them up in even
        // columns and wraps them on narrow windows.
        foreach (var i in itens) { i.Width = 250; painel.Children.Add(i); }
        return painel;
    }

    private static Control Vazio(string icone, string titulo, string texto)
    {
        var coluna = Ui.Coluna(10, Icones.Selo(icone, Tema.CorNeutra, 52), Ui.Titulo(titulo, 16), Ui.Secundario(texto, 12.5));
        coluna.HorizontalAlignment = HorizontalAlignment.Center;
        foreach (var c in coluna.Children) c.HorizontalAlignment = HorizontalAlignment.Center;
        coluna.Margin = new Thickness(0, 50);
        return coluna;
    }

    /// <summary>
    /// Builds one office card: identity and counts, balance figures, withdraw and statement
    /// buttons, status notes, and the expanded statement when the office is open.
    /// </summary>
    private Control Cartao(GanhosCartorio c)
    {
        var dados = Ui.Coluna(3,
            Ui.Texto(c.Nome, 15, FontWeight.SemiBold, null, TextWrapping.NoWrap),
            Ui.Secundario((c.Cns.Length > 0 ? "CNS " + c.Cns + " · " : "") +
                          N(c.Revisados) + " termo(s) revisado(s)" +
                          " · " + M(c.PrecoTermo) + " por termo", 12));
        // Only non-zero counts are listed. If all are zero, the breakdown line is left out
        // entirely.
        var detalhes = new List<string>();
        if (c.Nascimento > 0) detalhes.Add(N(c.Nascimento) + " nascimento");
        if (c.Casamento > 0) detalhes.Add(N(c.Casamento) + " casamento");
        if (c.Obito > 0) detalhes.Add(N(c.Obito) + " óbito");
        if (c.RiMatriculas > 0) detalhes.Add(N(c.RiMatriculas) + " matrícula(s) RI × " + M(c.RiPreco));
        if (detalhes.Count > 0) dados.Children.Add(Ui.Secundario(string.Join(" · ", detalhes), 11.5));

        var valores = Ui.Linha(18,
            Valor("Saldo", M(c.Saldo), c.Saldo > 0 ? Tema.CorSucesso : Tema.CorNeutra),
            Valor("Em saque", M(c.ValorEmSaque), c.ValorEmSaque > 0 ? Tema.CorAviso : Tema.CorNeutra),
            Valor("Recebido", M(c.ValorPago), Tema.CorInfo));

        var sacar = Ui.BotaoIcone(IconeSaque, "Solicitar saque", async () => await SacarAsync(c),
            classe: "sucesso", dica: c.PodeSacar ? $"Pede o saque de {M(c.Saldo)}" : c.Motivo);
        // The server's `PodeSacar` alone is not enough; cached or failed data also disables the
        // button. The tooltip above shows `Motivo` when withdrawal is not allowed.
        sacar.IsEnabled = c.PodeSacar && !_doCache && _erro is null;

        var aberto = _abertos.Contains(c.Id);
        var extrato = Ui.BotaoIcone(aberto ? IconeCima : IconeBaixo, "Extrato",
            async () =>
            {
                // `Remove` returning true means the panel was open, so this click collapses it.
                // Otherwise the id is added and the panel opens.
                if (!_abertos.Remove(c.Id))
                {
                    _abertos.Add(c.Id);
                    // When the statement is not cached, the card is redrawn first so the loading
                    // bar appears. `CarregarExtratoAsync` then redraws again with the result.
                    if (!_extratos.ContainsKey(c.Id)) { Mostrar(true); await CarregarExtratoAsync(c.Id); return; }
                }
                Mostrar(true);
            },
            dica: "Livros, pagamentos recebidos e saques deste cartório");

        var linha = Ui.Grade("Auto,*,Auto,Auto,Auto");
        linha.Children.Add(Ui.Em(Icones.Selo(IconeSaque, c.Saldo > 0 ? Tema.CorSucesso : Tema.CorNeutra, 42), 0, 0, 1));
        linha.Children.Add(Ui.Em(dados, 1, 0, 1));
        linha.Children.Add(Ui.Em(valores, 2, 0, 1));
        linha.Children.Add(Ui.Em(sacar, 3, 0, 1));
        linha.Children.Add(Ui.Em(extrato, 4, 0, 1));
        Ui.Espacar(linha, 14, 0);
        var conteudo = Ui.Coluna(10, linha);
        // A pending withdrawal note takes precedence. The reason for a block is shown only when
        // there is a positive balance that cannot be withdrawn.
        if (c.SaquePendenteId is not null)
            conteudo.Children.Add(Ui.Pilula($"Saque de {M(c.ValorEmSaque)} aguardando aprovação desde {D(c.SaquePendenteEm, true)}", Tema.CorAviso, IconeRelogio));
        else if (!c.PodeSacar && c.Motivo is not null && c.Saldo > 0)
            conteudo.Children.Add(Ui.Secundario(c.Motivo, 11.5));
        // The Civil Registry / Real Estate split is shown only when the balance includes a Real
        // Estate part.
        if (c.Saldo > 0 && c.RiSaldo > 0)
            conteudo.Children.Add(Ui.Secundario($"Saldo: {M(c.RcSaldo)} do Registro Civil ({N(c.TermosPendentes)} termo(s)) + {M(c.RiSaldo)} do Registro de Imóveis.", 11.5));

        if (aberto)
            conteudo.Children.Add(_extratos.TryGetValue(c.Id, out var e) ? Extrato(e)
                : Ui.Coluna(6, new ProgressBar { IsIndeterminate = true }, Ui.Secundario("Buscando o extrato…", 12)));

        // Offices that can withdraw get the success accent; the others get none.
        return PainelUi.ItemLista(conteudo, c.PodeSacar ? Tema.CorSucesso : null);
    }

    /// <summary>
    /// Builds the expanded statement: a table of books, then payments and withdrawals side by side.
    /// </summary>
    private Control Extrato(ExtratoGanhos e)
    {
        var pilha = Ui.Coluna(10);
        pilha.Margin = new Thickness(0, 6, 0, 0);

        var livros = Ui.Coluna(4, PainelUi.Linha("2*,*,*,*,1.2*,1.2*",
            PainelUi.CabecalhoCelula("Livro", false), PainelUi.CabecalhoCelula("Revisados"), PainelUi.CabecalhoCelula("Pagos"),
            PainelUi.CabecalhoCelula("A receber"), PainelUi.CabecalhoCelula("Valor"), PainelUi.CabecalhoCelula("Última revisão")));
        // Books with the most to receive are listed first, up to 60 rows, so books still owed
        // money stay visible.
        foreach (var l in e.Livros.OrderByDescending(l => l.AReceber).Take(60))
            livros.Children.Add(PainelUi.Linha("2*,*,*,*,1.2*,1.2*",
                Ui.Coluna(0, PainelUi.Celula(l.Titulo, negrito: true, tamanho: 12.5), Ui.Secundario(PainelUi.TipoCurto(l.TipoLivro, l.TipoCasamento) + (l.Ano is { } a ? $" · {a}" : ""), 10.5)),
                PainelUi.Celula(N(l.Revisados), direita: true, tamanho: 12.5),
                PainelUi.Celula(N(l.Pagos), direita: true, tamanho: 12.5),
                PainelUi.Celula(N(l.AReceber), direita: true, negrito: l.AReceber > 0, cor: l.AReceber > 0 ? Tema.CorSucesso : null, tamanho: 12.5),
                PainelUi.Celula(l.AReceber > 0 ? M(l.ValorAReceber) : M(l.ValorPago), direita: true, cor: l.AReceber > 0 ? Tema.CorSucesso : Tema.CorInfo, tamanho: 12.5),
                PainelUi.Celula(D(l.UltimaRevisao), direita: true, tamanho: 12.5)));
        // The count of hidden books is Livros.Count minus 60, e.g. 75 books show 60 rows and "mais
        // 15"; they are called paid only when no more than 60 books have something to receive.
        if (e.Livros.Count > 60) livros.Children.Add(Ui.Secundario($"… e mais {e.Livros.Count - 60} livro(s){(e.Livros.Count(l => l.AReceber > 0) > 60 ? "" : " já pagos")}.", 11));
        // An empty list gets a note instead of a bare header row.
        if (e.Livros.Count == 0) livros.Children.Add(Ui.Secundario("Nenhum termo do Registro Civil revisado neste cartório.", 11.5));
        pilha.Children.Add(PainelUi.Grupo("Livros revisados", livros));

        var recebidos = Ui.Coluna(4);
        // Only the first 15 payments are listed, in the order the API returned them.
        foreach (var r in e.Recebimentos.Take(15))
            recebidos.Children.Add(PainelUi.Linha("*,Auto",
                PainelUi.Celula($"{D(r.Data)} · {N(r.Termos)} termo(s) em {N(r.Livros)} livro(s)", tamanho: 12.5),
                PainelUi.Celula(M(r.Valor), direita: true, negrito: true, cor: Tema.CorInfo, tamanho: 12.5)));
        if (e.Recebimentos.Count == 0) recebidos.Children.Add(Ui.Secundario("Nenhum pagamento registrado ainda.", 11.5));

        var saques = Ui.Coluna(4);
        foreach (var s in e.Saques.Take(15))
        {
            // `Aprovado` is green and `Rejeitado` is red; any other status, such as one still in
            // review, gets the warning color.
            var cor = s.Status switch { "Aprovado" => Tema.CorSucesso, "Rejeitado" => Tema.CorPerigo, _ => Tema.CorAviso };
            var linha = PainelUi.Linha("*,Auto,Auto",
                PainelUi.Celula(D(s.CriadoEm) + " · Pix " + s.PixChave, tamanho: 12.5),
                Ui.Pilula(s.Status, cor),
                PainelUi.Celula(M(s.Valor), direita: true, negrito: true, tamanho: 12.5));
            if (s.Resposta.Length > 0) ToolTip.SetTip(linha, "Resposta: " + s.Resposta);
            saques.Children.Add(linha);
            // A rejected withdrawal also shows its reason inline, not only in the tooltip.
            if (s.Status == "Rejeitado" && s.Resposta.Length > 0) saques.Children.Add(Ui.Secundario("Motivo: " + s.Resposta, 11));
        }
        if (e.Saques.Count == 0) saques.Children.Add(Ui.Secundario("Nenhum saque pedido ainda.", 11.5));

        var duas = Ui.Grade("*,*");
        duas.Children.Add(Ui.Em(PainelUi.Grupo("Pagamentos recebidos", recebidos), 0, 0, 1));
        duas.Children.Add(Ui.Em(PainelUi.Grupo("Saques", saques), 1, 0, 1));
        Ui.Espacar(duas, 18, 0);
        pilha.Children.Add(duas);
        return pilha;
    }

    private static Control Valor(string rotulo, string valor, Color cor)
    {
        var coluna = Ui.Coluna(0, Ui.Secundario(rotulo, 10.5), Ui.Texto(valor, 15, FontWeight.Bold, new SolidColorBrush(cor), TextWrapping.NoWrap));
        coluna.VerticalAlignment = VerticalAlignment.Center;
        return coluna;
    }

    /// <summary>
    /// The saved value is stored per user as "tipo|chave". It is split on the first '|' only, so a
    /// key that contains '|' stays whole. When nothing is saved or the type is unknown, `FindIndex`
    /// gives -1, which is clamped to the first type.
    /// </summary>
    private (ComboBox tipo, TextBox chave, TextBox obs) CamposPix(Formulario f)
    {
        var salvo = Ctx.Config.ChavesPix.TryGetValue(Ctx.Config.UsuarioId, out var s) ? s.Split('|', 2) : ["", ""];
        var tipo = f.Opcoes("Tipo da chave Pix", ChavePix.Tipos.Select(t => t.Rotulo),
            Math.Max(0, Array.FindIndex(ChavePix.Tipos, t => t.Valor == salvo[0])));
        // The length check covers a saved value with no '|', which splits into a single element.
        var chave = f.Texto("Chave Pix", salvo.Length > 1 ? salvo[1] : "", "O pagamento é feito nesta chave.");
        var obs = f.Texto("Observação (opcional)", "", null, false, "Ex.: banco, nome do titular…");
        // `Validar` checks the key against the type currently selected. A `SelectedIndex` of -1 is
        // clamped to 0 in the same way as on submit.
        f.Validar = () => ChavePix.Validar(ChavePix.Tipos[Math.Max(0, tipo.SelectedIndex)].Valor, chave.Text ?? "");
        return (tipo, chave, obs);
    }

    private void GuardarPix(string tipo, string chave)
    {
        // Overwrites any earlier key for this user, with the key trimmed. `Salvar` writes the
        // config at once.
        Ctx.Config.ChavesPix[Ctx.Config.UsuarioId] = tipo + "|" + chave.Trim();
        Ctx.Config.Salvar();
    }

    /// <summary>
    /// Cancelling the form returns before anything is saved. After confirmation the Pix key is
    /// saved before the request, so it is kept even if the request fails. Any exception only shows
    /// an error dialog, and the summary is always reloaded afterwards.
    /// </summary>
    private async Task SacarAsync(GanhosCartorio c)
    {
        var f = new Formulario($"Saque — {c.Nome}",
            $"Saldo disponível: {M(c.Saldo)}" + (c.RiSaldo > 0 ? $" ({M(c.RcSaldo)} RC + {M(c.RiSaldo)} RI)" : "") +
            ". O pedido vai para aprovação do responsável pelo cartório.", 480);
        var (tipo, chave, obs) = CamposPix(f);
        if (!await f.Mostrar(_janela, "Pedir " + M(c.Saldo))) return;
        var tipoPix = ChavePix.Tipos[Math.Max(0, tipo.SelectedIndex)].Valor;
        GuardarPix(tipoPix, chave.Text ?? "");
        try
        {
            var valor = await _api.SolicitarSaqueAsync(c.Id, tipoPix, chave.Text ?? "", obs.Text ?? "");
            // If the API returns a non-positive amount, the message falls back to the office
            // balance the card showed.
            await Dialogo.Mensagem(_janela, "Saque solicitado",
                $"{c.Nome}: pedido de {M(valor > 0 ? valor : c.Saldo)} enviado. Você acompanha aqui a aprovação.", "sucesso");
        }
        catch (Exception ex) { await Dialogo.Erro(_janela, ex); }
        await CarregarAsync();
    }

    private async Task SacarVariosAsync()
    {
        // Uses the summary as it is now. The button is already disabled with no eligible offices,
        // so the early return is only a guard.
        var possiveis = _resumo?.Cartorios.Where(c => c.PodeSacar).ToList() ?? [];
        if (possiveis.Count == 0) return;

        var f = new Formulario("Sacar de vários cartórios", "Marque os cartórios. Cada um recebe um pedido com todo o saldo disponível nele.", 540);
        var total = Ui.Texto("", 18, FontWeight.Bold, Tema.Sucesso, TextWrapping.Wrap);
        var caixas = new List<(GanhosCartorio C, CheckBox Marca)>();

        // Recomputes the total from the checked boxes. Example: offices with 100, 50 and 20, with
        // the 50 one unchecked, gives 120 "em 2 cartório(s)".
        void AtualizarTotal() => total.Text = Moeda.Formatar(caixas.Where(x => x.Marca.IsChecked == true).Sum(x => x.C.Saldo)) +
            $" em {caixas.Count(x => x.Marca.IsChecked == true)} cartório(s)";

        var lista = Ui.Coluna(4);
        foreach (var c in possiveis)
        {
            var marca = new CheckBox
            {
                IsChecked = true,
                Content = Ui.Linha(10,
                    Ui.Texto(c.Nome, 13, FontWeight.SemiBold, null, TextWrapping.Wrap),
                    Ui.Texto(Moeda.Formatar(c.Saldo), 13, FontWeight.Bold, Tema.Sucesso, TextWrapping.Wrap)),
            };
            marca.IsCheckedChanged += (_, _) => AtualizarTotal();
            caixas.Add((c, marca));
            lista.Children.Add(marca);
        }

        f.Adicionar(new ScrollViewer { Content = lista, MaxHeight = 260 });
        f.Adicionar(Ui.Cartao(Ui.Coluna(2, Ui.Secundario("Total dos pedidos", 12), total), 12));
        var (tipo, chave, obs) = CamposPix(f);
        // `CamposPix` sets `f.Validar`, so it is captured after that call and wrapped. The form
        // first requires at least one checked office, then applies the Pix check.
        var validarPix = f.Validar;
        f.Validar = () => caixas.Any(x => x.Marca.IsChecked == true) ? validarPix?.Invoke() : "Marque ao menos um cartório.";
        // All boxes start checked, so the total is filled in before the form opens.
        AtualizarTotal();
        if (!await f.Mostrar(_janela, "Pedir saques")) return;

        var tipoPix = ChavePix.Tipos[Math.Max(0, tipo.SelectedIndex)].Valor;
        GuardarPix(tipoPix, chave.Text ?? "");

        var progresso = new JanelaProgresso("Pedindo os saques", false);
        // The progress window is not awaited, so the loop below runs while it is shown. It is
        // closed explicitly after the last request.
        _ = progresso.ShowDialog(_janela);
        var pedidos = new List<string>(); var falhas = new List<string>();
        // Requests are sent one at a time, in list order. A failure is recorded and does not stop
        // the remaining offices.
        foreach (var (c, _) in caixas.Where(x => x.Marca.IsChecked == true))
        {
            progresso.Etapa(c.Nome + "…");
            try { var valor = await _api.SolicitarSaqueAsync(c.Id, tipoPix, chave.Text ?? "", obs.Text ?? ""); pedidos.Add($"{c.Nome}: {M(valor > 0 ? valor : c.Saldo)}"); }
            catch (Exception ex) { falhas.Add($"{c.Nome}: {ex.Message}"); }
        }
        progresso.Close();

        // The title and style switch to a warning if any request failed. The body lists sent and
        // failed offices separately and skips any empty group.
        await Dialogo.Mensagem(_janela, falhas.Count == 0 ? "Saques solicitados" : "Saques solicitados com pendências",
            (pedidos.Count > 0 ? "Enviados:\n" + string.Join("\n", pedidos) : "") +
            (falhas.Count > 0 ? "\n\nNão enviados:\n" + string.Join("\n", falhas) : ""),
            falhas.Count == 0 ? "sucesso" : "aviso");
        // Reloads so the cards show the new pending withdrawals.
        await CarregarAsync();
    }
}
