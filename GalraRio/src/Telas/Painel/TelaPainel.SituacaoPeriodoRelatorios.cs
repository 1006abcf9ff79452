using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalraRio.Nucleo;
using GalraRio.Nucleo.Pdf;
using Path = Avalonia.Controls.Shapes.Path;

namespace GalraRio.Telas.Painel;

/// <summary>
/// Painel do cartório, versão desktop: lê e grava no Vênus pela internet.
/// </summary>
public sealed partial class TelaPainel : UserControl
{
    private static readonly Color Roxo = Color.Parse("#8B5CF6"), Ciano = Color.Parse("#06B6D4"), Rosa = Color.Parse("#EC4899");
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    private static readonly (string id, string titulo, string icone)[] Abas =
    {
        ("geral", "Visão geral", Icones.Grade),
        ("revisores", "Revisores", Icones.Painel),
        ("livros", "Livros", Icones.Livro),
        ("cobrancas", "Cobranças", Icones.Arquivo),
        ("pagamentos", "Pagamentos", Icones.Check),
        ("saques", "Saques", Icones.Baixar),
        ("despesas", "Despesas", Icones.Filtro),
        ("produtividade", "Produtividade", Icones.Relogio),
        ("voz", "Avisos por voz", Icones.Conexao),
    };

    /// <summary>Resumo em texto do que o painel mostra, para comparar duas leituras.</summary>
    private string Assinatura()
    {
        var p = E.Painel;
        // With no panel loaded, the signature reflects only the block and offline flags and the
        // message the empty screen shows, so two empty readings compare equal until one of those
        // changes. Decimal totals use the invariant culture so the text does not depend on the
        // machine's locale. Charges contribute
        // their ids, so a provisional id replaced by the real one redraws. Batches contribute only
        // their count and the first three ids.
        return p == null
            ? $"vazio|{Local.Situacao.Bloqueio}{Local.Situacao.SemConexao}|{Local.Situacao.Mensagem}"
            : $"{p.TotalRevisadosGeral}|{p.RevisadosPorRevisores}|{p.LivrosPagos}|{p.SemRevisor}|{p.RiTotal}|{p.TermosNovos}|{p.Precos.ValorRevisor}|{p.Precos.ValorCliente}|{string.Join(",", p.ListaRevisores.Select(r => $"{r.Id}:{r.TotalRevisados}:{r.Livros.Count}:{r.Livros.Sum(l => l.TermosPagos)}:{r.RiValorPago}"))}|{string.Join(",", _fin?.Cobrancas.Select(c => c.Id) ?? [])}|{_fin?.TotalRecebido.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{_fin?.TotalOutrosCustos.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{E.Lotes.Count}|{string.Join(",", E.Lotes.Take(3).Select(l => l.Id))}|{E.Saques.Count(s => s.Pendente)}|{E.Saques.Count}|{E.Livros?.Livros.Count}|{(E.Livros == null ? "" : string.Join(",", E.Livros.Atribuicoes.OrderBy(x => x.Key).Select(x => $"{x.Key}:{string.Join("/", x.Value)}")))}|{E.Despesas?.Despesas.Count}|{E.Despesas?.TotalGeral}|{E.Voz}|{E.Vozes.Count}|{_prod?.Rc.Count}|{_prod?.Inicio}";
    }
    /// <summary>
    /// O subtítulo com o período e o sinal de sincronização ao lado do cabeçalho.
    /// </summary>
    private void AtualizarSituacao()
    {
        var s = Local.Situacao;
        var periodo = _inicio == null ? "" : $" · período {_inicio:dd/MM/yyyy} a {_fim:dd/MM/yyyy}";
        // A notice (Aviso) keeps the subtitle until its time is up; the sync pill below still updates.
        if (DateTime.Now >= _avisoAte) _subtitulo.Text = $"{Ctx.Config.CartorioAtual}{periodo}";

        // The order of the arms sets priority. A block beats an ongoing sync, which beats offline,
        // which beats pending actions. Refused actions show only when nothing is pending, and the
        // sync time only when there are neither.
        var (texto, cor) = s switch
        {
            { Bloqueio: not null } => (s.Mensagem ?? "Sem acesso", Tema.CorPerigo),
            { Sincronizando: true } => (s.Pendentes > 0 ? $"Enviando {s.Pendentes} ação(ões)…" : "Sincronizando…", Tema.CorInfo),
            { SemConexao: true } => (s.Pendentes > 0 ? $"Sem conexão · {s.Pendentes} na fila" : "Sem conexão · dados guardados", Tema.CorAviso),
            { Pendentes: > 0 } => ($"{s.Pendentes} ação(ões) na fila", Tema.CorAviso),
            { Recusadas: > 0 } => ($"{s.Recusadas} ação(ões) recusada(s)", Tema.CorPerigo),
            { SincronizadoEm: { } e } => ($"Sincronizado às {e:HH:mm}", Tema.CorSucesso),
            _ => ("Ainda não sincronizado", Tema.CorNeutra),
        };

        _syncTexto.Text = texto;
        _syncPonto.Background = new SolidColorBrush(cor);
        ToolTip.SetTip(_sync, s.Mensagem ?? "Sincronização com o Vênus — clique para ver as ações na fila");
    }

