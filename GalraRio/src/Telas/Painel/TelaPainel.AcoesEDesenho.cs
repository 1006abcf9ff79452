/*
 * Handles the reviewers' panel actions and draws the panel. Each action handler first asks the
 * user through a Formulario or Dialogo. It then gives the change to the local service and calls
 * Aplicado, which redraws at once from local state. The constructor builds the header and
 * subscribes to the service's Mudou and Recusada events only while the control is attached. Mudou
 * only raises a flag, which the _redesenhar timer checks on each tick, so many changes become one
 * silent Atualizar. Drawing computes _fin for the chosen period, records a state signature and
 * picks the content for the current tab. Productivity is shown from the cache while a background
 * fetch refreshes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalraRio.Nucleo;
using GalraRio.Nucleo.Pdf;
namespace GalraRio.Telas.Painel;
/// <summary>
/// Painel on-line dos revisores: cobranças, pagamentos, saques, despesas, livros, revisores e
/// produtividade. Os dados vêm do serviço local do painel, que guarda as ações numa fila e
/// sincroniza com o Vênus; quando o Vênus recusa uma ação, a tela volta ao que está lá.
/// </summary>
public sealed partial class TelaPainel : UserControl
{
    // ---- cobranças ----

    private async Task RelatorioCobrancaAsync(Cobranca c)
    {
        // IdReal turns the local id into the Vênus id; zero or below means the charge exists only
        // in the queue, so the report cannot be requested yet.
        var id = Local.IdReal(c.Id);
        if (id <= 0)
        {
            await Dialogo.Mensagem(_janela, "Cobrança na fila",
                "Esta cobrança ainda não chegou ao Vênus. O relatório fica disponível assim que a fila for enviada.", "aviso");
            // Asks the queue to be sent now, so the report becomes available sooner.
            Local.SincronizarAgora();
            return;
        }
        // The receiving settings are read before generation starts; the lambda fetches the report
        // by the real id and builds the PDF with them, the issuer name and the logo.
        var receb = Ctx.Config.Recebimento;
        await Arquivos.GerarAsync(_janela, $"Cobrança {id}",
            async () => RelatoriosPainel.Cobranca(await Api.RelatorioCobrancaAsync(id), receb, Emissor, Arquivos.Logo()),
            "pdf");
    }

    private async Task ReceberCobrancaAsync(Cobranca c)
    {
        var form = new Formulario("Recebimento da cobrança " + Numero(c.Id),
            "Confirmar o recebimento de " + M(c.ValorTotal) + "?", 440);
        var obs = form.Texto("Observação (opcional)", "", null, false, "Ex.: recebido via Pix em 28/09");
        // Mostrar returns false on cancel, and then nothing is queued.
        if (!await form.Mostrar(_janela, "Recebida", false, "Cancelar")) return;
        // A null note becomes an empty string after trimming, so the action always carries a
        // string.
        Local.CobrancaAcao(c.Id, "pagar", (obs.Text ?? "").Trim());
        Aplicado("Recebimento registrado.");
    }

    private async Task DesfazerRecebimentoAsync(Cobranca c)
    {
        if (!await Dialogo.Confirmar(_janela, "Desfazer recebimento",
                $"A cobrança {Numero(c.Id)} ({M(c.ValorTotal)}) volta a ficar em aberto.", "Desfazer", "Cancelar", true))
            return;
        // The action is queued under the charge's own id; Aplicado redraws from local state before
        // the queue reaches the Vênus.
        Local.CobrancaAcao(c.Id, "desfazer_pagamento", "");
        Aplicado("Recebimento desfeito.");
    }

    private async Task DespesasCobrancaAsync(Cobranca c)
    {
        var form = new Formulario("Despesas da cobrança " + Numero(c.Id), "Valor cobrado: " + M(c.ValorTotal) + ".", 420);
        // The field starts with the current OutrosCustos, with two decimals.
        var valor = form.Valor("Despesas (impostos, taxas, boleto…)", c.OutrosCustos, 2, null);
        form.Validar = () =>
        {
            var v = Formulario.LerValor(valor);
            // Zero is accepted; unreadable input (NaN) or a negative value blocks saving, so "-5"
            // shows "Confira o valor.".
            return !double.IsNaN(v) && !(v < 0) ? null : "Confira o valor.";
        };
        if (!await form.Mostrar(_janela, "Salvar", false, "Cancelar")) return;
        Local.CobrancaDespesas(c.Id, Formulario.LerValor(valor));
        Aplicado("Despesas atualizadas.");
    }

    private async Task ExcluirCobrancaAsync(Cobranca c)
    {
        // The matrícula part is added only when RiMatriculasCobradas is above zero, so 3 terms and
        // 0 matrículas read as "value · 3 termo(s)" followed by the note.
        var texto = M(c.ValorTotal) + " · " + N(c.TermosCobrados) + " termo(s)"
            + (c.RiMatriculasCobradas > 0 ? " e " + N(c.RiMatriculasCobradas) + " matrícula(s)" : "")
            + "\n\nOs termos e matrículas voltam a aparecer como \"não cobrados\".";
        if (!await Dialogo.Confirmar(_janela, "Excluir a cobrança " + Numero(c.Id), texto, "Excluir", "Cancelar", true))
            return;
        Local.CobrancaAcao(c.Id, "excluir", "");
        Aplicado("Cobrança excluída.");
    }

    // ---- saques ----

    private async Task AprovarSaqueAsync(SolicitacaoSaque s)
    {
        // The Pix line shows the key type and key, or a note when the key is null or empty.
        var form = new Formulario("Aprovar saque de " + s.UserNome,
            M(s.Valor) + " · " + N(s.QtdTermos) + " termo(s)\n"
            + (string.IsNullOrEmpty(s.PixChave) ? "Sem chave Pix informada." : "Pix (" + s.PixTipo + "): " + s.PixChave)
            + "\n\nAprovar registra o pagamento dos termos. Faça o Pix e depois confirme aqui.", 480);
        var obs = form.Texto("Observação (opcional)", "", null, false, "Ex.: Pix enviado, id E1234…");
        if (!await form.Mostrar(_janela, "Aprovar e registrar", false, "Cancelar")) return;
        // The whole request goes to the service, not just its id.
        Local.AprovarSaque(s, (obs.Text ?? "").Trim());
        Aplicado("Saque aprovado — o comprovante aparece em Pagamentos depois de sincronizar.");
    }

    private async Task RejeitarSaqueAsync(SolicitacaoSaque s)
    {
        var form = new Formulario("Rejeitar saque de " + s.UserNome, M(s.Valor) + ". O revisor verá o motivo.", 440);
        var motivo = form.Texto("Motivo", "", null, true, null);
        // Whitespace-only text is rejected, so the non-null assertion on motivo after a confirmed
        // Mostrar holds.
        form.Validar = () => !string.IsNullOrWhiteSpace(motivo.Text) ? null : "Informe o motivo.";
        if (!await form.Mostrar(_janela, "Rejeitar", true, "Cancelar")) return;
        Local.RejeitarSaque(s, motivo.Text!.Trim());
        Aplicado("Saque rejeitado.");
    }

    // ---- despesas ----

    private async Task NovaDespesaAsync()
    {
        var form = new Formulario("Nova despesa operacional", "Entra no resultado do painel (custos da operação).", 460);
        // The list shows the second item of each category pair; the first item of the chosen pair
        // is what gets stored.
        var categoria = form.Opcoes("Categoria", Despesa.Categorias.Select(c => c.Item2), 0, null);
        var descricao = form.Texto("Descrição", "", null, false, "Ex.: servidor de setembro");
        var valor = form.Valor("Valor", 0, 2, null);
        form.Validar = () =>
        {
            if (string.IsNullOrWhiteSpace(descricao.Text)) return "Informe a descrição.";
            var v = Formulario.LerValor(valor);
            // Here the value must be strictly above zero, unlike the charge expenses, which accept
            // zero.
            return !double.IsNaN(v) && !(v <= 0) ? null : "Informe um valor maior que zero.";
        };
        if (!await form.Mostrar(_janela, "Lançar", false, "Cancelar")) return;
        // Math.Max turns a SelectedIndex of -1 (nothing selected) into the first category, so the
        // index never goes out of range.
        Local.CriarDespesa(Despesa.Categorias[Math.Max(0, categoria.SelectedIndex)].Item1,
            descricao.Text!.Trim(), Formulario.LerValor(valor));
        Aplicado("Despesa lançada.");
    }

    private async Task ExcluirDespesaAsync(Despesa d)
    {
        if (!await Dialogo.Confirmar(_janela, "Excluir despesa",
                $"{d.NomeCategoria} · {d.Descricao} · {M(d.Valor)}", "Excluir", "Cancelar", true))
            return;
        Local.ExcluirDespesa(d.Id);
        Aplicado("Despesa excluída.");
    }

    // ---- atalhos para o estado do painel ----

    private Contexto Ctx => _janela.Ctx;
    private ApiPainel Api => Ctx.Painel;
    private ServicoPainel Local => Ctx.PainelLocal;
    /// <summary>
    /// These shortcuts read through the service's current state on every access, so they see a new
    /// state object whenever the service replaces it.
    /// </summary>
    private EstadoPainel E => Local.Estado;
    private DadosPainel? _painel => E.Painel;
    private List<LotePagamento> _lotes => E.Lotes;
    private List<SolicitacaoSaque> _saques => E.Saques;
    private DadosDespesas? _despesas => E.Despesas;
    private LivrosEAtribuicoes? _livros => E.Livros;
    private bool? _vozAtiva => E.Voz;
    private List<(string, string)> _vozes => E.Vozes;

    /// <summary>
    /// Builds the header (back button, titles, sync badge, period choice and menus), the tab row
    /// and the scrolling content, then ties the service events to the control's time on screen.
    /// </summary>
    public TelaPainel(JanelaPrincipal janela)
    {
        _janela = janela;

        var voltar = Ui.BotaoIcone(Icones.Voltar, "Livros",
            () => _janela.MostrarLivros(), "fantasma", "Voltar à lista de livros");
        var textos = Ui.Coluna(0, Ui.Titulo("Painel dos revisores", 20), _subtitulo);
        textos.Margin = new Avalonia.Thickness(6, 0, 0, 0);

        // comando: sincronizar e mudar o período das cobranças e das estatísticas de produtividade
        foreach (var p in new[] { "Todo o período", "Este mês", "Mês passado",
                                  "Últimos 30 dias", "Este ano", "Personalizado…" })
            _periodoCombo.Items.Add(p);
        // The selection is set before the handler is attached, so the initial choice does not call
        // TrocarPeriodoAsync.
        _periodoCombo.SelectedIndex = 0;
        _periodoCombo.SelectionChanged += async (_, _) => await TrocarPeriodoAsync();
        ToolTip.SetTip(_periodoCombo, "Período das cobranças, pagamentos, despesas e da produtividade");

        _sync.Child = Ui.Linha(7, _syncPonto, _syncTexto);
        _sync.Recurso(Border.BackgroundProperty, "Realce");
        _sync.Cursor = new Cursor(StandardCursorType.Hand);
        // Clicking the sync badge opens the list of queued actions.
        _sync.PointerPressed += async (_, _) => await MostrarFilaAsync();
        ToolTip.SetTip(_sync, "Sincronização com o Vênus — clique para ver as ações na fila");

        _atualizar = Ui.BotaoIcone(Icones.Atualizar, null,
            () =>
            {
                Local.SincronizarAgora();
            }, null, "Sincronizar agora");
        var relatorios = Ui.BotaoIcone(Icones.Arquivo,
            "Relatórios", () => { }, "primario", null);
        // The click action is empty; the button works through its flyout menu.
        relatorios.Flyout = MenuRelatorios();
        var config = Ui.BotaoIcone(Icones.Pontos, null,
            () => { }, null, "Valores e dados de recebimento");
        config.Flyout = MenuConfig();

        var comandos = Ui.Linha(8, _sync,
            Icones.Criar(Icones.Relogio, 15, null, 2),
            _periodoCombo, _atualizar, relatorios, config);

        // Three columns: back button, titles taking the spare width, and commands on the right.
        var grade = Ui.Grade("Auto,*,Auto", "Auto");
        grade.Children.Add(Ui.Em(voltar, 0, 0));
        grade.Children.Add(Ui.Em(textos, 1, 0));
        grade.Children.Add(Ui.Em(comandos, 2, 0));

        _abas.Margin = new Avalonia.Thickness(0, 12, 0, 0);
        var topo = new Border
        {
            Padding = new Avalonia.Thickness(20, 14, 20, 12),
            BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
            Child = Ui.Coluna(0, grade, _abas),
        };
        topo.Recurso(Border.BackgroundProperty, "Lateral");
        topo.Recurso(Border.BorderBrushProperty, "Borda");

        _conteudo.Margin = new Avalonia.Thickness(20, 16, 20, 24);
        // Horizontal scrolling is off, so the content is laid out to the view's width.
        _rolagem = new ScrollViewer { Content = _conteudo, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        var raiz = new DockPanel();
        DockPanel.SetDock(topo, Avalonia.Controls.Dock.Top);
        raiz.Children.Add(topo);
        raiz.Children.Add(_rolagem);
        Content = raiz;
        _ = Task.Run(Arquivos.Logo); // já puxa a logo do cartório

        // o serviço avisa que algo mudou; o relógio redesenha no máximo a cada 400 ms
        Action aoMudar = () => _mudou = true;
        // Post runs the dialog on the UI thread whatever thread raised Recusada.
        Action<OperacaoPainel> aoRecusar = op => Dispatcher.UIThread.Post(async () =>
            await Dialogo.Mensagem(_janela, "O Vênus recusou uma ação",
                op.Descricao + "\n\n" + op.Erro + "\n\nA tela voltou ao que está no Vênus.", "aviso"));

        // Each tick refreshes the sync status; a redraw happens only when Mudou has raised the
        // flag since the last tick.
        _redesenhar.Tick += (_, _) =>
        {
            AtualizarSituacao();
            if (!_mudou) return;
            _mudou = false;
            Atualizar(true);
        };
        // Events are subscribed on attach and removed on detach, so a screen that is off the tree
        // stops reacting; Visivel tells the service whether the panel is shown, and
        // Atualizar(false) forces a full first draw.
        AttachedToVisualTree += (_, _) =>
        {
            Local.Mudou += aoMudar;
            Local.Recusada += aoRecusar;
            Local.Visivel = true;
            Local.Abrir();
            _redesenhar.Start();
            Atualizar(false);
        };
        DetachedFromVisualTree += (_, _) =>
        {
            Local.Mudou -= aoMudar;
            Local.Recusada -= aoRecusar;
            Local.Visivel = false;
            _redesenhar.Stop();
        };
    }

    private string CartorioNome => Ctx.Config.CartorioAtual?.Nome ?? "";
    private string Emissor => Ctx.Config.UsuarioNome ?? "";
    /// <summary>
    /// Default prices are used while no panel data has loaded yet.
    /// </summary>
    private PrecosPainel Precos => _painel?.Precos ?? new PrecosPainel();

    // ---- abas ----

    private void MontarAbas()
    {
        _abas.Children.Clear();
        foreach (var (chave, titulo, icone) in Abas)
        {
            // contador ao lado do título: o que ainda pede atenção naquela aba
            int quantos = chave switch
            {
                "saques" => _saques.Count(s => s.Pendente),
                "livros" => _painel?.SemRevisor ?? 0,
                "revisores" => _painel?.ListaRevisores.Count ?? 0,
                "cobrancas" => _fin?.Cobrancas.Count(c => !c.Paga) ?? 0,
                _ => 0,
            };
            // The active tab gets a white icon.
            var linha = Ui.Linha(6, Icones.Criar(icone, 14, chave == _aba ? Tema.Branco : null, 2),
                Ui.Texto(titulo, 12.5));
            if (quantos > 0)
            {
                // Warning colour for counts that need action; the reviewer count uses the neutral
                // colour.
                var cor = chave is "saques" or "livros" or "cobrancas" ? Tema.CorAviso : Tema.CorNeutra;
                linha.Children.Add(new Border
                {
                    Background = new SolidColorBrush(cor),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(6, 0),
                    MinWidth = 18,
                    Child = Ui.Texto(quantos.ToString(), 10.5, FontWeight.Bold, Brushes.White),
                });
            }
            var botao = new Button { Content = linha, Margin = new Thickness(0, 0, 6, 6) };
            botao.Classes.Add("chip");
            if (chave == _aba) botao.Classes.Add("ativo");
            botao.Click += (_, _) => IrPara(chave);
            _abas.Children.Add(botao);
        }
    }

    /// <summary>
    /// Wraps IrPara for callers that expect a Task.
    /// </summary>
    private Task IrParaAsync(string aba)
    {
        IrPara(aba);
        return Task.CompletedTask;
    }

    private void IrPara(string aba)
    {
        _aba = aba;
        MontarAbas();
        // A new tab starts at the top; the productivity fetch starts before drawing, so Mostrar
        // already shows the cached data or the loading view.
        _rolagem.Offset = new Vector(0, 0);
        if (aba == "produtividade") BuscarProdutividade();
        Mostrar();
    }

    // ---- produtividade ----

    /// <summary>Período da produtividade: o escolhido, ou os últimos 30 dias quando é "Todo o período".</summary>
    private (DateTime Inicio, DateTime Fim) PeriodoProdutividade()
        => (_inicio ?? DateTime.Today.AddDays(-29), _fim ?? DateTime.Today);

    /// <summary>Mostra já o que estiver guardado para o período e busca no Vênus em segundo plano.</summary>
    private void BuscarProdutividade()
    {
        // With no period chosen, the window runs from today minus 29 days to today, which is 30
        // days counting both ends.
        var (ini, fim) = PeriodoProdutividade();
        var chave = ServicoPainel.ChavePeriodo(ini, fim);
        var outroPeriodo = _prodChave != chave;
        if (outroPeriodo)
        {
            // A new period shows its cached data at once; a null value draws the loading view.
            _prod = Local.ProdutividadeGuardada(ini, fim);
            _prodChave = chave;
        }
        // Only one background fetch runs at a time for a period. Later calls during a fetch only
        // refresh the cached view; a new period is fetched at once, as the running fetch's result
        // is dropped below.
        if (_prodBuscando && !outroPeriodo) return;
        _prodBuscando = true;
        _ = Task.Run(async () =>
        {
            try
            {
                var dados = await Local.ProdutividadeAsync(ini, fim);
                Dispatcher.UIThread.Post(() =>
                {
                    // A result for a period that is no longer chosen is dropped; Mostrar(true)
                    // keeps the scroll position.
                    if (_prodChave != chave) return;
                    _prod = dados;
                    if (_aba == "produtividade") Mostrar(true);
                });
            }
            catch (Exception e)
            {
                // Failures are only logged; the view keeps whatever cached data it had.
                Log.Escrever("painel", "produtividade: " + e.Message);
            }
            finally
            {
                _prodBuscando = false;
            }
        });
    }

    // ---- desenho ----

    private void Mostrar(bool manterRolagem = false)
    {
        // The offset is saved before the content is replaced, since new content changes the scroll
        // position.
        var rolagem = _rolagem.Offset;
        _fin = Local.Financeiro(_inicio, _fim);
        // Taken before drawing: the service may swap its state while the tab is built, and a
        // signature taken afterwards would hide that change from the next silent refresh.
        var assinatura = Assinatura();
        Control conteudo;
        try
        {
            if (_painel == null)
            {
                // With no panel data yet, the loading view shows while there is no block and the
                // app is connected or syncing; otherwise a failure view shows the block code, or
                // "sem_conexao" when there is none.
                conteudo = Local.Situacao.Bloqueio == null && (!Local.Situacao.SemConexao || Local.Situacao.Sincronizando)
                    ? Carregando("Buscando os dados do Vênus pela primeira vez… Nas próximas vezes o painel abre na hora.")
                    : Falha(new ErroApi(Local.Situacao.Bloqueio ?? "sem_conexao",
                        Local.Situacao.Mensagem ?? "Sem conexão com o Vênus.", 0));
            }
            else
            {
                conteudo = _aba switch
                {
                    "revisores" => AbaRevisores(),
                    "livros" => _livros == null ? Carregando("Buscando os livros…") : AbaLivros(),
                    "cobrancas" => _fin == null ? Carregando("Buscando as cobranças…") : AbaCobrancas(),
                    "pagamentos" => AbaPagamentos(),
                    "saques" => AbaSaques(),
                    "despesas" => _despesas == null ? Carregando("Buscando as despesas…") : AbaDespesas(),
                    "produtividade" => _prod == null ? Carregando("Buscando a produtividade…") : AbaProdutividade(),
                    "voz" => AbaVoz(),
                    _ => _fin == null ? Carregando("Buscando as cobranças…") : AbaGeral(),
                };
            }
        }
        catch (Exception erro)
        {
            // An error while building a tab is logged and shown as a failure view instead of
            // escaping the redraw.
            Log.Escrever("painel", erro.ToString());
            conteudo = Falha(erro);
        }
        _conteudo.Content = conteudo;
        // The signature is stored only once the new content is in place.
        _assinatura = assinatura;
        if (manterRolagem)
            Dispatcher.UIThread.Post(() => _rolagem.Offset = rolagem);
    }

    /// <summary>Depois de uma ação local: redesenha mantendo a rolagem e mostra o aviso.</summary>
    private void Aplicado(string? aviso = null)
    {
        // The tabs are rebuilt after drawing, which reads _fin again, because the action may have
        // changed a badge count, such as a withdrawal that is no longer pending.
        Mostrar(true);
        MontarAbas();
        // The sync status is refreshed because the action has just joined the queue.
        AtualizarSituacao();
        if (aviso != null) Aviso(aviso);
    }

    /// <summary>Recarrega os dados; em modo silencioso só redesenha se algo mudou.</summary>
    private void Atualizar(bool silencioso)
    {
        // The signature is compared with the one from the last draw, so a silent tick with no
        // change costs no redraw; a non-silent call always redraws and resets the scroll.
        _fin = Local.Financeiro(_inicio, _fim);
        var assinatura = Assinatura();
        AtualizarSituacao();
        if (!silencioso || assinatura != _assinatura)
        {
            MontarAbas();
            Mostrar(silencioso);
        }
    }
}
