/*
 * Builds two tabs of the panel from the shared `_lotes`, `_saques` and `_filtros` state. The
 * payments tab lists batch payments in the selected period, optionally narrowed to one reviewer.
 * It shows totals, a CSV export, and per-batch actions for the receipt and for deleting the
 * record. The withdrawals tab lists requests still waiting for a decision, with copy-Pix, reject
 * and approve buttons, and then a history of processed requests in the period. Changing the
 * reviewer filter stores the choice in `_filtros` and calls `Mostrar`; the next build of the tab
 * reads it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using GalraRio.Nucleo;

namespace GalraRio.Telas.Painel;

public sealed partial class TelaPainel : UserControl
{
    // ============================================================ Pagamentos
    private Control AbaPagamentos()
    {
        var corpo = Ui.Coluna(14d);
        // A missing or non-numeric "pag_user" value falls back to 0, which means no reviewer
        // filter.
        var filtroUser = int.TryParse(_filtros.GetValueOrDefault("pag_user", "0"), out var u) ? u : 0;
        // Keeps batches created in the period that match the chosen reviewer, ordered by Id from
        // highest to lowest.
        var lotes = _lotes.Where(l => NoPeriodo(l.CriadoEm) && (filtroUser == 0 || l.UserId == filtroUser))
            .OrderByDescending(l => l.Id).ToList();

        // Filtro por revisor
        var pessoas = _lotes.GroupBy(l => l.UserId)
            .Select(g => (Id: g.Key, Nome: g.First().UserNome)).OrderBy(x => x.Nome).ToList();
        // The reviewer list comes from every batch, not only those in the period, so a reviewer
        // with nothing in the period can still be picked. Combo index k+1 maps to `pessoas[k]`
        // because index 0 is the "all" entry.
        var combo = new ComboBox { MinWidth = 220 };
        combo.Items.Add("Todos os revisores");
        foreach (var p in pessoas) combo.Items.Add(p.Nome);
        combo.SelectedIndex = filtroUser == 0 ? 0
            : Math.Max(0, pessoas.FindIndex(x => x.Id == filtroUser) + 1);
        // The handler is attached after `SelectedIndex` is set, so the initial selection neither
        // writes back to `_filtros` nor calls `Mostrar`.
        combo.SelectionChanged += (_, _) =>
        {
            // Example: picking index 3 stores `pessoas[2].Id`; picking index 0 stores "0".
            _filtros["pag_user"] = combo.SelectedIndex > 0 ? pessoas[combo.SelectedIndex - 1].Id.ToString() : "0";
            Mostrar();
        };

        var barra = Ui.Grade("*,Auto", "Auto");
        barra.Children.Add(Ui.Em(PainelUi.Grupo($"Pagamentos registrados — {NomePeriodo}"), 0, 0));
        // The export receives the same filtered `lotes` list the table shows, so the CSV matches
        // the screen.
        barra.Children.Add(Ui.Em(Ui.Linha(8d, combo,
            Ui.BotaoIcone(Icones.Arquivo, "Planilha", async () => await Arquivos.EntregarAsync(_janela,
                "Pagamentos aos revisores", CsvPainel.Lotes(lotes), "csv"), dica: "Exportar (CSV)")), 1, 0));
        corpo.Children.Add(barra);

        // All three indicators are computed from the filtered batches; the reviewer count counts
        // distinct `UserId` values.
        corpo.Children.Add(Indicadores(
            PainelUi.Indicador("Total pago", M(lotes.Sum(l => l.ValorTotal)), Tema.CorSucesso,
                $"{lotes.Count} lote(s)", Icones.CheckCirculo),
            PainelUi.Indicador("Termos pagos", N(lotes.Sum(l => l.QtdTermos)), Tema.CorMarca,
                $"{N(lotes.Sum(l => l.QtdLivros))} livro(s)", Icones.Livro),
            PainelUi.Indicador("Revisores pagos", N(lotes.Select(l => l.UserId).Distinct().Count()), Rosa,
                "no período", Icones.Painel)));

        // Histórico
        // a coluna de ações tem largura fixa de 170, no cabeçalho e em cada linha
        var tabela = Ui.Coluna(6d,
            PainelUi.Linha("0.7*,1.3*,2*,0.8*,0.9*,1.2*,1.5*,Auto", PainelUi.CabecalhoCelula("Lote"),
                PainelUi.CabecalhoCelula("Data"), PainelUi.CabecalhoCelula("Revisor"),
                PainelUi.CabecalhoCelula("Livros", true), PainelUi.CabecalhoCelula("Termos", true),
                PainelUi.CabecalhoCelula("Valor", true), PainelUi.CabecalhoCelula("Registrado por"),
                new Border { Width = 170 }));
        // Each row uses the same column template as the header so the cells line up.
        foreach (var lote in lotes)
        {
            var acoes = Ui.Linha(4d,
                Ui.BotaoIcone(Icones.Arquivo, "Comprovante",
                    async () => await ComprovanteAsync(lote.Id), dica: "Comprovante de pagamento (PDF)"),
                Ui.BotaoIcone(Icones.Lixeira, null, async () => await ExcluirLoteAsync(lote),
                    classe: "fantasma", dica: "Excluir o registro do lote"));
            acoes.Width = 170;
            acoes.HorizontalAlignment = HorizontalAlignment.Right;
            // A batch shows "#" plus `Local.IdReal(lote.Id)` when that is positive, otherwise "na
            // fila". The warning colour is used only when both `lote.Id` and its `IdReal` are
            // negative.
            tabela.Children.Add(PainelUi.ItemLista(PainelUi.Linha("0.7*,1.3*,2*,0.8*,0.9*,1.2*,1.5*,Auto",
                PainelUi.Celula(Local.IdReal(lote.Id) > 0 ? "#" + Local.IdReal(lote.Id) : "na fila",
                    negrito: true, cor: lote.Id < 0 && Local.IdReal(lote.Id) < 0 ? Tema.CorAviso : null),
                PainelUi.Celula(Data(lote.CriadoEm)),
                Ui.Linha(6d, PainelUi.Avatar(Iniciais(lote.UserNome), PainelUi.CorPapel(lote.UserRole), 24d),
                    PainelUi.Celula(lote.UserNome, negrito: true)),
                PainelUi.Celula(N(lote.QtdLivros), true),
                PainelUi.Celula(N(lote.QtdTermos), true),
                PainelUi.Celula(M(lote.ValorTotal), true, true, Tema.CorSucesso),
                PainelUi.Celula(lote.CriadoPorNome),
                acoes)));
        }
        if (lotes.Count == 0)
            tabela.Children.Add(PainelUi.Vazio("Nenhum pagamento em lote no período.", Icones.Check));
        corpo.Children.Add(tabela);
        // Notes that web-made individual payments appear in each reviewer's books, not in this
        // batch list.
        corpo.Children.Add(Ui.Secundario("Pagamentos feitos pelo app sempre geram um lote com comprovante. "
            + "Pagamentos individuais feitos na web aparecem nos livros de cada revisor.", 11.5d));
        return corpo;
    }

    private static string Iniciais(string nome)
    {
        // Empty entries from repeated spaces are dropped. Example: "ana  maria souza" gives "AS",
        // "ana" gives "A", and a blank name gives "?".
        var partes = nome.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return partes.Length == 0 ? "?"
            : (partes[0][..1] + (partes.Length > 1 ? partes[^1][..1] : "")).ToUpperInvariant();
    }

    // ============================================================ Saques
    private Control AbaSaques()
    {
        var corpo = Ui.Coluna(14d);
        // Pending requests ignore the period filter and are listed oldest first, so every waiting
        // request is visible.
        var pendentes = _saques.Where(s => s.Pendente).OrderBy(s => s.CriadoEm).ToList();
        // Processed requests are dated by approval, falling back to creation when `AprovadoEm` is
        // null. That date decides both the period check and the newest-first order.
        var historico = _saques.Where(s => !s.Pendente
            && NoPeriodo(s.AprovadoEm ?? s.CriadoEm)).OrderByDescending(s => s.AprovadoEm ?? s.CriadoEm).ToList();

        // The waiting count turns to the warning colour only when something is pending. The
        // approved figures count and sum only status "Aprovado", and the rejected figure counts
        // only "Rejeitado".
        corpo.Children.Add(Indicadores(
            PainelUi.Indicador("Aguardando", N(pendentes.Count),
                pendentes.Count > 0 ? Tema.CorAviso : Tema.CorNeutra,
                M(pendentes.Sum(s => s.Valor)), Icones.Relogio),
            PainelUi.Indicador("Aprovados", N(historico.Count(s => s.Status == "Aprovado")),
                Tema.CorSucesso, M(historico.Where(s => s.Status == "Aprovado").Sum(s => s.Valor)), Icones.Check),
            PainelUi.Indicador("Rejeitados", N(historico.Count(s => s.Status == "Rejeitado")),
                Tema.CorPerigo, "no período", Icones.Fechar)));

        // ----- aguardando -----
        corpo.Children.Add(PainelUi.Grupo("Pedidos aguardando aprovação"));
        foreach (var saque in pendentes)
        {
            // The details column stacks name with role pill, request date with terms × value per
            // term, the Pix line, and the requester's note when there is one.
            var dados = Ui.Coluna(3d, Ui.Linha(8d,
                    Ui.Texto(saque.UserNome, 15d, FontWeight.SemiBold),
                    Ui.Pilula(Papeis.Nome(saque.UserRole),
                        PainelUi.CorPapel(saque.UserRole))),
                Ui.Secundario($"Pedido em {Data(saque.CriadoEm)} · {N(saque.QtdTermos)} termo(s) × {M(saque.ValorPorTermo)}", 12d),
                Ui.Texto(string.IsNullOrEmpty(saque.PixChave)
                    ? "Sem chave Pix informada" : $"Pix ({saque.PixTipo}): {saque.PixChave}", 12.5, null, null,
                    TextWrapping.Wrap));
            if (!string.IsNullOrEmpty(saque.ObservacaoSolicitante))
                dados.Children.Add(Ui.Secundario($"“{saque.ObservacaoSolicitante}”", 12d));
            var botoes = Ui.Linha(6d);
            // The copy button is added only when a Pix key exists; the note after copying is shown
            // once `CopiarAsync` completes.
            if (!string.IsNullOrEmpty(saque.PixChave))
                botoes.Children.Add(Ui.BotaoIcone(Icones.Arquivo, "Copiar Pix", async () =>
                {
                    await Arquivos.CopiarAsync(_janela, saque.PixChave);
                    Aviso("Chave Pix copiada.");
                }));
            botoes.Children.Add(Ui.Botao("Rejeitar…", async () => await RejeitarSaqueAsync(saque), classe: "perigo"));
            botoes.Children.Add(Ui.BotaoIcone(Icones.Check, "Aprovar", async () => await AprovarSaqueAsync(saque),
                classe: "sucesso"));

            // Columns: avatar, stretching details, amount, then the action buttons.
            var linha = Ui.Grade("Auto,*,Auto,Auto", "Auto");
            linha.Children.Add(Ui.Em(PainelUi.Avatar(Iniciais(saque.UserNome),
                PainelUi.CorPapel(saque.UserRole), 42d), 0, 0, 1));
            linha.Children.Add(Ui.Em(dados, 1, 0, 1));
            linha.Children.Add(Ui.Em(Ui.Texto(M(saque.Valor), 20d, FontWeight.Bold, Tema.Aviso), 2, 0, 1));
            linha.Children.Add(Ui.Em(botoes, 3, 0, 1));
            Ui.Espacar(linha, 14d, 0d);
            corpo.Children.Add(PainelUi.ItemLista(linha, Tema.CorAviso));
        }
        if (pendentes.Count == 0)
            corpo.Children.Add(PainelUi.Vazio("Nenhum pedido de saque aguardando.", Icones.CheckCirculo));

        // ----- histórico -----
        corpo.Children.Add(PainelUi.Grupo("Histórico — " + NomePeriodo));
        var tabela = Ui.Coluna(6d,
            PainelUi.Linha("1.3*,2*,1.1*,1*,1.3*,2.4*", PainelUi.CabecalhoCelula("Data"),
                PainelUi.CabecalhoCelula("Revisor"),
                PainelUi.CabecalhoCelula("Valor", true), PainelUi.CabecalhoCelula("Situação"),
                PainelUi.CabecalhoCelula("Por"), PainelUi.CabecalhoCelula("Observação")));
        // The status pill is green only for "Aprovado"; any other status is shown in the danger
        // colour.
        foreach (var saque in historico)
            tabela.Children.Add(PainelUi.ItemLista(PainelUi.Linha("1.3*,2*,1.1*,1*,1.3*,2.4*",
                PainelUi.Celula(Data(saque.AprovadoEm ?? saque.CriadoEm)),
                PainelUi.Celula(saque.UserNome, negrito: true),
                PainelUi.Celula(M(saque.Valor), true, true),
                Ui.Pilula(saque.Status, saque.Status == "Aprovado" ? Tema.CorSucesso : Tema.CorPerigo),
                PainelUi.Celula(saque.AprovadoPorNome),
                PainelUi.Celula(saque.ObservacaoMaster))));
        // The history table keeps its header even when empty and shows a line of text instead of
        // rows.
        if (historico.Count == 0)
            tabela.Children.Add(Ui.Secundario("Nenhum saque processado no período.", 12d));
        corpo.Children.Add(tabela);
        return corpo;
    }
}