    /// <summary>
    /// O que está aguardando o Vênus e o que ele recusou, para o usuário ver.
    /// </summary>
    private async Task MostrarFilaAsync()
    {
        var pendentes = Local.Pendentes;
        var recusadas = Local.Recusadas;

        var linhas = new List<string>();
        if (pendentes.Count == 0)
        {
            linhas.Add("Nenhuma ação aguardando envio.");
        }
        else
        {
            linhas.Add($"Aguardando envio ({pendentes.Count}):");
            // Only the first 15 pending actions are listed, then a count of the rest. For
            // refusals, only the last 10 are shown.
            linhas.AddRange(pendentes.Take(15).Select(o => $"  • {o.CriadaEm:HH:mm} {o.Descricao}"));
            if (pendentes.Count > 15) linhas.Add($"  … e mais {pendentes.Count - 15}");
        }

        if (recusadas.Count > 0)
        {
            linhas.Add("");
            linhas.Add($"Recusadas pelo Vênus ({recusadas.Count}):");
            linhas.AddRange(recusadas.TakeLast(10).Select(o => $"  • {o.Descricao}: {o.Erro}"));
        }

        var s = Local.Situacao;
        if (s.SincronizadoEm is { } ultima) linhas.Add($"\nÚltima sincronização completa: {ultima:dd/MM/yyyy HH:mm}");
        if (s.Mensagem is { } msg) linhas.Add(msg);

        // Index 1 is the second button. Its label changes with whether there are refusals, but
        // both choices end in a sync.
        var escolha = await Dialogo.Escolher(_janela, "Sincronização do painel", string.Join("\n", linhas), "info", ("Fechar", null), (recusadas.Count > 0 ? "Limpar recusadas" : "Sincronizar agora", "primario"));
        if (escolha == 1)
        {
            // Refusals are cleared before syncing, so the sync runs with an empty refusal list.
            if (recusadas.Count > 0) Local.LimparRecusadas();
            Local.SincronizarAgora();
        }
    }

