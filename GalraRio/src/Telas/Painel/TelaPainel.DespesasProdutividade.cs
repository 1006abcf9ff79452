/*
 * Builds two tabs of the management panel from data already loaded into _despesas and _prod.
 * AbaDespesas filters expenses to the chosen period and stacks the totals cards, an optional
 * AI-cost-per-model table, a header with a button to add an expense, per-category bars and the
 * expense list with delete buttons. AbaProdutividade takes per-reviewer and per-day counts from
 * _prod and shows a header with PDF and spreadsheet export, summary cards, a daily bar chart and a
 * per-reviewer table. Both return a single column that the caller places in the panel.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using GalraRio.Nucleo;

namespace GalraRio.Telas.Painel;

// O painel gerencial: indicadores, produtividade e despesas.
public sealed partial class TelaPainel : UserControl
{
    private Control AbaDespesas()
    {
        // The null-forgiving operator only silences the compiler, so _despesas must be loaded
        // before this tab is built or reading d.Despesas throws.
        var d = _despesas!;
        var col = Ui.Coluna(16);
        // This one filtered, newest-first list feeds both the category bars and the table below,
        // while the cards above use d's overall totals and d.Despesas.Count, which are not
        // filtered by period.
        var despesasPeriodo = d.Despesas.Where(x => NoPeriodo(x.CriadaEm)).OrderByDescending(x => x.CriadaEm).ToList();

        col.Children.Add(Indicadores(
            PainelUi.Indicador("Total de despesas", M(d.TotalGeral), Roxo, "manuais + uso de IA",
                icone: Icones.Filtro),
            PainelUi.Indicador("Lançadas", M(d.TotalManual), Tema.CorMarca, $"{d.Despesas.Count} lançamento(s)",
                icone: Icones.Arquivo),
            PainelUi.Indicador("Uso de IA", M(d.IaCustoBrl), Ciano, "US$ " + d.IaCustoUsd.ToString("0.00", Br) + " · cotação " + d.Cotacao.ToString("0.00", Br),
                icone: Icones.Computador),
            PainelUi.Indicador("Chamadas de IA", N(d.IaChamadas), Tema.CorNeutra, N(d.IaTokensEntrada + d.IaTokensSaida) + " tokens",
                icone: Icones.Conexao)));

        // custo de IA por modelo (se houver)
        if (d.UsoIa.Count > 0)
        {
            var gl = Ui.Coluna(6, PainelUi.Linha("1.2*,2*,*,1.2*",
                PainelUi.CabecalhoCelula("Provedor", false), PainelUi.CabecalhoCelula("Modelo", false),
                PainelUi.CabecalhoCelula("Chamadas", true), PainelUi.CabecalhoCelula("Custo", true)));
            // The 0.01 floor avoids dividing by zero when every cost is zero; with costs of 30 and
            // 15 the bars get fractions 1.0 and 0.5.
            var maxU = Math.Max(0.01, d.UsoIa.Max(u => u.CustoBrl));
            foreach (var u in d.UsoIa.OrderByDescending(u => u.CustoBrl))
                gl.Children.Add(Ui.Coluna(2, PainelUi.Linha("1.2*,2*,*,1.2*",
                    PainelUi.Celula(u.Provedor), PainelUi.Celula(u.Modelo, false, true),
                    PainelUi.Celula(N(u.Chamadas), true), PainelUi.Celula(M(u.CustoBrl), true, true)),
                    PainelUi.Barra(u.CustoBrl / maxU, Ciano)));
            col.Children.Add(Ui.Cartao(PainelUi.Grupo("Custo de IA por modelo (estimado pelos tokens)", gl)));
        }

        // despesas lançadas no período
        var topo = Ui.Grade("*,Auto", "Auto");
        topo.Children.Add(Ui.Em(PainelUi.Grupo("Despesas lançadas — " + NomePeriodo), 0));
        // The button calls NovaDespesaAsync and awaits it inside its click handler, so this method
        // does not wait for the dialog.
        topo.Children.Add(Ui.Em(Ui.BotaoIcone(Icones.Mais, "Nova despesa…", async () => await NovaDespesaAsync(), "primario"), 1));
        col.Children.Add(topo);

        // Expenses are grouped by category name and summed, largest total first; an empty period
        // gives no groups and the card is skipped.
        var porCategoria = despesasPeriodo.GroupBy(x => x.NomeCategoria)
            .Select(g => (Nome: g.Key, Total: g.Sum(x => x.Valor))).OrderByDescending(x => x.Total).ToList();
        if (porCategoria.Count > 0)
        {
            // The same floor guards the division, so the largest category fills its bar and the
            // others are scaled against it.
            var maxC = Math.Max(0.01, porCategoria.Max(x => x.Total));
            var colunas = Ui.Coluna(6);
            foreach (var (nome, total) in porCategoria)
                colunas.Children.Add(PainelUi.Linha("1.3*,3*",
                    PainelUi.Celula(nome, false, true), PainelUi.Barra(total / maxC, Roxo, M(total))));
            col.Children.Add(Ui.Cartao(colunas, 12));
        }

        // The 40-wide Border fills the Auto column that holds the delete button in each row, so
        // the header columns line up with the rows.
        var lista = Ui.Coluna(6, PainelUi.Linha("1.1*,1.4*,3*,1.1*,Auto",
            PainelUi.CabecalhoCelula("Data", false), PainelUi.CabecalhoCelula("Categoria", false),
            PainelUi.CabecalhoCelula("Descrição", false), PainelUi.CabecalhoCelula("Valor", true), new Border { Width = 40 }));
        // Each delete lambda captures its own desp, because a foreach variable is fresh on every
        // pass.
        foreach (var desp in despesasPeriodo)
            lista.Children.Add(PainelUi.ItemLista(PainelUi.Linha("1.1*,1.4*,3*,1.1*,Auto",
                PainelUi.Celula(Data(desp.CriadaEm, false)), Ui.Pilula(desp.NomeCategoria, Roxo),
                PainelUi.Celula(desp.Descricao), PainelUi.Celula(M(desp.Valor), true, true),
                Ui.BotaoIcone(Icones.Lixeira, null, async () => await ExcluirDespesaAsync(desp), "fantasma", "Excluir"))));
        if (despesasPeriodo.Count == 0) lista.Children.Add(Ui.Secundario("Nenhuma despesa lançada no período.", 12));
        col.Children.Add(lista);
        return col;
    }

    private Control AbaProdutividade()
    {
        var p = _prod!;
        var col = Ui.Coluna(16);
        // Revisions are summed over every reviewer, including reviewers with zero.
        var porRev = p.PorRevisor();
        // The total across all reviewers is the base for the daily average and for each reviewer's
        // share.
        var totalRevisoes = porRev.Sum(l => l.Total);
        var porDia = p.PorDia();
        // Only days with at least one revision count toward the daily average, so idle days do not
        // lower it.
        var diasComRevisao = porDia.Count(x => x.qtd > 0);

        var topo = Ui.Grade("*,Auto", "Auto");
        // When _inicio has no value, the title adds a hint that the default last-30-days range is
        // shown.
        topo.Children.Add(Ui.Em(PainelUi.Grupo($"Produtividade — {p.Inicio:dd/MM/yyyy} a {p.Fim:dd/MM/yyyy}"
            + (_inicio.HasValue ? "" : " (últimos 30 dias; escolha outro período no alto)")), 0));
        topo.Children.Add(Ui.Em(Ui.Linha(8,
            Ui.BotaoIcone(Icones.Arquivo,
                "PDF", () => RelatorioProdutividadeAsync(), "primario", "Relatório de produtividade"),
            Ui.BotaoIcone(Icones.Grade,
                "Planilha", async () => await Arquivos.EntregarAsync(_janela, "Produtividade", CsvPainel.Produtividade(p), "csv"))), 1));
        col.Children.Add(topo);

        col.Children.Add(Indicadores(
            PainelUi.Indicador("Revisões no período", N(totalRevisoes), Tema.CorMarca, $"{N(porRev.Sum(l => l.TotalRc))} termos · {N(porRev.Sum(l => l.Ri))} matrículas",
                icone: Icones.CheckCirculo),
            PainelUi.Indicador("Média por dia", (diasComRevisao > 0 ? (double)totalRevisoes / diasComRevisao : 0).ToString("0.0", Br), Tema.CorInfo,
                $"{diasComRevisao} dia(s) com revisão de {p.Dias}", icone: Icones.Relogio),
            PainelUi.Indicador("Melhor dia", porDia.Count > 0 && porDia.Max(x => x.qtd) > 0 ? N(porDia.Max(x => x.qtd)) : "—", Tema.CorSucesso,
                porDia.Count > 0 && porDia.Max(x => x.qtd) > 0 ? porDia.OrderByDescending(x => x.qtd).First().dia.ToString("dddd, dd/MM", Br) : "",
                Icones.Check),
            PainelUi.Indicador("Revisores ativos", N(porRev.Count(l => l.Total > 0)), Rosa, "com ao menos uma revisão", icone: Icones.Painel)));

        // revisões por dia (gráfico de barras)
        var max = Math.Max(1, porDia.Select(x => x.qtd).DefaultIfEmpty(0).Max());
        var grafico = Ui.Grade(string.Join(',', porDia.Select(_ => "*")), "130,Auto");
        for (var i = 0; i < porDia.Count; i++)
        {
            var (data, total) = porDia[i];
            var fimDeSemana = data.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday;
            // The height is 120 px times the day's share of the maximum, at least 2 px so empty
            // days stay visible; with max 8, a day with 2 gets 30 px, within the 130 px row.
            var barra = new Border
            {
                Height = Math.Max(2, 120.0 * total / max), VerticalAlignment = VerticalAlignment.Bottom,
                CornerRadius = new CornerRadius(3, 3, 0, 0),
                Background = new SolidColorBrush(total == 0 ? Tema.CorNeutra : fimDeSemana ? Roxo : Tema.CorMarca),
                Opacity = total == 0 ? 0.35 : 1, Margin = new Thickness(1, 0),
            };
            ToolTip.SetTip(barra, $"{data:ddd dd/MM}: {total} revisão(ões)");
            grafico.Children.Add(Ui.Em(barra, i, 0));
            // Ranges of up to 16 days label every bar. Longer ones label every Count/10-th bar: 30
            // days gives a step of 3 (labels at 0, 3, …, 27), while 17 to 19 days still give a
            // step of 1.
            if (porDia.Count <= 16 || i % Math.Max(1, porDia.Count / 10) == 0)
            {
                var rotulo = Ui.Secundario(data.ToString("dd/MM"), 9.5);
                rotulo.HorizontalAlignment = HorizontalAlignment.Center;
                rotulo.TextWrapping = TextWrapping.NoWrap;
                grafico.Children.Add(Ui.Em(rotulo, i, 1));
            }
        }
        col.Children.Add(Ui.Cartao(PainelUi.Grupo("Revisões por dia (fins de semana em roxo)", grafico)));

        // tabela por revisor
        var tabela = Ui.Coluna(6, PainelUi.Linha("2.2*,*,*,*,*,*,1.2*,2*",
            PainelUi.CabecalhoCelula("Revisor", false), PainelUi.CabecalhoCelula("Nasc.", true), PainelUi.CabecalhoCelula("Cas.", true),
            PainelUi.CabecalhoCelula("Óbito", true), PainelUi.CabecalhoCelula("RI", true), PainelUi.CabecalhoCelula("Total", true),
            PainelUi.CabecalhoCelula("Média/dia", true), PainelUi.CabecalhoCelula("Participação", false)));
        foreach (var l in porRev)
            tabela.Children.Add(PainelUi.ItemLista(PainelUi.Linha("2.2*,*,*,*,*,*,1.2*,2*",
                Ui.Linha(6, PainelUi.Avatar(Iniciais(l.Nome), PainelUi.CorPapel(l.Role), 24), PainelUi.Celula(l.Nome, false, true)),
                PainelUi.Celula(N(l.Nascimento), true), PainelUi.Celula(N(l.Casamento), true), PainelUi.Celula(N(l.Obito), true),
                PainelUi.Celula(N(l.Ri), true), PainelUi.Celula(N(l.Total), true, true),
                PainelUi.Celula(l.DiasAtivos > 0 ? ((double)l.Total / l.DiasAtivos).ToString("0.0", Br) : "—", true),
                PainelUi.Barra(totalRevisoes > 0 ? (double)l.Total / totalRevisoes : 0, PainelUi.CorPapel(l.Role), totalRevisoes > 0 ? $"{100.0 * l.Total / totalRevisoes:0}%" : ""))));
        // With no reviewers, the table keeps only its header row and adds this empty-state notice.
        if (porRev.Count == 0) tabela.Children.Add(PainelUi.Vazio("Nenhuma revisão registrada no período.", Icones.Relogio));
        col.Children.Add(tabela);
        return col;
    }
}
