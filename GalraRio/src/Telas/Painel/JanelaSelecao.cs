/*
 * Holds two modal editors. JanelaSelecao shows Item records as checkboxes, filters them by a
 * search box and keeps a running count of checked rows. Escolher returns the checked Ids after
 * Salvar, or null when closed any other way. DialogoPrecos prefills a Formulario from the current
 * PrecosPainel and rejects unreadable or negative amounts. It returns a new PrecosPainel, or null
 * on cancel.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalraRio.Nucleo;

namespace GalraRio.Telas.Painel;

/// <summary>Lista de itens para marcar, com busca e contagem dos marcados.</summary>
public sealed class JanelaSelecao : Window
{
    /// <summary>
    /// Id is what Escolher returns, Texto and Detalhe are what the search matches, and Marcado is
    /// only the initial checkbox state.
    /// </summary>
    public sealed record Item(int Id, string Texto, string? Detalhe, bool Marcado);

    /// <summary>
    /// Each item is kept with its checkbox and row border in input order, so search, the bulk
    /// buttons, the counter and the result all work over the same rows.
    /// </summary>
    private readonly List<(Item Item, CheckBox Caixa, Control Linha)> _linhas = [];
    private readonly TextBlock _contagem = Ui.Secundario("", 12);
    /// <summary>
    /// Only Salvar sets this; Cancelar, Escape or the window's close button leave it false.
    /// </summary>
    private bool _ok;

    public JanelaSelecao(string titulo, string texto, IEnumerable<Item> itens, string vazio = "Nada para escolher.")
    {
        Title = titulo; Width = 520; Height = 620; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        this.Recurso(BackgroundProperty, "Painel");

        var lista = Ui.Coluna(4);
        foreach (var it in itens)
        {
            var cb = new CheckBox
            {
                IsChecked = it.Marcado,
                Content = Ui.Coluna(0, Ui.Texto(it.Texto, 13, FontWeight.SemiBold), it.Detalhe is null ? new Control() : Ui.Secundario(it.Detalhe, 11.5))
            };
            // Every change of state, including changes made by the bulk buttons, refreshes the
            // counter.
            cb.IsCheckedChanged += (_, _) => Contar();
            var linha = new Border { Child = cb, Padding = new(10, 4), CornerRadius = new(8) };
            linha.Recurso(Border.BackgroundProperty, "PainelAlt");
            _linhas.Add((it, cb, linha));
            lista.Children.Add(linha);
        }
        // With no items, the placeholder is shown, the buttons find nothing to change, and Salvar
        // yields an empty list.
        if (_linhas.Count == 0) lista.Children.Add(PainelUi.Vazio(vazio, Icones.Filtro));

        var busca = new TextBox { Watermark = "Buscar…", InnerLeftContent = Icones.Criar(Icones.Busca, 14) };
        ((Control)busca.InnerLeftContent!).Margin = new(8, 0, 0, 0);
        busca.TextChanged += (_, _) =>
        {
            // The search is trimmed and matched as a case-insensitive substring of Texto or
            // Detalhe under the current culture; for example, "ana" shows a row titled "Ana
            // Souza". Hidden rows keep their checked state, so they are still counted and
            // returned.
            var t = (busca.Text ?? "").Trim();
            foreach (var (it, _, linha) in _linhas)
                linha.IsVisible = t.Length == 0 || it.Texto.Contains(t, StringComparison.CurrentCultureIgnoreCase)
                                                || (it.Detalhe?.Contains(t, StringComparison.CurrentCultureIgnoreCase) ?? false);
        };

        // Marking affects only the rows visible under the current search, whereas unmarking clears
        // every row, hidden ones included.
        var marcar = Ui.Botao("Marcar visíveis", () => { foreach (var l in _linhas.Where(l => l.Linha.IsVisible)) l.Caixa.IsChecked = true; }, "fantasma");
        var desmarcar = Ui.Botao("Desmarcar todos", () => { foreach (var l in _linhas) l.Caixa.IsChecked = false; }, "fantasma");
        var ok = Ui.Botao("Salvar", () => { _ok = true; Close(); }, "primario");
        var acoes = Ui.Linha(8, Ui.Botao("Cancelar", Close), ok);
        acoes.HorizontalAlignment = HorizontalAlignment.Right;

        var rodape = Ui.Grade("*,Auto", "Auto");
        rodape.Children.Add(Ui.Em(_contagem, 0, 0));
        rodape.Children.Add(Ui.Em(acoes, 1, 0));

        var topo = Ui.Coluna(8, Ui.Titulo(titulo, 17), Ui.Secundario(texto, 12.5), busca, Ui.Linha(4, marcar, desmarcar));
        var raiz = new DockPanel { Margin = new(20) };
        DockPanel.SetDock(topo, Dock.Top);
        DockPanel.SetDock(rodape, Dock.Bottom);
        rodape.Margin = new(0, 10, 0, 0);
        topo.Margin = new(0, 0, 0, 10);
        raiz.Children.Add(topo);
        raiz.Children.Add(rodape);
        // Added last, the scroll area takes the space left between the top and footer docks.
        raiz.Children.Add(new ScrollViewer { Content = lista, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        Content = raiz;
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(); };
        // The initial count reflects the items' Marcado values before any user action.
        Contar();
    }

    private void Contar()
        => _contagem.Text = $"{_linhas.Count(l => l.Caixa.IsChecked == true)} marcado(s)";

    public async Task<List<int>?> Escolher(Window dono)
    {
        await ShowDialog(dono);
        // Ids come back in the original item order, or null when the dialog was not saved.
        return _ok ? _linhas.Where(l => l.Caixa.IsChecked == true).Select(l => l.Item.Id).ToList() : null;
    }
}

/// <summary>Edição dos valores por termo e por matrícula.</summary>
public static class DialogoPrecos
{
    /// <summary>
    /// A new object is built from the form, and atual is only read.
    /// </summary>
    public static async Task<PrecosPainel?> Editar(Window dono, PrecosPainel atual)
    {
        var f = new Formulario("Valores por termo e por matrícula",
            "Valem para as próximas cobranças e pagamentos. Pagamentos já feitos não mudam.", 560);

        f.Adicionar(PainelUi.Grupo("Registro Civil (por termo)"));
        var cliente = f.Valor("Cobrado do cliente", atual.ValorCliente);
        var revisor = f.Valor("Pago ao revisor", atual.ValorRevisor);
        var master = f.Valor("Pago ao master", atual.ValorMaster, 3);
        f.Juntar(3);
        var boleto = f.Valor("Custo do boleto", atual.CustoBoleto, 2, "Somado às despesas quando a cobrança é por boleto.");

        var cofre = f.Marcar("Cofre ativo no Registro Civil", atual.CofreAtivo, "Revisores veem o saldo e podem pedir saque.");

        f.Adicionar(PainelUi.Grupo("Registro de Imóveis (por matrícula)"));
        var riCliente = f.Valor("Cliente — normal", atual.RiValorCliente);
        var riDup = f.Valor("Cliente — duplicada", atual.RiValorClienteDuplicada);
        var riEsp = f.Valor("Cliente — especial", atual.RiValorClienteEspecial);
        f.Juntar(3);
        var riRev = f.Valor("Pago ao revisor", atual.RiValorRevisor);
        var riMaster = f.Valor("Pago ao master", atual.RiValorMaster);
        f.Juntar(2);
        var riCofre = f.Marcar("Cofre ativo no Registro de Imóveis", atual.RiCofreAtivo);

        // Only the fields listed here are checked by Validar.
        var campos = new[] { cliente, revisor, master, boleto, riCliente, riDup, riEsp, riRev, riMaster };
        // A NaN from LerValor marks text that could not be read as a number; zero is accepted, and
        // negatives are rejected.
        f.Validar = () => campos.Any(c => double.IsNaN(Formulario.LerValor(c)) || Formulario.LerValor(c) < 0)
            ? "Confira os valores: use números como 0,60 ou 12,50." : null;

        if (!await f.Mostrar(dono)) return null;
        return new PrecosPainel
        {
            ValorCliente = Formulario.LerValor(cliente), ValorRevisor = Formulario.LerValor(revisor), ValorMaster = Formulario.LerValor(master),
            ImpostoPct = atual.ImpostoPct, CustoBoleto = Formulario.LerValor(boleto), CofreAtivo = cofre.IsChecked == true,
            RiValorCliente = Formulario.LerValor(riCliente), RiValorClienteDuplicada = Formulario.LerValor(riDup), RiValorClienteEspecial = Formulario.LerValor(riEsp),
            RiValorRevisor = Formulario.LerValor(riRev), RiValorMaster = Formulario.LerValor(riMaster), RiCofreAtivo = riCofre.IsChecked == true
        };
    }
}