    private async Task TrocarPeriodoAsync()
    {
        // A guarda evita tratar de novo a volta do combo quando o período personalizado é cancelado.
        if (_voltandoPeriodo) return;
        var hoje = DateTime.Today;
        var hojeM = new DateTime(hoje.Year, hoje.Month, 1);
        switch (_periodoCombo.SelectedIndex)
        {
            case 0: _inicio = null; _fim = null; break;
            case 1: _inicio = hojeM; _fim = hoje; break;
            // Previous month: if today is 15/03, this gives 01/02 to the last day of February.
            case 2: _inicio = hojeM.AddMonths(-1); _fim = hojeM.AddDays(-1); break;
            // Thirty days counting today: 29 days back plus today.
            case 3: _inicio = hoje.AddDays(-29); _fim = hoje; break;
            case 4: _inicio = new DateTime(hoje.Year, 1, 1); _fim = hoje; break;
            case 5:
            {
                var f = new Formulario("Período personalizado", "Datas no formato dd/mm/aaaa.", 400);
                var ini = f.Texto("De", (_inicio ?? hojeM).ToString("dd/MM/yyyy"));
                var fim = f.Texto("Até", (_fim ?? hoje).ToString("dd/MM/yyyy"));
                f.Juntar(2);
                DateTime a = default, b = default;
                // The validator writes the parsed dates into a and b through the closure, so once
                // the form is accepted they hold the last validated pair. If the first date fails
                // to parse, the second is not read. Equal dates are accepted; only an end before
                // the start is refused.
                f.Validar = () => !DateTime.TryParseExact(ini.Text?.Trim(), "dd/MM/yyyy", Br, DateTimeStyles.None, out a)
                    || !DateTime.TryParseExact(fim.Text?.Trim(), "dd/MM/yyyy", Br, DateTimeStyles.None, out b) ? "Use datas como 01/08/2026."
                    : b < a ? "A data final é anterior à inicial." : null;
                if (!await f.Mostrar(_janela, "Aplicar", false, "Cancelar"))
                {
                    // Volta o combo ao período anterior sem tratar a troca de novo.
                    _voltandoPeriodo = true;
                    // Setting SelectedIndex raises SelectionChanged again, which re-enters this
                    // method. The flag makes that second call return at once.
                    _periodoCombo.SelectedIndex = _periodo;
                    _voltandoPeriodo = false;
                    return;
                }
                _inicio = a; _fim = b;
                break;
            }
        }
        // The chosen index is stored only after success. On cancel the method returns earlier, so
        // _periodo keeps the last applied period.
        _periodo = _periodoCombo.SelectedIndex;
        // A produtividade é um cálculo do servidor sobre o período: ao mudar
        // a data, recalcula.
        _prodChave = "";
        if (_aba == "produtividade") BuscarProdutividade();
        Atualizar(false);
    }

    /// <summary>
    /// Both bounds are compared by date only and are inclusive. When a period is set, _fim is set
    /// with it. A null date counts as inside only when no period is chosen.
    /// </summary>
    private bool NoPeriodo(DateTime? d) =>
        _inicio == null || (d != null && d.Value.Date >= _inicio.Value.Date && d.Value.Date <= _fim!.Value.Date);

    private string NomePeriodo => _inicio == null ? "todo o período" : $"{_inicio:dd/MM/yyyy} a {_fim:dd/MM/yyyy}";

    // ---- relatórios e planilhas -------------------------------------------------------

    /// <summary>Um item do menu que executa uma ação assíncrona ao ser clicado.</summary>
    private static MenuItem Item(string texto, Func<Task> acao)
    {
        var item = new MenuItem { Header = texto };
        // Each click awaits its own action, so a slow report does not block the menu from closing.
        item.Click += async (_, _) => await acao();
        return item;
    }

    private MenuFlyout MenuRelatorios()
    {
        var m = new MenuFlyout();
        m.Items.Add(Item("Resumo financeiro do período (PDF)", RelatorioFinanceiroAsync));
        m.Items.Add(Item("Distribuição de livros e revisores (PDF)", async () =>
        {
            if (_painel == null) return;
            // The panel is copied into a local before the await, so a reload during generation
            // does not change which data the report uses.
            var p = _painel;
            await Arquivos.GerarAsync(_janela, "Distribuição de livros", () => Task.FromResult(
                RelatoriosPainel.Distribuicao(p, CartorioNome, Emissor, Arquivos.Logo())), "pdf");
        }));
        m.Items.Add(Item("Produtividade dos revisores (PDF)", RelatorioProdutividadeAsync));
        m.Items.Add(new Separator());
        m.Items.Add(Item("Planilha: revisores e livros (CSV)", async () =>
        {
            if (_painel == null) return;
            await Arquivos.EntregarAsync(_janela, "Revisores e livros", CsvPainel.Revisores(_painel), "csv");
        }));
        m.Items.Add(Item("Planilha: cobranças do período (CSV)", async () =>
        {
            if (_fin == null) return;
            await Arquivos.EntregarAsync(_janela, "Cobranças", CsvPainel.Cobrancas(_fin.Cobrancas), "csv");
        }));
        m.Items.Add(Item("Planilha: pagamentos do período (CSV)", async () =>
        {
            // Batches are filtered by their creation date with the same inclusive rule as the rest
            // of the panel.
            var lotes = _lotes.Where(l => NoPeriodo(l.CriadoEm));
            await Arquivos.EntregarAsync(_janela, "Pagamentos aos revisores", CsvPainel.Lotes(lotes), "csv");
        }));
        m.Items.Add(Item("Planilha: produtividade (CSV)", async () =>
        {
            var (ini, fim) = PeriodoProdutividade();
            await Arquivos.GerarAsync(_janela, "Produtividade", async () =>
                CsvPainel.Produtividade(await ProdutividadeParaRelatorio(ini, fim)), "csv");
        }));
        m.Items.Add(new Separator());
        m.Items.Add(Item("Abrir a pasta dos relatórios", () =>
        {
            JanelaPrincipal.AbrirNoSistema(Arquivos.Pasta);
            return Task.CompletedTask;
        }));
        return m;
    }

