/*
 * Builds the general tab of the admin panel, plus two helpers it uses. AbaGeral reads the current
 * panel and financial data and gets derived totals from ResumoFinanceiro.Calcular. It then stacks,
 * top to bottom: action banners for pending work, review indicators, financial indicators for the
 * period, two side-by-side cards (amounts owed to reviewers and the most active reviewers), and
 * buttons for the property-registry (RI) tools. Banners and clickable indicators move to another
 * tab through IrParaAsync; for the books tab they first set a filter in _filtros, so that tab
 * opens already filtered. FerramentaRiAsync runs one RI API call inside Executar, shows the result
 * in a dialog and then requests a sync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalraRio.Nucleo;
using Path = System.IO.Path;
using Shapes = Avalonia.Controls.Shapes;

namespace GalraRio.Telas.Painel;

/// <summary>
/// Área administrativa: visão geral, cobranças, saques, revisores e ferramentas do Registro de Imóveis.
/// </summary>
public sealed partial class TelaPainel : UserControl
{
    private readonly Dictionary<int, Action> _linhasLivros = new();
    private readonly JanelaPrincipal _janela;

    private DadosFinanceiro? _fin;
    private DadosProdutividade? _prod;
    private string _prodChave = "";
    private bool _prodBuscando;
    private string? _assinatura;
    private string _aba = "geral";
    private int _periodo = 0;
    private DateTime? _inicio;
    private DateTime? _fim;
    /// <summary>
    /// Filter values keyed by tab name; AbaGeral sets "livros" to "sem" just before moving to the
    /// books tab, so that tab shows only books without a reviewer.
    /// </summary>
    private readonly Dictionary<string, string> _filtros = new();
    private readonly HashSet<int> _abertos = new();

    private readonly ContentControl _conteudo = new();
    private readonly ScrollViewer _rolagem;
    private readonly WrapPanel _abas = new();
    private readonly TextBlock _subtitulo = Ui.Secundario(""), _syncTexto = Ui.Texto("", 12);
    private readonly Border _sync = new() { Padding = new Thickness(10, 5), CornerRadius = new CornerRadius(12), VerticalAlignment = VerticalAlignment.Center },
        _syncPonto = new() { Width = 8, Height = 8, CornerRadius = new CornerRadius(4) };
    private readonly ComboBox _periodoCombo = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _atualizar;
    private readonly DispatcherTimer _redesenhar = new() { Interval = TimeSpan.FromMilliseconds(400) };
    private bool _mudou, _voltandoPeriodo;
    private DateTime _avisoAte;

    // ============================================================ Geral ===
    private Control AbaGeral()
    {
        DadosPainel p = _painel;
        var resumo = ResumoFinanceiro.Calcular(_fin, p);
        var coluna = Ui.Coluna(20);

        // Resumo imediato do que pede ação
        var acoes = Ui.Coluna(8);
        // Only withdrawal requests still marked Pendente count; the banner shows how many there
        // are and the sum of their values.
        var pendDestaque = _saques.Where(s => s.Pendente).ToList();
        if (pendDestaque.Count > 0)
        {
            acoes.Children.Add(FaixaAcao($"{pendDestaque.Count} pedido(s) de saque aguardando aprovação · {M(pendDestaque.Sum(s => s.Valor))}", "Ver saques",
                "aviso", async () => await IrParaAsync("saques")));
        }

        // The amount still to bill is new terms × client price plus the pending RI value, e.g. 10
        // × 2.50 + 15 = 40. The banner is shown when either count is above zero, not when this
        // amount is.
        double novaCobrancaPend = p.TermosNovos * p.Precos.ValorCliente + p.RiValorPendente;
        if (p.TermosNovos > 0 || p.RiNovos > 0)
        {
            acoes.Children.Add(FaixaAcao(
                N(p.TermosNovos) + " termo(s)" + (p.RiNovos > 0 ? " e " + N(p.RiNovos) + " matrícula(s) RI" : "") + " revisados ainda não cobrados · " + M(novaCobrancaPend),
                "Gerar cobrança", "info", NovaCobrancaAsync));
        }

        double custoPend = p.CustoRevisores().Pendente;
        // The 0.004 threshold treats floating-point leftovers below half a cent as zero, so 0.003
        // produces no banner. The same cut-off decides which reviewers are counted here and which
        // are listed in the payouts card.
        if (custoPend > 0.004)
        {
            acoes.Children.Add(FaixaAcao($"{M(custoPend)} a pagar aos revisores ({p.ListaRevisores.Count(x => x.Financeiro(p.Precos).ValorPendente > 0.004)} revisor(es))", "Ver revisores", "info",
                async () => await IrParaAsync("revisores")));
        }

        if (p.SemRevisor > 0)
        {
            // The filter has to be set before navigating, because the books tab is built on
            // arrival and reads _filtros then.
            acoes.Children.Add(FaixaAcao($"{p.SemRevisor} livro(s) sem revisor atribuído", "Atribuir", "aviso", async () => { _filtros["livros"] = "sem"; await IrParaAsync("livros"); }));
        }

        // The actions column is added only when at least one banner exists, so an empty block
        // never takes up space.
        if (acoes.Children.Count > 0) coluna.Children.Add(acoes);

        // Revisão (acumulado)
        var gR = PainelUi.Grupo("Revisão (acumulado)", [
            Indicadores(
                PainelUi.Indicador("Revisores", N(p.ListaRevisores.Count), Tema.CorMarca, N(p.Atribuidos) + " livro(s) atribuídos", Icones.Painel, () => _ = IrParaAsync("revisores")),
                PainelUi.Indicador("Termos revisados", N(p.TotalRevisadosGeral), Tema.CorInfo, N(p.RevisadosPorRevisores) + " pelos revisores", Icones.CheckCirculo),
                PainelUi.Indicador("Livros pagos", N(p.LivrosPagos), Tema.CorSucesso, N(p.LivrosPendentes) + " com valor a pagar", Icones.Check),
                PainelUi.Indicador("Sem revisor", N(p.SemRevisor), p.SemRevisor > 0 ? Tema.CorAviso : Tema.CorNeutra, "livros sem ninguém",
                    Icones.Livro, () => { _filtros["livros"] = "sem"; _ = IrParaAsync("livros"); }),
                PainelUi.Indicador("Matrículas RI", N(p.RiTotal), Roxo, $"{N(p.RiNormais)} normais · {N(p.RiDuplicadas)} dupl. · {N(p.RiEspeciais)} esp.",
                    Icones.Pasta))]);
        coluna.Children.Add(gR);

        // Financeiro no período
        var gF = PainelUi.Grupo("Financeiro — cobranças de " + NomePeriodo, [
            Indicadores(
                PainelUi.Indicador("Receita estimada", M(resumo.ReceitaEstimada), Tema.CorMarca, "tudo o que foi revisado × preço",
                    Icones.Grade),
                PainelUi.Indicador("Recebido", M(resumo.ReceitaRecebida), Tema.CorSucesso, "cobranças pagas", Icones.CheckCirculo, () => _ = IrParaAsync("cobrancas")),
                PainelUi.Indicador("A receber", M(resumo.ReceitaPendente), Tema.CorAviso, "cobranças em aberto", Icones.Relogio, () => _ = IrParaAsync("cobrancas")),
                PainelUi.Indicador("Não cobrado", M(resumo.ReceitaNaoCobrada), Tema.CorNeutra, "revisado sem cobrança", Icones.Arquivo, () => _ = IrParaAsync("cobrancas"))),
            Indicadores(
                PainelUi.Indicador("Custo revisores", M(resumo.CustoRevisores), Rosa, M(resumo.CustoPago) + " pago · " + M(resumo.CustoPendente) + " a pagar", Icones.Painel),
                PainelUi.Indicador("Despesas", M(resumo.DespesasCobrancas + resumo.DespesasOperacionais), Roxo, M(resumo.DespesasCobrancas) + " cobranças · " + M(resumo.DespesasOperacionais) + " operacionais", Icones.Filtro, () => _ = IrParaAsync("despesas")),
                PainelUi.Indicador("Resultado estimado", M(resumo.LucroEstimado), resumo.LucroEstimado >= 0 ? Tema.CorSucesso : Tema.CorPerigo, "receita estimada − custos", Icones.Seta),
                PainelUi.Indicador("Resultado realizado", M(resumo.LucroRealizado), resumo.LucroRealizado >= 0 ? Ciano : Tema.CorPerigo, "recebido − pago − despesas", Icones.Check)),
            Ui.Secundario("O período vale para as cobranças; custos com revisores e despesas operacionais são acumulados (como na web). Margem estimada: " + (resumo.ReceitaEstimada > 0 ? $"{100.0 * resumo.LucroEstimado / resumo.ReceitaEstimada:0.0}%." : "—"), 11.5)]);
        coluna.Children.Add(gF);

        // Lado a lado: a pagar / quem mais revisou
        var apagarItens = Ui.Coluna(6);
        // Financeiro is computed once per reviewer and kept in the tuple, which is then reused for
        // filtering, sorting and display. The card lists at most the 8 largest pending amounts, in
        // descending order.
        foreach (var (r, fr) in p.ListaRevisores
            .Select(x => (r: x, fr: x.Financeiro(p.Precos)))
            .Where(t => t.fr.ValorPendente > 0.004).OrderByDescending(t => t.fr.ValorPendente).Take(8))
        {
            var linha = PainelUi.Linha("Auto,*,Auto,Auto", [
                PainelUi.Avatar(r.Iniciais, PainelUi.CorPapel(r.Role), 30),
                Ui.Coluna(0, PainelUi.Celula(r.Nome, tamanho: 12.5), Ui.Secundario($"{r.Livros.Sum(l => l.TermosAPagar)} termo(s)" + (fr.RiValorPendente > 0 ? " + RI" : ""), 11)),
                PainelUi.Celula(M(fr.ValorPendente), true, true, Tema.CorAviso, 12.5),
                Ui.Botao("Pagar…", () => _ = NovoPagamentoAsync(r), "sucesso")]);
            apagarItens.Children.Add(PainelUi.ItemLista(linha));
        }
        if (apagarItens.Children.Count == 0) apagarItens.Children.Add(Ui.Secundario("Nenhum valor pendente com os revisores.", 12.5));

        var topo = Ui.Coluna(8);
        // Reviewers are ranked by TotalRevisados, including those with zero, so the empty-state
        // message below appears only when there are no reviewers at all.
        var topoLista = p.ListaRevisores.OrderByDescending(x => x.TotalRevisados).Take(8).ToList();
        // DefaultIfEmpty avoids Max throwing on an empty list, and the floor of 1 avoids division
        // by zero when every total is 0. For example, a top value of 120 gives a reviewer with 30
        // a bar filled to 0.25.
        int maxRev = Math.Max(1, topoLista.Select(x => x.TotalRevisados).DefaultIfEmpty(0).Max());
        foreach (var r in topoLista)
        {
            topo.Children.Add(Ui.Coluna(3, PainelUi.Linha("*,Auto", [
                PainelUi.Celula(r.Nome, tamanho: 12.5),
                Ui.Secundario(N(r.TotalRevisados) + " termos" + (r.RiMatriculas > 0 ? " · " + N(r.RiMatriculas) + " RI" : ""), 11.5)]),
                PainelUi.Barra((double)r.TotalRevisados / maxRev, PainelUi.CorPapel(r.Role))));
        }
        if (topoLista.Count == 0) topo.Children.Add(Ui.Secundario("Nenhum revisor com livros atribuídos.", 12.5));

        // Two equal-width columns in one row, one column for each card.
        var lado = Ui.Grade("*,*", "Auto");
        lado.Children.Add(Ui.Em(Ui.Cartao(PainelUi.Grupo("A pagar aos revisores", [apagarItens]), 16), 0, 0));
        lado.Children.Add(Ui.Em(Ui.Cartao(PainelUi.Grupo("Quem mais revisou", [topo]), 16), 1, 0));
        Ui.Espacar(lado, 14, 0);
        coluna.Children.Add(lado);

        // Ferramentas do Registro de Imóveis (admin)
        var ferramentas = Ui.Linha(8,
            Ui.BotaoIcone(Icones.Busca, "Diagnóstico", async () => await FerramentaRiAsync("Diagnóstico do RI", t => Api.RiDiagnosticoAsync(t))),
            Ui.BotaoIcone(Icones.Atualizar, "Recontabilizar revisões", async () => await FerramentaRiAsync("Recontabilizar revisões do RI", t => Api.RiRecontabilizarAsync(t))),
            Ui.BotaoIcone(Icones.Desfazer, "Migrar registros antigos", async () => await FerramentaRiAsync("Migração de livros antigos", t => Api.RiMigrarLogsAsync(t))));
        coluna.Children.Add(Ui.Cartao(PainelUi.Grupo("Registro de Imóveis — ferramentas", [
            Ui.Secundario("Use quando a contagem de matrículas por revisor parecer errada.", 12), ferramentas]), 16));

        return coluna;
    }

    /// <summary>
    /// Builds a banner that holds an icon, wrapping text and a button that runs acao. The type
    /// "aviso" picks the alert icon and warning colour; any other value gets the clock icon and
    /// info colour.
    /// </summary>
    private Control FaixaAcao(string texto, string botao, string tipo, Func<Task> acao)
    {
        var f = Ui.Faixa("", tipo);
        var grade = Ui.Grade("Auto,*,Auto", "Auto");
        grade.Children.Add(Ui.Em(Icones.Criar(tipo == "aviso" ? Icones.Alerta : Icones.Relogio, 16, tipo == "aviso" ? Tema.Aviso : Tema.Info), 0, 0));
        grade.Children.Add(Ui.Em(Ui.Texto(texto, 13, FontWeight.SemiBold, null, TextWrapping.Wrap), 1, 0));
        var b = Ui.Botao(botao, async () => await acao(), "fantasma");
        b.Padding = new Thickness(10, 2);
        grade.Children.Add(Ui.Em(b, 2, 0));
        Ui.Espacar(grade, 10, 0);
        f.Child = grade;
        return f;
    }

    /// <summary>
    /// The call receives a default cancellation token, so it cannot be cancelled from here. Errors
    /// are left to Executar.
    /// </summary>
    private async Task FerramentaRiAsync(string titulo, Func<System.Threading.CancellationToken, Task<JsonObject>> acao)
    {
        await Executar(async () =>
        {
            var res = await acao(default);
            string msg = Json.Str(res, "message", "Concluído.");
            // The extras leave out the success and message keys and any object or array values,
            // keeping only scalar fields. Underscores in keys become spaces, and at most 12 lines
            // are kept. The query is lazy, so it is evaluated by both Any and Join.
            var extras = res.Where(kv => kv.Key is not ("success" or "message") && kv.Value is JsonValue)
                .Select(kv => $"{kv.Key.Replace('_', ' ')}: {kv.Value}").Take(12);
            await Dialogo.Mensagem(_janela, titulo, msg + (extras.Any() ? "\n\n" + string.Join("\n", extras) : ""), "sucesso");
            // The sync is requested only after the dialog returns, so the panel reloads data that
            // may have been changed by the tool.
            Local.SincronizarAgora();
        });
    }

    // ============================================================ Auxiliares
    private static WrapPanel Indicadores(params Control[] itens)
    {
        var w = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var c in itens)
        {
            // Every indicator gets the same fixed width of 250, so the WrapPanel arranges them in
            // rows of equal cards and wraps when space runs out. This changes the Width of the
            // controls passed in.
            c.Width = 250;
            w.Children.Add(c);
        }
        return w;
    }
}
