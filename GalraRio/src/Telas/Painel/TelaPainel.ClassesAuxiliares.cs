/*
 * Holds the helper objects behind the panel screen's dialogs and shortcuts. CobrancaPorLivros
 * totals the terms of the checked books at a unit price, plus an optional RI amount. FormCobranca
 * rebuilds a charge summary whenever the terms, expenses or payment form change. AtalhosPainel
 * sends shortcut actions to the screen's navigation and RI tools. Each object holds references to
 * controls and data supplied by the screen, and its handlers recompute and rewrite a text block.
 * Each Validar returns a message for bad input, or null when the input is acceptable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalraRio.Nucleo;

namespace GalraRio.Telas.Painel;

public sealed partial class TelaPainel : UserControl
{
    private sealed class CobrancaPorLivros
    {
        public List<(LivroDoRevisor Livro, CheckBox Caixa)> caixas;
        public FinanceiroRevisor f;
        public CheckBox? ri;
        public TextBlock total;

        internal void Recalcular()
        {
            // Boxes that are null or indeterminate count as unchecked, because GetValueOrDefault
            // turns null into false. For example, with books of 3 and 5 terms where only the
            // second is checked, termos is 5.
            int termos = caixas.Where(x => x.Caixa.IsChecked.GetValueOrDefault()).Sum(x => x.Livro.TermosAPagar);
            // The RI amount is added only when the RI box exists and is checked. For example, 5
            // terms at price 2.0 plus an RI pending value of 10 gives 20.
            double valor = termos * f.Preco + (ri?.IsChecked == true ? f.RiValorPendente : 0);
            total.Text = M(valor) + "  ·  " + N(termos) + " termo(s)";
        }

        internal void AoMarcarLivro(object? sender, RoutedEventArgs e) => Recalcular();

        internal void AoMarcarRi(object? sender, RoutedEventArgs e) => Recalcular();

        internal void MarcarTodos()
        {
            foreach (var c in caixas) c.Caixa.IsChecked = true;
            if (ri != null) ri.IsChecked = true;
        }

        internal void MarcarRevisados()
        {
            // Books below 100% are set to unchecked rather than left alone, so this replaces any
            // earlier selection.
            foreach (var c in caixas) c.Caixa.IsChecked = c.Livro.PctRevisado >= 100;
        }

        internal string? Validar()
        {
            // Checking only the RI box is enough to pass, even with no book checked.
            if (!caixas.Any(x => x.Caixa.IsChecked.GetValueOrDefault()) && ri?.IsChecked != true)
                return "Marque ao menos um livro.";
            return null;
        }
    }

    private sealed class FormCobranca
    {
        public TextBox termos;
        public DadosPainel p;
        public double vc;
        public TextBox despesas;
        public TextBlock resumo;
        public ComboBox forma;
        public bool despAuto;
        public int id;

        internal void Atualizar()
        {
            // The typed count is clamped to 0..TermosNovos before the multiplication, so the
            // summary stays bounded while Validar still reports the bad entry. For example, 12
            // typed with TermosNovos 10 and vc 3 gives 30 plus the RI pending value.
            double cobranca = Math.Clamp(Formulario.LerNumero(termos), 0L, p.TermosNovos) * vc + p.RiValorPendente;
            double desp = Formulario.LerValor(despesas);
            // An unreadable expense value (NaN) appears as zero here, and Validar rejects it.
            if (double.IsNaN(desp)) desp = 0;
            resumo.Text = $"Cobrança {M(cobranca)}   ·   despesas {M(desp)}   ·   líquido {M(cobranca - desp)}";
        }

        internal void AoTrocarForma(object? sender, SelectionChangedEventArgs e)
        {
            double atual = Formulario.LerValor(despesas);
            // Index 1 fills in the boleto cost only when the field is zero or was filled in
            // automatically, so a value typed by the user is kept. despAuto records that the
            // current value came from here.
            if (forma.SelectedIndex == 1 && (atual == 0 || despAuto))
            {
                despesas.Text = Moeda.Editar(p.Precos.CustoBoleto, 2);
                despAuto = true;
            }
            else if (forma.SelectedIndex == 0 && despAuto)
            {
                // Switching back to index 0 clears the expense only when it was filled in
                // automatically.
                despesas.Text = Moeda.Editar(0, 2);
                despAuto = false;
            }
            Atualizar();
        }

        internal void AoEditarTermos(object? sender, TextChangedEventArgs e) => Atualizar();

        internal void AoEditarDespesas(object? sender, TextChangedEventArgs e) => Atualizar();

        internal string? Validar()
        {
            long n = Formulario.LerNumero(termos);
            if (n < 0 || n > p.TermosNovos) return "Informe de 0 a " + N(p.TermosNovos) + " termos.";
            // Zero terms is accepted only when there are new RI items.
            if (n == 0 && p.RiNovos == 0) return "Informe ao menos 1 termo.";
            double desp = Formulario.LerValor(despesas);
            if (double.IsNaN(desp) || desp < 0) return "Confira o valor das despesas.";
            return null;
        }

        internal bool MesmaCobranca(Cobranca c) => c.Id == id;
    }

    private sealed partial class AtalhosPainel
    {
        public TelaPainel tela;
        public DadosPainel p;

        internal Task IrParaSaquesAsync() => tela.IrParaAsync("saques");

        /// <summary>
        /// Pending values of 0.004 or less count as nothing pending.
        /// </summary>
        internal bool TemPendente(RevisorPainel x) => x.Financeiro(p.Precos).ValorPendente > 0.004;

        internal async Task RevisoresAPagarAsync()
        {
            // The filter is stored before navigating, so the target list opens already filtered.
            tela._filtros["revisores"] = "pagar";
            await tela.IrParaAsync("revisores");
        }

        internal async Task LivrosFiltroSemAsync()
        {
            tela._filtros["livros"] = "sem";
            await tela.IrParaAsync("livros");
        }

        internal async void AbrirRevisores()
        {
            await tela.IrParaAsync("revisores");
        }

        internal async void AbrirLivrosFiltroSem()
        {
            tela._filtros["livros"] = "sem";
            await tela.IrParaAsync("livros");
        }

        internal async void AbrirCobrancas()
        {
            await tela.IrParaAsync("cobrancas");
        }

        internal async void AbrirNovaCobranca()
        {
            await tela.NovaCobrancaAsync();
        }

        internal (RevisorPainel, FinanceiroRevisor) ComFinanceiro(RevisorPainel x) => (x, x.Financeiro(p.Precos));

        internal async void Diagnostico()
        {
            await tela.FerramentaRiAsync("Diagnóstico das revisões RI", tela.Api.RiDiagnosticoAsync);
        }

        internal async void Recontabilizar()
        {
            // If the user declines the confirmation, the method returns without running the RI
            // tool.
            if (!await Dialogo.Confirmar(tela._janela, "Recontabilizar revisões RI", "Recalcula quem revisou cada matrícula a partir dos registros. Pode levar alguns segundos.",
                "Recontabilizar", "Cancelar", false)) return;
            await tela.FerramentaRiAsync("Recontabilização RI", tela.Api.RiRecontabilizarAsync);
        }

        internal async void MigrarLogs()
        {
            if (!await Dialogo.Confirmar(tela._janela, "Migrar registros antigos", "Preenche o revisor das matrículas corrigidas antes da contagem por revisor existir.",
                "Migrar", "Cancelar", false)) return;
            await tela.FerramentaRiAsync("Migração dos registros RI", tela.Api.RiMigrarLogsAsync);
        }
    }
}