    private MenuFlyout MenuConfig()
    {
        var m = new MenuFlyout();
        m.Items.Add(Item("Configurar valores (preços)", ConfigurarValoresAsync));
        m.Items.Add(Item("Dados de recebimento (Pix e banco)", async () => await DialogoRecebimento.Editar(_janela, Ctx.Config)));
        return m;
    }

    /// <summary>Edita os preços do cartório e os salva.</summary>
    private async Task ConfigurarValoresAsync()
    {
        var novo = await DialogoPrecos.Editar(_janela, Precos);
        if (novo == null) return;
        Local.SalvarPrecos(novo);
        Aplicado("Valores salvos.");
    }

    private async Task RelatorioFinanceiroAsync()
    {
        if (_fin == null) return;
        // Every value the report needs is captured now. The report then matches the panel and
        // period shown at the moment of the click, even if they change while the file is
        // generated.
        var fin = _fin;
        var painel = _painel;
        var lotes = _lotes.Where(l => NoPeriodo(l.CriadoEm)).ToList();
        var ini = _inicio;
        var fim = _fim;
        await Arquivos.GerarAsync(_janela, "Resumo financeiro", () => Task.FromResult(
            RelatoriosPainel.ResumoFinanceiro(fin, painel, lotes, ini, fim, CartorioNome, Emissor, Arquivos.Logo())), "pdf");
    }

    /// <summary>O relatório de produtividade do período da aba. Busca no servidor; se a
    /// internet caiu, usa o que está guardado.</summary>
    private async Task RelatorioProdutividadeAsync()
    {
        var (ini, fim) = PeriodoProdutividade();
        await Arquivos.GerarAsync(_janela, "Produtividade", async () =>
            RelatoriosPainel.Produtividade(await ProdutividadeParaRelatorio(ini, fim), CartorioNome, Emissor, Arquivos.Logo()), "pdf");
    }

    private async Task<DadosProdutividade> ProdutividadeParaRelatorio(DateTime ini, DateTime fim)
    {
        // Only offline errors fall back to the stored copy. Any other API error reaches the
        // caller.
        try { return await Local.ProdutividadeAsync(ini, fim); }
        catch (ErroApi ex) when (ex.SemConexao)
        {
            // Offline with nothing stored for this exact period raises a "sem_conexao" error with
            // a message the user can read.
            return Local.ProdutividadeGuardada(ini, fim) ?? throw new ErroApi("sem_conexao",
                "Sem conexão e sem a produtividade deste período guardada.");
        }
    }

    /// <summary>Executa uma ação que afeta os dados e recarrega o painel.</summary>
    private async Task<bool> Executar(Func<Task> acao, string? sucesso = null)
    {
        // The wait cursor is put back in finally, so it returns to normal on both success and
        // failure.
        _janela.Cursor = new Cursor(StandardCursorType.Wait);
        try
        {
            await acao();
            // The notice is shown only after the action completes without throwing.
            if (sucesso != null) Aviso(sucesso);

            return true;
        }
        catch (Exception ex)
        {
            // Mostra a falha e devolve false ao chamador.
            await Dialogo.Erro(_janela, ex);

            return false;
        }
        finally
        {
            _janela.Cursor = Cursor.Default;
        }
    }

    // ---- estados, cabeçalho e utilidades ----------------------------------------------

