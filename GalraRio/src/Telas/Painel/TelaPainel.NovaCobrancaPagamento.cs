/*
 * Two dialog flows of the reviewer panel live here, and both show a Formulario, validate it, write
 * through Local, call Aplicado and then offer a follow-up. NovaCobrancaAsync bills the reviewed
 * terms and RI registrations in _painel that are not yet charged. It previews the total and net
 * amount live, records the charge with Local.CriarCobranca and can open the Pix QR.
 * NovoPagamentoAsync lists one reviewer's books with terms to pay, plus any pending RI balance, as
 * checkboxes and keeps a running total. It records the checked items with Local.PagarLote and then
 * offers a receipt.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalraRio.Nucleo;

namespace GalraRio.Telas.Painel;

/// <summary>Tela do Painel do Revisor: situação de cada revisor/livro, cobrança do Cartório e controle de pagamentos.</summary>
public sealed partial class TelaPainel : UserControl
{
    async Task NovaCobrancaAsync()
    {
        // With no panel data loaded the method returns without showing anything.
        if (_painel is not { } p) return;
        // The form opens only when there is at least one unbilled term or one unbilled RI
        // registration.
        if (p.TermosNovos <= 0 && p.RiNovos <= 0) { await Dialogo.Mensagem(_janela, "Nada a cobrar", "Todos os termos e matrículas revisados já foram cobrados."); return; }
        var vc = p.Precos.ValorCliente;
        var f = new Formulario("Nova cobrança", $"{N(p.TermosNovos)} termo(s) revisados ainda não cobrados × {M(vc)}" + (p.RiNovos > 0 ? $" e {N(p.RiNovos)} matrícula(s) RI ({N(p.RiNovosNormais)} normais, {N(p.RiNovosDuplicadas)} duplicadas, {N(p.RiNovosEspeciais)} especiais) = {M(p.RiValorPendente)}" : "") + ".", 520);
        var nTermos = f.Numero("Termos do Registro Civil a cobrar", p.TermosNovos, "Até " + N(p.TermosNovos) + ".");
        var forma = f.Opcoes("Forma de pagamento", new[] { "Pix (sem custo extra)", $"Boleto (+ {M(p.Precos.CustoBoleto)})" });
        var desp = f.Valor("Despesas desta cobrança", 0, 2, "Impostos, taxas, boleto… Diminuem o líquido, não o valor cobrado.");
        var resumo = Ui.Texto("", 13, FontWeight.SemiBold);
        f.Adicionar(Ui.Cartao(resumo));
        var obs = f.Texto("Observação (opcional)", "", null, false, "Ex.: NF 456, competência setembro");
        bool despAuto = false;
        void Atualizar()
        {
            // Total is terms × client price, plus the whole pending RI value, plus the boleto cost
            // when Pix is not chosen; e.g. 10 terms × 5,00 + 30,00 RI + 3,00 boleto = 83,00.
            var pix = forma.SelectedIndex == 0; var n = (int)Formulario.LerNumero(nTermos); var tot = n * vc + (p.RiNovos > 0 ? p.RiValorPendente : 0) + (pix ? 0 : p.Precos.CustoBoleto);
            var liq = tot - Formulario.LerValor(desp);
            resumo.Text = $"Total cobrado: {M(tot)}    ·    Líquido estimado: {M(liq)}"
                + (p.RiNovos > 0 ? $"\n(Livros: {M(n * vc)} · Matrículas RI: {M(p.RiValorPendente)})" : "")
                + (liq < 0 ? "\nAs despesas são maiores que o total — ajuste." : "");
            if (!despAuto) { desp.Text = pix ? "0,00" : p.Precos.CustoBoleto.ToString("0.00"); despAuto = true; }
        }
        forma.SelectionChanged += (_, _) => { despAuto = false; Atualizar(); };
        nTermos.TextChanged += (_, _) => Atualizar();
        desp.TextChanged += (_, _) => despAuto = true;
        Atualizar();
        // The term count must be between 1 and TermosNovos, or 0 when there are new RI items, which
        // are always billed in full and cannot be partial; the expenses must read as a value of
        // zero or more.
        f.Validar = () => { var t = (int)Formulario.LerNumero(nTermos); if (t < 0 || t == 0 && p.RiNovos <= 0) return "Informe quantos termos cobrar."; if (t > p.TermosNovos) return "A quantidade passa dos termos pendentes."; return double.IsNaN(Formulario.LerValor(desp)) ? "Confira o valor das despesas." : null; };
        if (!await f.Mostrar(_janela, "Gerar cobrança", false)) return;
        var termos = (int)Formulario.LerNumero(nTermos); var doPix = forma.SelectedIndex == 0;
        // Only the term count can be partial; RI is passed as the full unbilled count and pending
        // value at the client RI price.
        int id = Local.CriarCobranca(termos, vc, p.RiNovos, p.Precos.RiValorCliente, p.RiValorPendente, doPix ? "pix" : "boleto",
            Formulario.LerValor(desp), (obs.Text ?? "").Trim());
        Aplicado();
        // Oferece o QR do Pix; a cobrança segue pela fila em segundo plano.
        // Once the queue is sent and fetched again, the charge is held under its real id.
        var cobGerada = Local.Financeiro(null, null)?.Cobrancas.FirstOrDefault(c => c.Id == id || c.Id == Local.IdReal(id));
        var escolha = await Dialogo.Escolher(_janela, "Cobrança gerada", "Cobrança" + (cobGerada != null ? $" de {M(cobGerada.ValorTotal)}" : "") + " registrada; o envio ao Vênus segue pela fila em segundo plano.\nO relatório (com o QR Code do Pix) fica disponível assim que ela chegar ao Vênus.",
            "sucesso", ("Fechar", null), ("Ver QR do Pix", "primario"));
        // If the new charge is not found in the local financial data, the message omits the amount
        // and the QR choice does nothing.
        if (cobGerada != null && escolha == 1) MostrarPix(cobGerada);
    }

    async Task NovoPagamentoAsync(RevisorPainel r)
    {
        // Per-term price and RI amounts come from this summary, computed with the current prices.
        var f = r.Financeiro(Precos);
        // Books are shown in type order, then by book number.
        var pendentes = r.Livros.Where(l => l.TermosAPagar > 0).OrderBy(l => l.TipoLivro).ThenBy(l => l.NumeroLivro).ToList();
        // Amounts of 0.004 or less are treated as zero, so rounding leftovers below half a cent do
        // not count as pending.
        if (pendentes.Count == 0 && f.RiValorPendente <= 0.004) { await Dialogo.Mensagem(_janela, "Nada a pagar", $"{r.Nome} não tem valores pendentes."); return; }
        var form = new Formulario($"Pagar {r.Nome}", $"{Papeis.Nome(r.Role)} · {M(f.Preco)} por termo. Marque o que está sendo pago agora.", 560);
        var total = Ui.Texto("", 20, FontWeight.Bold, Tema.Sucesso);
        var caixas = new List<(LivroDoRevisor L, CheckBox Cb)>();
        CheckBox? ri = null;
        // Sum of checked books' terms × price, plus the RI balance if its box is checked; e.g. 12
        // + 8 terms at 2,50 with 40,00 RI gives 90,00.
        void AtualizarTotal() => total.Text = M(caixas.Where(x => x.Cb.IsChecked == true).Sum(x => x.L.TermosAPagar) * f.Preco + (ri?.IsChecked == true ? f.RiValorPendente : 0));
        var lista = Ui.Coluna(4);
        foreach (var l in pendentes)
        {
            var cb = new CheckBox { IsChecked = true, Content = Ui.Linha(10, Ui.Texto(l.Titulo, 13, FontWeight.SemiBold),
                Ui.Secundario((l.Situacao == SituacaoPagamento.Complemento ? $"complemento: {l.TermosAPagar} termo(s) novos" : $"{l.TermosAPagar} termo(s)") + $" · {M(l.TermosAPagar * f.Preco)}"
                    + (l.PctRevisado < 100 ? $" · livro {l.PctRevisado}% revisado" : ""))) };
            // Each checkbox recomputes the total with the same formula as AtualizarTotal.
            cb.IsCheckedChanged += (_, _) => total.Text = M(caixas.Where(x => x.Cb.IsChecked == true).Sum(x => x.L.TermosAPagar) * f.Preco + (ri?.IsChecked == true ? f.RiValorPendente : 0));
            caixas.Add((l, cb)); lista.Children.Add(cb);
        }
        // The RI checkbox exists only when there is a pending RI balance; otherwise ri stays null
        // and the null-conditional checks treat RI as unchecked.
        if (f.RiValorPendente > 0.004)
        {
            ri = new CheckBox { IsChecked = true, Content = Ui.Texto($"Registro de Imóveis: {M(f.RiValorPendente)} pendente ({N(f.RiMatriculas)} matrícula(s) × {M(f.RiPreco)}, já pago {M(f.RiValorPago)})", 12.5) };
            ri.IsCheckedChanged += (_, _) => total.Text = M(caixas.Where(x => x.Cb.IsChecked == true).Sum(x => x.L.TermosAPagar) * f.Preco + (ri.IsChecked == true ? f.RiValorPendente : 0));
            lista.Children.Add(ri);
        }
        // Atalhos: selecionar todos / só os livros 100% revisados.
        async void Selecionar(Func<LivroDoRevisor, bool> pred)
        {
            // Shortcuts change only the book checkboxes; the RI checkbox keeps its state.
            foreach (var x in caixas) x.Cb.IsChecked = pred(x.L);
            total.Text = M(caixas.Where(x => x.Cb.IsChecked == true).Sum(x => x.L.TermosAPagar) * f.Preco + (ri?.IsChecked == true ? f.RiValorPendente : 0));
        }
        var acoes = Ui.Linha(6,
            Ui.Botao("Marcar todos", () => Selecionar(_ => true), "fantasma"),
            Ui.Botao("Só livros 100% revisados", () => Selecionar(l => l.PctRevisado >= 100), "fantasma"));
        form.Adicionar(acoes);
        form.Adicionar(new ScrollViewer { Content = lista, MaxHeight = 320 });
        form.Adicionar(Ui.Cartao(Ui.Coluna(2, Ui.Secundario("Total deste pagamento"), total)));
        var obs = form.Texto("Observação (opcional)", "", null, false, "Ex.: Pix em 28/09, comprovante 1234");
        AtualizarTotal();
        // The form is rejected only when neither a book nor RI is checked.
        form.Validar = () => (pendentes.Count + (f.RiValorPendente > 0.004 ? 1 : 0)) > 0 && caixas.All(x => x.Cb.IsChecked != true) && ri?.IsChecked != true ? "Marque ao menos um item para pagar." : null;
        if (!await form.Mostrar(_janela, "Registrar pagamento", false)) return;
        // Only checked books are paid; RI goes in as a single yes/no flag for its whole pending
        // balance.
        var ids = caixas.Where(x => x.Cb.IsChecked == true).Select(x => x.L.Id).ToList();
        int pid = Local.PagarLote(r, ids, ri?.IsChecked == true, (obs.Text ?? "").Trim());
        Aplicado();
        // The id returned by PagarLote lets the receipt dialog find the payment just recorded.
        await OferecerComprovanteAsync(pid, r.Nome);
    }
}
