/*
 * Builds the reviewers tab of the panel: a filter bar, three totals indicators and one collapsible
 * card per reviewer listing that reviewer's books with payment status and actions. AbaRevisores
 * builds every card once through CartaoRevisor and keeps them in a list. Filtering then only
 * switches each card's IsVisible, so changing the search or a chip rebuilds nothing. CartaoRevisor
 * draws each book with LinhaLivroRevisor and each labelled amount with Valor. The chosen chip is
 * kept in _filtros and open cards in _abertos, so rebuilding the tab restores both; payments, undo
 * and statements go to async methods of the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalraRio.Nucleo;

namespace GalraRio.Telas.Painel;

public sealed partial class TelaPainel : UserControl
{
    // ----------------------------------------------------------------- Revisores

    private Control AbaRevisores()
    {
        var raiz = Ui.Coluna(14);
        string filtro = _filtros.GetValueOrDefault("revisores","todos");
        var busca = new TextBox { Watermark="Buscar revisor ou livro…", Width=280, Text=_filtros.GetValueOrDefault("revisores_busca","") };
        var lista = Ui.Coluna(12);
        // Each entry keeps the reviewer, its financial summary and its card, so AplicarFiltro can
        // test amounts without recomputing Financeiro on every keystroke.
        var cartoes = new List<(RevisorPainel r, FinanceiroRevisor f, Control c)>();

        // Reviewers with the most reviewed terms come first, with name as the tie-breaker so the
        // order stays stable.
        foreach (var r in _painel.ListaRevisores
                     .OrderByDescending(r => r.TotalRevisados)
                     .ThenBy(r => r.Nome))
        {
            // The summary is computed once per reviewer with the panel's current prices.
            var f = r.Financeiro(_painel.Precos);
            var cartao = CartaoRevisor(r, f);
            cartoes.Add((r, f, cartao));
            lista.Children.Add(cartao);
        }

        // A card stays visible only if it passes both tests: the search text and the selected
        // chip. An empty query matches everyone; otherwise it is matched case-insensitively
        // against name, login e-mail, or any book title or number. Amounts must exceed 0.004 to
        // count as owed, so a leftover such as 0.003 from floating-point sums is treated as zero.
        void AplicarFiltro()
        {
            // Null text becomes empty, and trimming makes a query of only spaces match every card.
            string consulta = busca.Text?.Trim() ?? "";
            foreach (var (r, f, c) in cartoes)
            {
                bool ok =
                    (string.IsNullOrEmpty(consulta)
                        || r.Nome.Contains(consulta, StringComparison.CurrentCultureIgnoreCase)
                        || r.EmailLogin.Contains(consulta, StringComparison.CurrentCultureIgnoreCase)
                        || r.Livros.Any(l => l.Titulo.Contains(consulta, StringComparison.CurrentCultureIgnoreCase)
                                          || l.NumeroLivro.Contains(consulta, StringComparison.CurrentCultureIgnoreCase)))
                    && (filtro=="todos"
                        || (filtro=="pagar" && f.ValorPendente > 0.004)
                        || (filtro=="revisor" && !Papeis.EhMaster(r.Role))
                        || (filtro=="master" && Papeis.EhMaster(r.Role)));
                c.IsVisible = ok;
            }
        }

        // Filtering runs again on every text change.
        busca.TextChanged += (_,_) => AplicarFiltro();

        var chips = Ui.Linha(6);
        foreach (var (k,v) in new[]{("todos","Todos"),("pagar","Com valor a pagar"),("revisor","Revisores"),("master","Masters")})
        {
            string chave = k;
            // The lambda assigns the captured local filtro and stores it in _filtros, so rebuilding
            // the tab keeps it, and moves the "ativo" class added below to the chip clicked.
            Button? chip = null;
            // chip is declared before assignment so the click lambda can compare each child with
            // itself and keep the "ativo" class on this button only.
            chip = Ui.Botao(v, () => { filtro=chave; _filtros["revisores"]=chave; foreach (var c in chips.Children) c.Classes.Set("ativo", c == chip); AplicarFiltro(); }, "chip");
            // On build, the chip matching the saved filter starts highlighted.
            if (chave==filtro) chip.Classes.Add("ativo");
            chips.Children.Add(chip);
        }

        // Chips take the stretching first column, and the search box with the export button sits
        // in the Auto column on the right.
        var barra = Ui.Grade("*,Auto", "Auto");
        barra.Children.Add(Ui.Em(chips, 0, 0, 1));
        // Exports a CSV of reviewers and their books, built by CsvPainel.Revisores from the whole
        // panel rather than from the visible cards.
        barra.Children.Add(Ui.Em(Ui.Linha(8, busca, Ui.BotaoIcone(Icones.Arquivo,
            "Planilha", async () => await Arquivos.EntregarAsync(_janela, "Revisores e livros", CsvPainel.Revisores(_painel), "csv"), null, "Exportar revisores e livros (CSV)")),
            1, 0, 1));
        raiz.Children.Add(barra);

        // Tab totals come from _painel.CustoRevisores, separately from the per-card summaries.
        var (custo, pago, pagar) = _painel.CustoRevisores();
        // The "A pagar" hint counts reviewers whose pending value passes the same 0.004 threshold,
        // recomputing Financeiro for each one.
        raiz.Children.Add(Indicadores(
            PainelUi.Indicador("Custo total", M(custo), Rosa, $"valores: {M(_painel.Precos.ValorRevisor)}/termo revisor · {M(_painel.Precos.ValorMaster)}/termo master"),
            PainelUi.Indicador("Pago", M(pago), Tema.CorSucesso, $"{_lotes.Count} lote(s) registrados"),
            PainelUi.Indicador("A pagar", M(pagar), Tema.CorAviso, $"{_painel.ListaRevisores.Count(r=>r.Financeiro(_painel.Precos).ValorPendente > 0.004)} revisor(es)")));

        // The empty-state message appears only when there are no reviewers at all, not when a
        // filter hides every card.
        if (cartoes.Count==0)
            lista.Children.Add(PainelUi.Vazio("Nenhum revisor com livros atribuídos. Atribua livros na aba Livros.",
                Icones.Painel));
        raiz.Children.Add(lista);
        // Applied once before returning, so a restored search text or chip already hides cards on
        // first display.
        AplicarFiltro();
        return raiz;
    }

    private Control CartaoRevisor(RevisorPainel r, FinanceiroRevisor f)
    {
        // Expansion state is looked up by reviewer Id, so a card opened before a rebuild opens
        // again.
        bool aberto = _abertos.Contains(r.Id);
        var livros = Ui.Coluna(6);
        livros.IsVisible = aberto;

        var iconeSetas = Icones.Criar(aberto ? Icones.Cima : Icones.Baixo, 14, espessura:2);
        var alternar = new Button { Content = iconeSetas, Padding = new Thickness(8,6) };
        alternar.Classes.Add("fantasma");
        ToolTip.SetTip(alternar, "Mostrar ou esconder os livros");

        // PctRevisado is a percentage, so the mean is scaled to 0..1; books at 50 and 100 give
        // 0.75. With no books it is 0, because Average throws on an empty sequence.
        double progMedio = r.Livros.Count == 0 ? 0 : r.Livros.Average(l=>l.PctRevisado)/100.0;

        var identidade = Ui.Coluna(3);
        identidade.Children.Add(Ui.Linha(8,
            Ui.Texto(r.Nome, 15, FontWeight.SemiBold),
            Ui.Pilula(Papeis.Nome(r.Role), PainelUi.CorPapel(r.Role))));
        // The land-registry segment is added only when the reviewer has matrículas.
        identidade.Children.Add(Ui.Secundario(
            $"{r.Livros.Count} livro(s) · {N(r.TotalRevisados)} termos revisados"
            + (r.RiMatriculas>0 ? " · "+N(r.RiMatriculas)+" matrícula(s) RI" : "")
            + " · "+M(f.Preco)+"/termo"));

        var resumo = Ui.Linha(18,
            Valor("Pago", M(f.ValorPago), Tema.CorSucesso),
            Valor("A pagar", M(f.ValorPendente), f.ValorPendente>0.004 ? Tema.CorAviso : Tema.CorNeutra));

        var pagar = Ui.BotaoIcone(Icones.Check, "Pagar…",
            async ()=>await NovoPagamentoAsync(r),
            "sucesso", "Pagar vários livros de uma vez (gera comprovante)");
        // Paying stays disabled unless more than 0.004 is pending.
        pagar.IsEnabled = f.ValorPendente > 0.004;

        // The click action is empty; the Flyout attached below opens the menu.
        var mais = Ui.BotaoIcone(Icones.Pontos, null,
            () => { }, null, "Mais ações");
        var menuAcoes = new MenuFlyout();
        menuAcoes.Items.Add(Item("Extrato do revisor (PDF)", async () => await ExtratoAsync(r)));
        menuAcoes.Items.Add(Item("Atribuir ou remover livros…", async () => await LivrosDoRevisorAsync(r.Id, r.Nome)));
        // The reviewer Id is stored in _filtros["voz_user"] before navigating, so the "voz" tab
        // can pick it up.
        menuAcoes.Items.Add(Item("Enviar aviso por voz…", async () => { _filtros["voz_user"]=r.Id.ToString(); await IrParaAsync("voz"); }));
        mais.Flyout = menuAcoes;

        // Six columns: avatar, identity (stretching), amounts, pay, more actions and the expand
        // toggle.
        var cabecalho = Ui.Grade("Auto,*,Auto,Auto,Auto,Auto", "Auto");
        cabecalho.Children.Add(Ui.Em(PainelUi.Avatar(r.Iniciais, PainelUi.CorPapel(r.Role), 42), 0, 0, 1));
        cabecalho.Children.Add(Ui.Em(identidade, 1, 0, 1));
        cabecalho.Children.Add(Ui.Em(resumo, 2, 0, 1));
        cabecalho.Children.Add(Ui.Em(pagar, 3, 0, 1));
        cabecalho.Children.Add(Ui.Em(mais, 4, 0, 1));
        cabecalho.Children.Add(Ui.Em(alternar, 5, 0, 1));
        Ui.Espacar(cabecalho, 12);

        livros.Margin = new Thickness(0,12,0,0);
        // The header and every book row share this column spec so their cells line up; the last
        // Auto column holds the 150-wide actions area.
        const string gradeLivros = "2.2*,1.6*,1.4*,*,*,*,1.3*,Auto";
        livros.Children.Add(PainelUi.Linha(gradeLivros,
            PainelUi.CabecalhoCelula("Livro"),
            PainelUi.CabecalhoCelula("Situação"),
            PainelUi.CabecalhoCelula("Livro revisado"),
            PainelUi.CabecalhoCelula("Por ele", true),
            PainelUi.CabecalhoCelula("Pagos", true),
            PainelUi.CabecalhoCelula("A pagar", true),
            PainelUi.CabecalhoCelula("Valor", true),
            new Border { Width=150 }));

        // Unpaid books come first, since false sorts before true, then by type, then by number
        // using a case-sensitive comparer for Br.
        foreach (var l in r.Livros.OrderBy(l=>l.Situacao==SituacaoPagamento.Pago).ThenBy(l=>l.TipoLivro).ThenBy(l=>l.NumeroLivro, StringComparer.Create(Br,false)))
            livros.Children.Add(LinhaLivroRevisor(r, f, l, gradeLivros));

        if (r.Livros.Count==0)
            livros.Children.Add(Ui.Secundario("Sem livros atribuídos."));

        // Shows count × price = value for land-registry matrículas, with their own paid and
        // pending amounts.
        if (f.RiMatriculas>0)
        {
            livros.Children.Add(PainelUi.ItemLista(PainelUi.Linha("*,Auto",
                Ui.Texto($"Registro de Imóveis: {N(f.RiMatriculas)} matrícula(s) × {M(f.RiPreco)} = {M(f.RiValor)}",
                    12.5, FontWeight.SemiBold, quebra:TextWrapping.Wrap),
                Ui.Linha(14,
                    Valor("Pago", M(f.RiValorPago), Tema.CorSucesso),
                    Valor("A pagar", M(f.RiValorPendente), f.RiValorPendente>0.004 ? Tema.CorAviso : Tema.CorNeutra))), Roxo));
        }

        livros.Children.Add(PainelUi.Barra(progMedio, Tema.CorMarca,
            $"média de revisão dos livros: {progMedio*100:0}%"));

        // The toggle flips the book list, keeps _abertos in step and replaces the arrow icon to
        // match.
        alternar.Click += (_,_) =>
        {
            livros.IsVisible = !livros.IsVisible;
            if (livros.IsVisible) _abertos.Add(r.Id); else _abertos.Remove(r.Id);
            alternar.Content = Icones.Criar(livros.IsVisible ? Icones.Cima : Icones.Baixo, 14, espessura:2);
        };

        var conteudo = Ui.Coluna(0);
        conteudo.Children.Add(cabecalho);
        conteudo.Children.Add(livros);
        return Ui.Cartao(conteudo, 14);
    }

    /// <summary>
    /// Stacks a small label over a bold coloured amount that does not wrap, centred vertically
    /// within its row.
    /// </summary>
    private static Control Valor(string rotulo, string valor, Color cor)
    {
        var s = Ui.Coluna(0,
            Ui.Secundario(rotulo, 10.5),
            Ui.Texto(valor, 14.5, FontWeight.Bold, new SolidColorBrush(cor), TextWrapping.NoWrap));
        s.VerticalAlignment = VerticalAlignment.Center;
        return s;
    }

    private Control LinhaLivroRevisor(RevisorPainel r, FinanceiroRevisor f, LivroDoRevisor l, string colunas)
    {
        // Any status not listed falls back to "Sem revisão"; a paid book shows its payment date as
        // dd/MM when one is set.
        var (rotuloSit, corSit) = l.Situacao switch
        {
            SituacaoPagamento.Pago => ("Pago" + (l.PagoEm.HasValue ? $" em {l.PagoEm:dd/MM}" : ""), Tema.CorSucesso),
            SituacaoPagamento.Complemento => ("Complemento", Tema.CorAviso),
            SituacaoPagamento.Total => ("Pronto para pagar", Tema.CorMarca),
            SituacaoPagamento.Parcial => ("Em revisão", Tema.CorInfo),
            _ => ("Sem revisão", Tema.CorNeutra)
        };

        var acoes = Ui.Linha(4);
        acoes.Width = 150; acoes.HorizontalAlignment = HorizontalAlignment.Right;
        // The pay button appears only when terms are owed; its label follows the status, and only
        // Total gets the "sucesso" style.
        if (l.TermosAPagar > 0)
        {
            var pagarLivro = Ui.Botao(
                l.Situacao==SituacaoPagamento.Total ? "Pagar"
                : l.Situacao==SituacaoPagamento.Complemento ? "Complemento" : "Pagar parcial",
                async ()=>await PagarLivroAsync(r, f, l),
                l.Situacao==SituacaoPagamento.Total ? "sucesso" : null);
            pagarLivro.Padding = new Thickness(10,4);
            acoes.Children.Add(pagarLivro);
        }
        // Undo appears whenever some terms are paid, so a book can show both buttons at once.
        if (l.TermosPagos > 0)
        {
            var desfazer = Ui.BotaoIcone(Icones.Desfazer, null,
                async ()=>await DesfazerLivroAsync(r, l), "fantasma", "Desfazer o pagamento deste livro");
            acoes.Children.Add(desfazer);
        }

        var colunaLivro = Ui.Coluna(0,
            PainelUi.Celula(l.Titulo, false, true),
            Ui.Secundario(l.Ano.HasValue ? $"{PainelUi.TipoCurto(l.TipoLivro,l.TipoCasamento)} · {l.Ano}"
                                         : PainelUi.TipoCurto(l.TipoLivro,l.TipoCasamento), 11));
        // With terms owed, the value is TermosAPagar × the reviewer's price, for example 40 × 0.50
        // = 20.00, with any amount already paid below it; otherwise it shows the paid amount.
        var porLivro = l.TermosAPagar > 0
            ? Ui.Coluna(0, PainelUi.Celula(M(l.TermosAPagar*f.Preco), true, true, Tema.CorAviso, 12.5),
                Ui.Secundario(l.ValorPago>0 ? "pago "+M(l.ValorPago) : "a pagar", 10.5))
            : Ui.Coluna(0, PainelUi.Celula(M(l.ValorPago), true, true, l.ValorPago>0 ? Tema.CorSucesso : Tema.CorNeutra, 12.5),
                Ui.Secundario("pago", 10.5));
        // Right-aligns both text lines to match the right-aligned numeric headers.
        foreach (var tb in porLivro.Children.OfType<TextBlock>()) tb.TextAlignment = TextAlignment.Right;

        var linha = PainelUi.Linha(colunas,
            colunaLivro, Ui.Pilula(rotuloSit, corSit),
            PainelUi.Barra(l.PctRevisado/100.0, l.PctRevisado>=100?Tema.CorSucesso:Tema.CorMarca, $"{l.PctRevisado}%"),
            PainelUi.Celula(N(l.RevisadosRevisor), true),
            PainelUi.Celula(N(l.TermosPagos), true),
            PainelUi.Celula(N(l.TermosAPagar), true, l.TermosAPagar>0, l.TermosAPagar>0?Tema.CorAviso:null),
            porLivro,
            acoes);
        // A book's observation, if any, becomes a tooltip on the whole row.
        if (!string.IsNullOrEmpty(l.Observacao)) ToolTip.SetTip(linha, "Observação: "+l.Observacao);
        var fundo = new Border { Child=linha, Padding=new Thickness(8,6), CornerRadius=new CornerRadius(8) };
        // The row background comes from the "PainelAlt" resource.
        fundo.Recurso(Border.BackgroundProperty, "PainelAlt");
        return fundo;
    }
}