    /// <summary>Mensagem de confirmação no cabeçalho; some depois de alguns segundos (o sinal de sincronização a recoloca).</summary>
    private void Aviso(string texto)
    {
        _subtitulo.Text = "✓ " + texto;
        _avisoAte = DateTime.Now.AddSeconds(5);
        // After five seconds the status text replaces the notice, which brings back the period and
        // sync state.
        DispatcherTimer.RunOnce(AtualizarSituacao, System.TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Carregando: não fica repetindo o painel antigo sob o indicador, porque aí parece
    /// que a tela não respondeu ao botão de atualizar.
    /// </summary>
    private static Control Carregando(string texto)
    {
        var coluna = Ui.Coluna(12, new ProgressBar { IsIndeterminate = true, Width = 220 },
            Ui.Secundario(texto, 13));
        coluna.HorizontalAlignment = HorizontalAlignment.Center;
        coluna.Margin = new Thickness(0, 80, 0, 0);
        return coluna;
    }

    private Control Falha(System.Exception e)
    {
        // Sem permissão no Vênus: mostra um cadeado em vez do alerta de falha.
        bool semPermissao = e is ErroApi { Codigo: "sem_permissao" };
        var coluna = Ui.Coluna(12,
            Icones.Selo(semPermissao
                ? Icones.Cadeado
                : Icones.Alerta,
                semPermissao ? Tema.CorAviso : Tema.CorPerigo, 52),
            Ui.Titulo(semPermissao ? "Acesso restrito" : "Não foi possível carregar o painel", 17),
            Ui.Secundario(e.Message, 13),
            Ui.Linha(8,
                Ui.BotaoIcone(Icones.Atualizar, "Tentar de novo", () =>
                {
                    // The loading indicator replaces the error at once. The panel is rebuilt
                    // later, when the sync reports a change.
                    _conteudo.Content = Carregando("Carregando…");
                    Local.SincronizarAgora();
                }, "primario"),
                Ui.Botao("Voltar aos livros", () => _janela.MostrarLivros())));
        coluna.HorizontalAlignment = HorizontalAlignment.Center;
        // Each child is centred as well as the column, otherwise the icon and buttons would
        // stretch to its width.
        foreach (var filho in coluna.Children)
            filho.HorizontalAlignment = HorizontalAlignment.Center;
        coluna.Margin = new Thickness(0, 70, 0, 0);
        coluna.MaxWidth = 520;
        return coluna;
    }

    private static string Data(DateTime? d, bool hora = false) =>
        d == null ? "—" : d.Value.ToString(hora ? "dd/MM/yyyy HH:mm" : "dd/MM/yyyy", Br);

    private static string M(double v) => Moeda.Formatar(v);
    private static string N(long v) => Moeda.Inteiro(v);

    // ---- eventos dos campos do painel -------------------------------------------------

    private void VoltarAosLivros()
    {
        _janela.MostrarLivros();
    }

    private async void PeriodoSelecionado(object? a, SelectionChangedEventArgs b)
    {
        await TrocarPeriodoAsync();
    }

    private async void SincronizacaoTocada(object? a, PointerPressedEventArgs b)
    {
        await MostrarFilaAsync();
    }

    private void SincronizarAgora()
    {
        Local.SincronizarAgora();
    }

    private void MarcarMudou()
    {
        _mudou = true;
    }

    /// <summary>O Vênus recusou uma ação que tinha saído daqui: explica o motivo.</summary>
    private void OperacaoRecusada(OperacaoPainel op)
    {
        // The dialog is posted to the UI thread, so this handler can be called from any thread.
        Dispatcher.UIThread.Post(async () =>
        {
            await Dialogo.Mensagem(_janela, "O Vênus recusou uma ação",
                $"{op.Descricao}\n\n{op.Erro}\n\nA tela voltou ao que está no Vênus.", "aviso");
        });
    }

    /// <summary>
    /// Atualiza o sinal de sincronização e, quando os dados mudaram, reconstrói a tela.
    /// </summary>
    private void SituacaoMudou(object? a, System.EventArgs b)
    {
        AtualizarSituacao();
        // The screen is rebuilt only when MarcarMudou set the flag; otherwise only the status line
        // updates. The flag is cleared before rebuilding, so a change that arrives during
        // Atualizar triggers another rebuild.
        if (!_mudou) return;
        _mudou = false;
        Atualizar(true);
    }
}
