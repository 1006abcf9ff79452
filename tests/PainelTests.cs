/*
 * Runs end-to-end tests of the office administrator panel, headless, against a local test server.
 * Its state, EstadoDoServidor, is shared with the test and guarded by EstadoDoServidor.Trava. Each
 * test goes through AbrirPainel: start the server, optionally seed its state under the lock, log
 * in as the master user, open the panel and wait until the local action queue is empty and synced.
 * Panel actions go into a local queue (PainelLocal) that is then sent to the server, so tests
 * click through dialogs found by title and then poll the server state with NoServidor. Generated
 * files are collected by Entregue.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using GalraRio.Nucleo;
using GalraRio.Telas.Painel;
using VenusServidor;
using Xunit;
using static GalraRio.Tests.Apoio;

namespace GalraRio.Tests;

/// <summary>
/// O painel do cartório (administradores) contra o stand-in do Vênus. Semente, cartório 1: Rita revisou
/// 1101 (A-12) e 1301 (C-3); Ana revisou 1201 (B-7); A-13 não tem revisor.
/// </summary>
public class PainelTests
{
    [AvaloniaFact]
    public async Task Revisor_no_cartorio_ve_acesso_restrito()
    {
        var servidor = await IniciarServidor();
        // The login is a revisor account, so the Painel button opens the locked screen instead of
        // the panel.
        var janela = await Entrar(servidor, "ana@venus.test", "ana123", "Vila");
        Clicar(Botao(janela, "Painel"));
        await Esperar(() => Mostra(janela, "Acesso restrito"), oQue: "cadeado");
        Assert.True(Mostra(janela, "O painel do cartório é só para administradores."));
        Quadro(janela, "painel-restrito");
        janela.Close();
    }

    [AvaloniaFact]
    public async Task F1_visao_geral_mostra_o_que_pede_acao_ferramentas_do_RI_e_leva_as_abas()
    {
        var (janela, tela) = await AbrirPainel();
        // From the seed: three revised terms not yet charged, at 0,60 each, make R$ 1,80. Revisors
        // are owed 0,25 per term, two terms for user 2 and one for user 3, so R$ 0,75.
        Assert.True(Mostra(tela, "3 termo(s) revisados ainda não cobrados · R$ 1,80"));
        Assert.True(Mostra(tela, "R$ 0,75 a pagar aos revisores (2 revisor(es))"));
        // A-13 is the only seeded book without a revisor.
        Assert.True(Mostra(tela, "1 livro(s) sem revisor atribuído"));
        Assert.True(Mostra(tela, "QUEM MAIS REVISOU"));
        Quadro(janela, "f1-geral");

        Clicar(Botao(tela, "Diagnóstico"));
        var d = await Janela("Diagnóstico do RI");
        Assert.True(Mostra(d, "4 livro(s) de Registro Civil e nenhum de Registro de Imóveis"));
        Assert.True(Mostra(d, "termos revisados rc: 3"));
        Clicar(Botao(d, "OK"));
        Clicar(Botao(tela, "Migrar registros antigos"));
        await Responder("Migração de livros antigos", "OK");

        // Atribuir jumps to the Livros tab already filtered to books with no revisor, which is why
        // A-12 is hidden.
        Clicar(Botao(tela, "Atribuir"));
        await Esperar(() => Mostra(tela, "Sem revisor atribuído (1)"), oQue: "aba Livros");
        Assert.True(Mostra(tela, "A-13"));
        Assert.False(Mostra(tela, "A-12"));
        // O chip clicado passa a ser o ativo.
        var todos = Botao(tela, "Todos (4)");
        Clicar(todos);
        Assert.True(Mostra(tela, "A-12"));
        Assert.Equal([todos], ((Panel)todos.Parent!).Children.Where(c => c.Classes.Contains("ativo")));
        Aba(tela, "Visão geral");
        Clicar(Botao(tela, "Ver revisores"));
        await Esperar(() => Mostra(tela, "Rita Revisora") && Todos<TextBox>(tela).Any(t => t.Watermark == "Buscar revisor ou livro…"));
        janela.Close();
    }

    [AvaloniaFact]
    public async Task F2_pagar_varios_livros_registra_o_lote_e_o_comprovante_vem_do_Venus()
    {
        var (janela, tela) = await AbrirPainel();
        // The first Pagar… belongs to user 2, whose two revised terms sit in two books, hence two
        // pre-checked boxes at 0,25 each.
        Clicar(Todos<Button>(tela).First(b => TextoDe(b) == "Pagar…"));
        var f = await Janela("Pagar Rita Revisora");
        Assert.Equal(2, Todos<CheckBox>(f).Count(c => c.IsChecked == true));
        Assert.True(Mostra(f, "R$ 0,50"));
        Clicar(Botao(f, "Registrar pagamento"));
        var ok = await Janela("Pagamento registrado");
        // The payment goes through the local queue, so the server may record the lot some time
        // after the dialog appears.
        await NoServidor(e => e.Lotes.Count == 1, "lote");
        Clicar(Botao(ok, "Gerar comprovante"));
        var pdf = await Entregue("pdf");
        Assert.Contains("Comprovante lote 1", pdf);
        lock (EstadoDoServidor.Trava)
        {
            var lote = EstadoDoServidor.Lotes.Single();
            // One lot of 2 terms in 2 books worth 0,50, created by user 1, the master; each
            // payment row covers one term at 0,25.
            Assert.Equal((2, 2, 0.50m, 1), (lote.QtdTermos, lote.QtdLivros, lote.ValorTotal, lote.CriadoPor));
            Assert.All(EstadoDoServidor.Pagamentos, p => Assert.Equal((2, 1, 0.25m, true), (p.UsuarioId, p.TermosPagos, p.ValorPago, p.Pago)));
        }
        Aba(tela, "Pagamentos");
        // The lot first shows locally and gets its server number #1 once the queue has been
        // synced.
        await Esperar(() => Mostra(tela, "#1"), oQue: "lote sincronizado");
        Assert.True(Mostra(tela, "Rita Revisora") && Mostra(tela, "R$ 0,50"));
        Quadro(janela, "f2-lote");
        janela.Close();
    }

    [AvaloniaFact]
    public async Task F2_pagar_um_livro_complemento_parcial_e_desfazer()
    {
        // Ana revisou o B-7 inteiro: "Pagar"; Rita tem o A-12 em 25%: "Pagar parcial".
        var (janela, tela) = await AbrirPainel(e => { Revisar(e, 1202, 3); Revisar(e, 1203, 3); });
        Aba(tela, "Revisores");
        // Expands every revisor card so the book rows and their buttons can be found.
        foreach (var b in Todos<Button>(tela).Where(b => ToolTip.GetTip(b) as string == "Mostrar ou esconder os livros").ToList()) Clicar(b);
        Clicar(Botao(Linha(tela, "B-7", "Pagar"), "Pagar"));
        await Formulario("Pagar B-7 — Ana Souza", "Pagar R$ 0,75");
        await Responder("Pagamento registrado", "Fechar");
        Clicar(Botao(Linha(tela, "A-12", "Pagar parcial"), "Pagar parcial"));
        await Formulario("Pagar A-12 — Rita Revisora", "Pagar R$ 0,25", ("Observação (opcional)", "Pix 1"));
        await Responder("Pagamento registrado", "Fechar");
        await NoServidor(e => e.Lotes.Count == 2, "dois lotes");

        // Rita revisa mais um termo do A-12: sobra um complemento.
        lock (EstadoDoServidor.Trava) Revisar(EstadoDoServidor, 1102, 2);
        Clicar(Todos<Button>(tela).First(b => ToolTip.GetTip(b) as string == "Sincronizar agora"));
        await Esperar(() => Todos<Button>(tela).Any(b => TextoDe(b) == "Complemento"), oQue: "complemento");
        Clicar(Botao(tela, "Complemento"));
        await Formulario("Pagar A-12 — Rita Revisora", "Pagar R$ 0,25");
        await Responder("Pagamento registrado", "Fechar");
        // Book 11 is A-12; its payment now covers both revised terms.
        await NoServidor(e => e.Pagamentos.Any(p => p.LivroId == 11 && p.TermosPagos == 2), "complemento pago");

        // O primeiro "desfazer" é o do B-7 da Ana (o cartão dela vem antes; livros pagos no fim).
        Clicar(Todos<Button>(tela).First(b => ToolTip.GetTip(b) as string == "Desfazer o pagamento deste livro"));
        await Responder("Desfazer pagamento", "Desfazer");
        // Book 12 is B-7; undoing resets it to unpaid with no terms.
        await NoServidor(e => e.Pagamentos.Single(p => p.LivroId == 12) is { Pago: false, TermosPagos: 0 }, "desfeito");
        lock (EstadoDoServidor.Trava)
        {
            var a12 = EstadoDoServidor.Pagamentos.Single(p => p.LivroId == 11);
            // A-12 keeps 2 terms for 0,50 and the note from its first payment; the undo removes no
            // lot, so the two payments plus the complement leave three.
            Assert.Equal((2, 0.50m, "Pix 1"), (a12.TermosPagos, a12.ValorPago, a12.Observacao));
            Assert.Equal(3, EstadoDoServidor.Lotes.Count);
        }
        await Esperar(() => Mostra(tela, "Pronto para pagar"), oQue: "B-7 de volta a pagar");
        Quadro(janela, "f2-livros");
        janela.Close();
    }

    [AvaloniaFact]
    public async Task F2_revisores_busca_planilha_extrato_atribuir_livros_e_aviso_por_voz()
    {
        var (janela, tela) = await AbrirPainel();
        Aba(tela, "Revisores");
        // The Masters filter hides both revisors; Com valor a pagar brings them back.
        Clicar(Botao(tela, "Masters"));
        Assert.False(Mostra(tela, "Rita Revisora") || Mostra(tela, "Ana Souza"));
        Clicar(Botao(tela, "Com valor a pagar"));
        Assert.True(Mostra(tela, "Rita Revisora") && Mostra(tela, "Ana Souza"));
        // Searching by part of an e-mail address hides the other revisor.
        Todos<TextBox>(tela).First(t => t.Watermark == "Buscar revisor ou livro…").Text = "revisor@venus";
        await Esperar(() => !Mostra(tela, "Ana Souza"), oQue: "busca pelo e-mail");
        Assert.True(Mostra(tela, "Rita Revisora"));
        Clicar(Botao(tela, "Planilha"));
        Assert.Contains("Rita Revisora", File.ReadAllText(await Entregue("csv")));
        var rita = Linha(tela, "Rita Revisora", "Pagar…");
        // Menu raises the flyout item's Click directly, so the PDF is produced without the flyout
        // ever opening.
        Menu(rita, "Extrato do revisor (PDF)");
        Assert.Contains("Extrato Rita Revisora", await Entregue("pdf"));

        Menu(rita, "Atribuir ou remover livros…");
        var sel = await Janela("Livros de Rita Revisora");
        // A-13 had no revisor, so checking it and saving makes user 2 its only one.
        Todos<CheckBox>(sel).First(c => Todos<TextBlock>(c).Any(t => (t.Text ?? "").StartsWith("A-13"))).IsChecked = true;
        Clicar(Botao(sel, "Salvar"));
        await NoServidor(e => e.AcharLivro(14)!.Revisores.SequenceEqual([2]), "A-13 para Rita");

        Menu(rita, "Enviar aviso por voz…");
        await Esperar(() => Mostra(tela, "Enviar mensagem falada"), oQue: "aba voz");
        // The second combo box is the recipient, preselected from the card whose menu was used.
        Assert.Equal("Rita Revisora", Todos<ComboBox>(tela).ElementAt(1).SelectedItem);
        Todos<TextBox>(tela).First(t => t.AcceptsReturn).Text = "Livro A-13 é seu.";
        Clicar(Botao(tela, "Enviar aviso"));
        await NoServidor(e => e.MensagensVoz.Any(m => m is { UsuarioId: 2, Mensagem: "Livro A-13 é seu.", Tipo: "mensagem_individual" }), "aviso");
        janela.Close();
    }

    [AvaloniaFact]
    public async Task F3_livros_filtros_revisores_do_livro_e_atribuicao_em_massa()
    {
        var (janela, tela) = await AbrirPainel();
        Aba(tela, "Livros");
        Clicar(Botao(tela, "Em revisão"));
        Assert.True(Mostra(tela, "B-7"));
        Assert.False(Mostra(tela, "A-13"));
        Clicar(Botao(tela, "Todos (4)"));
        Clicar(Botao(Linha(tela, "A-13", "Revisores…"), "Revisores…"));
        var sel = await Janela("Revisores de A-13");
        // Adds user 5 to A-13; the row then shows that revisor as a pill.
        Todos<CheckBox>(sel).First(c => Todos<TextBlock>(c).Any(t => t.Text == "Otávio Oficial")).IsChecked = true;
        Clicar(Botao(sel, "Salvar"));
        await Esperar(() => Todos<TextBlock>(Linha(tela, "A-13", "Revisores…")).Any(t => t.Text == "Otávio Oficial"), oQue: "pílula");
        await Quieto(janela);

        // Ticks the first check box in the A-12 and C-3 rows, the selection boxes the bulk buttons
        // act on.
        void Marcar()
        {
            foreach (var titulo in new[] { "A-12", "C-3" })
                Todos<CheckBox>(Linha(tela, titulo, "Revisores…")).First().IsChecked = true;
        }
        Marcar();
        Assert.True(Mostra(tela, "2 livro(s) selecionado(s)"));
        Clicar(Botao(tela, "Atribuir a…"));
        var f = await Janela("Atribuir livros");
        // Index 0 is user 3; C-3 had only user 2, so it becomes [2, 3].
        Todos<ComboBox>(f).First().SelectedIndex = 0; // Ana Souza
        Clicar(Botao(f, "Atribuir"));
        await NoServidor(e => e.AcharLivro(13)!.Revisores.SequenceEqual([2, 3]), "Ana no C-3");
        await Quieto(janela);
        Marcar(); // a aba pode ter sido redesenhada com os dados novos
        Clicar(Botao(tela, "Remover revisor…"));
        f = await Janela("Remover revisor");
        // Index 3 is user 2; removing it leaves A-12 and C-3 with user 3 only, while A-13, not
        // selected, keeps user 5.
        Todos<ComboBox>(f).First().SelectedIndex = 3; // Rita Revisora
        Clicar(Botao(f, "Remover"));
        await NoServidor(e => e.AcharLivro(11)!.Revisores.SequenceEqual([3]) && e.AcharLivro(13)!.Revisores.SequenceEqual([3])
                              && e.AcharLivro(14)!.Revisores.SequenceEqual([5]), "atribuições");
        Quadro(janela, "f3-livros");
        janela.Close();
    }

    [AvaloniaFact]
    public async Task F4_cobranca_com_pix_relatorio_recebida_desfeita_despesas_e_excluida()
    {
        var (janela, tela) = await AbrirPainel();
        Aba(tela, "Cobranças");
        await Esperar(() => Mostra(tela, "R$ 1,80 ainda não cobrados"), oQue: "aba cobranças");
        // O título fica ao lado do ícone, não por baixo dele.
        var titulo = Todos<TextBlock>(tela).First(t => t.Text == "R$ 1,80 ainda não cobrados");
        // Climbs from the title to the grid whose first child is the icon; the title's left edge
        // must lie at or past the icon's width.
        var selo = ((Grid)((Control)titulo.Parent!).Parent!).Children[0];
        Assert.True(titulo.TranslatePoint(default, selo)!.Value.X >= selo.Bounds.Width);
        Clicar(Botao(tela, "Gerar cobrança…"));
        // Despesas que não se leem como valor não passam.
        var nova = await Janela("Nova cobrança");
        // A negative amount is refused inside the dialog, which stays open, so Formulario below
        // fills that same window.
        Campo(nova, "Despesas desta cobrança").Text = "-5";
        Clicar(Botao(nova, "Gerar cobrança"));
        Assert.True(Mostra(nova, "Confira o valor das despesas."));
        // Two terms at 0,60 give R$ 1,20, with zero expenses.
        await Formulario("Nova cobrança", "Gerar cobrança", ("Termos do Registro Civil a cobrar", "2"), ("Despesas desta cobrança", "0,00"), ("Observação (opcional)", "NF 12"));
        var gerada = await Janela("Cobrança gerada");
        Assert.True(Mostra(gerada, "Cobrança de R$ 1,20 registrada"));
        Clicar(Botao(gerada, "Ver QR do Pix"));
        var pix = await Janela("Pagar com Pix");
        Assert.Single(Todos<QrVisual>(pix));
        Assert.StartsWith("000201", Todos<TextBox>(pix).First().Text);
        Quadro(pix, "f4-pix");
        Clicar(Botao(pix, "Fechar"));
        await NoServidor(e => e.Cobrancas.Count == 1, "cobrança");
        lock (EstadoDoServidor.Trava)
            Assert.Equal((2, 1.20m, "NF 12", "1101,1301"), (EstadoDoServidor.Cobrancas[0].TermosCobrados,
                EstadoDoServidor.Cobrancas[0].ValorTotal, EstadoDoServidor.Cobrancas[0].Observacao, string.Join(",", EstadoDoServidor.Cobrancas[0].Termos)));

        // Sem outra ação, a linha troca "na fila" pelo número do Vênus; os quatro botões cabem na linha.
        await Esperar(() => Mostra(tela, "#1"), oQue: "cobrança sincronizada");
        // One term is left uncharged: R$ 0,60.
        Assert.True(Mostra(tela, "R$ 0,60 ainda não cobrados"));
        var mais = Todos<Button>(tela).First(b => ToolTip.GetTip(b) as string == "Mais ações");
        var linha = (Control)mais.Parent!.Parent!;
        // The right edge of the Mais ações button, mapped into the row, must not pass the row's
        // width.
        Assert.True(mais.TranslatePoint(new Point(mais.Bounds.Width, 0), linha)!.Value.X <= linha.Bounds.Width);
        Clicar(Todos<Button>(tela).First(b => ToolTip.GetTip(b) as string == "Relatório da cobrança (PDF, com Pix)"));
        Assert.Contains("Cobrança 1", await Entregue("pdf"));
        // Recebida marks the charge Pago with the given note; its button then leaves the screen.
        Clicar(Botao(tela, "Recebida"));
        await Formulario("Recebimento da cobrança nº 1", "Recebida", ("Observação (opcional)", "Pix recebido"));
        await NoServidor(e => e.Cobrancas[0] is { Status: "Pago", Observacao: "Pix recebido" }, "recebida");
        await Esperar(() => !Todos<Button>(tela).Any(b => TextoDe(b) == "Recebida"), oQue: "recebida na tela");
        Menu(tela, "Desfazer recebimento");
        await Responder("Desfazer recebimento", "Desfazer");
        // Undoing reception goes back to Pendente and clears PagoEm.
        await NoServidor(e => e.Cobrancas[0] is { Status: "Pendente", PagoEm: null }, "desfeito");
        Menu(tela, "Editar despesas…");
        await Formulario("Despesas da cobrança nº 1", "Salvar", ("Despesas (impostos, taxas, boleto…)", "0,20"));
        // Net value is 1,20 − 0,20 = 1,00.
        await NoServidor(e => e.Cobrancas[0] is { OutrosCustos: 0.20m, ValorLiquido: 1.00m }, "despesas");
        Menu(tela, "Excluir cobrança…");
        await Responder("Excluir a cobrança nº 1", "Excluir");
        await NoServidor(e => e.Cobrancas.Count == 0, "excluída");
        // Deleting the charge frees its two terms, so the uncharged total returns to R$ 1,80.
        await Esperar(() => Mostra(tela, "R$ 1,80 ainda não cobrados"), oQue: "termos de volta");
        // The chip text is exactly Cobranças, with nothing added after the name.
        Assert.Equal("Cobranças", TextoDe(Todos<Button>(tela).First(b => b.Classes.Contains("chip") && TextoDe(b).StartsWith("Cobranças"))));
        janela.Close();
    }

    [AvaloniaFact]
    public async Task F5_F6_saques_aprovado_vira_lote_rejeitado_guarda_motivo_e_lotes_filtro_comprovante_exclusao()
    {
        // Two pending withdrawals: 0,50 for user 2 and 0,25 for user 3, together R$ 0,75.
        var (janela, tela) = await AbrirPainel(e =>
        {
            e.Saques.Add(new Saque { Id = 1, CartorioId = 1, UsuarioId = 2, Valor = 0.50m, ValorPorTermo = 0.25m, QtdTermos = 2,
                PixTipo = "email", PixChave = "rita@pix.test", CriadoEm = DateTime.Now.AddHours(-1) });
            e.Saques.Add(new Saque { Id = 2, CartorioId = 1, UsuarioId = 3, Valor = 0.25m, ValorPorTermo = 0.25m, QtdTermos = 1,
                PixTipo = "cpf", PixChave = "12345678900", CriadoEm = DateTime.Now });
        });
        Assert.True(Mostra(tela, "2 pedido(s) de saque aguardando aprovação · R$ 0,75"));
        Clicar(Botao(tela, "Ver saques"));
        await Esperar(() => Mostra(tela, "Pix (email): rita@pix.test"), oQue: "aba saques");
        Clicar(Botao(tela, "Copiar Pix"));
        await Esperar(() => Mostra(tela, "Chave Pix copiada."), oQue: "copiado");
        // Copiar Pix puts the key text on the window's clipboard.
        Assert.Equal("rita@pix.test", await janela.Clipboard!.GetTextAsync());
        Quadro(janela, "f6-saques");
        Clicar(Botao(tela, "Aprovar"));
        await Formulario("Aprovar saque de Rita Revisora", "Aprovar e registrar", ("Observação (opcional)", "Pix E1"));
        Clicar(Botao(tela, "Rejeitar…"));
        await Formulario("Rejeitar saque de Ana Souza", "Rejeitar", ("Motivo", "Chave errada"));
        await NoServidor(e => e.Saques.All(s => s.Status != "Pendente") && e.Lotes.Count == 1, "saques processados");
        lock (EstadoDoServidor.Trava)
        {
            var (s1, s2, lote) = (EstadoDoServidor.Saques[0], EstadoDoServidor.Saques[1], EstadoDoServidor.Lotes[0]);
            // Approval creates a lot and links it, keeping the note and the approving user 1;
            // rejection creates no lot and keeps the reason in ObservacaoMaster.
            Assert.Equal(("Aprovado", lote.Id, "Pix E1", 1), (s1.Status, s1.LoteId, s1.ObservacaoMaster, s1.AprovadoPor));
            Assert.Equal(("Rejeitado", (int?)null, "Chave errada"), (s2.Status, s2.LoteId, s2.ObservacaoMaster));
            Assert.Equal((2, 2, 0.50m), (lote.UsuarioId, lote.QtdTermos, lote.ValorTotal));
            // The approved withdrawal marks its 2 terms as paid.
            Assert.Equal(2, EstadoDoServidor.Pagamentos.Sum(p => p.TermosPagos));
        }

        Aba(tela, "Pagamentos");
        await Esperar(() => Mostra(tela, "#1"), oQue: "lote do saque");
        // The last combo box filters the lots by revisor.
        var combo = Todos<ComboBox>(tela).Last();
        combo.SelectedItem = "Rita Revisora";
        Clicar(Botao(Achar<TelaPainel>(janela), "Comprovante"));
        Assert.Contains("Comprovante lote 1", await Entregue("pdf"));
        Clicar(Todos<Button>(tela).First(b => ToolTip.GetTip(b) as string == "Excluir o registro do lote"));
        await Responder("Excluir o lote nº 1", "Excluir");
        // Deleting the lot record leaves the payments with their two paid terms.
        await NoServidor(e => e.Lotes.Count == 0 && e.Pagamentos.Sum(p => p.TermosPagos) == 2, "lote excluído, pagamentos ficam");
        janela.Close();
    }

    [AvaloniaFact]
    public async Task F7_despesas_lancar_excluir_e_uso_de_IA()
    {
        // Seeded AI usage: 11,40 in reais for 2,00 in dollars, shown with a rate of 11,40 / 2 =
        // 5,70.
        var (janela, tela) = await AbrirPainel(e => e.UsoIa.Add(new VenusServidor.UsoIa { CartorioId = 1, Provedor = "gemini", Modelo = "gemini-2.5-flash",
            Chamadas = 12, TokensInput = 9000, TokensOutput = 3000, CustoUsd = 2m, CustoBrl = 11.40m, Em = DateTime.Now }));
        Aba(tela, "Despesas");
        await Esperar(() => Mostra(tela, "gemini-2.5-flash"), oQue: "uso de IA");
        Assert.True(Mostra(tela, "R$ 11,40"));
        Assert.True(Mostra(tela, "US$ 2,00 · cotação 5,70"));
        Clicar(Botao(tela, "Nova despesa…"));
        var f = await Janela("Nova despesa operacional");
        // Index 1 is the category the server later stores as INFRAESTRUTURA.
        Todos<ComboBox>(f).First().SelectedIndex = 1;
        // O Vênus demora a responder: a pílula passa a "Enviando" e depois a "Sincronizado" enquanto o aviso fica os seus 5 s.
        Monitor.Enter(EstadoDoServidor.Trava);
        await Formulario("Nova despesa operacional", "Lançar", ("Descrição", "Servidor de dezembro"), ("Valor", "80,00"));
        await Esperar(() => Mostra(tela, "Enviando 1 ação(ões)…"), oQue: "pílula enviando");
        Monitor.Exit(EstadoDoServidor.Trava);
        await NoServidor(e => e.Despesas.Any(d => d is { Categoria: "INFRAESTRUTURA", Descricao: "Servidor de dezembro", Valor: 80m }), "despesa");
        // 80,00 plus the 11,40 of AI usage gives R$ 91,40.
        await Esperar(() => Mostra(tela, "R$ 91,40"), oQue: "total com a despesa");
        await Esperar(() => Mostra(tela, "Sincronizado às"), oQue: "pílula depois do envio");
        Assert.True(Mostra(tela, "✓ Despesa lançada."));
        // The second argument raises Esperar's limit so the notice has time to go after its 5 s on
        // screen.
        await Esperar(() => !Mostra(tela, "Despesa lançada."), 10, "aviso some");
        Quadro(janela, "f7-despesas");
        Clicar(Todos<Button>(tela).First(b => ToolTip.GetTip(b) as string == "Excluir"));
        await Responder("Excluir despesa", "Excluir");
        await NoServidor(e => e.Despesas.Count == 0, "despesa excluída");
        janela.Close();
    }

    [AvaloniaFact]
    public async Task F8_produtividade_grafico_tabela_pdf_e_planilha()
    {
        // Yesterday: two terms by user 2 and one by user 3; term 1302 is revised today, four terms
        // in all.
        var ontem = DateTime.Today.AddDays(-1);
        var (janela, tela) = await AbrirPainel(e =>
        {
            Revisar(e, 1101, 2, ontem); Revisar(e, 1301, 2, ontem); Revisar(e, 1302, 2, DateTime.Today); Revisar(e, 1201, 3, ontem);
        });
        Aba(tela, "Produtividade");
        await Esperar(() => Mostra(tela, "REVISÕES POR DIA (FINS DE SEMANA EM ROXO)"), oQue: "produtividade");
        Assert.True(Mostra(tela, "4 termos · 0 matrículas"));
        Assert.True(Mostra(tela, "75%"));
        Quadro(janela, "f8-produtividade");
        Clicar(Botao(tela, "PDF"));
        Assert.Contains("Produtividade", await Entregue("pdf"));
        Clicar(Botao(tela, "Planilha"));
        var csv = File.ReadAllText(await Entregue("csv"));
        Assert.Contains("Rita Revisora", csv);

        // O período muda de novo enquanto o Vênus segura a busca do anterior: vem a do último.
        var periodo = Todos<ComboBox>(tela).First();
        var solta = new TaskCompletionSource();
        // Porteiro intercepts requests: any produtividade query waits on solta before going on, so
        // the first period's fetch is held while the period changes again.
        Porteiro = async (ctx, proximo) => { if (ctx.Request.QueryString.Value!.Contains("acao=produtividade")) await solta.Task; await proximo(); };
        periodo.SelectedIndex = 1;   // este mês
        await Esperar(() => Mostra(tela, "Buscando a produtividade…"), oQue: "buscando");
        periodo.SelectedIndex = 4;   // este ano
        // Released only after the second change, so the held fetch for this month returns while
        // the year's fetch is also out.
        solta.SetResult();
        await Esperar(() => Mostra(tela, "REVISÕES POR DIA (FINS DE SEMANA EM ROXO)"), oQue: "produtividade do ano");
        janela.Close();
    }

    [AvaloniaFact]
    public async Task F9_avisos_por_voz_ligar_escolher_voz_e_enviar_a_todos()
    {
        var (janela, tela) = await AbrirPainel();
        Aba(tela, "Avisos por voz");
        await Esperar(() => Mostra(tela, "Os avisos estão desligados"), oQue: "aba voz");
        // Ticking the box writes voice_notifications_enabled = 1 to the office config on the
        // server.
        Achar<CheckBox>(tela, c => c.Content as string == "Avisos por voz ligados para os revisores").IsChecked = true;
        await NoServidor(e => e.Cartorios[0].Config["voice_notifications_enabled"] == "1", "voz ligada");
        await Quieto(janela);
        var combos = Todos<ComboBox>(tela).ToList();
        // Combo 1 is the recipient, defaulting to all revisors; combo 2 is the voice.
        Assert.Equal("Todos os revisores", combos[1].SelectedItem);
        combos[2].SelectedItem = "Tiago (pt-BR)";
        // The Lembrete button fills the message with the text checked on the server below.
        Clicar(Todos<Button>(tela).First(b => TextoDe(b).StartsWith("Lembrete")));
        Clicar(Botao(tela, "Enviar aviso"));
        // A null UsuarioId with type mensagem_geral is the broadcast form.
        await NoServidor(e => e.MensagensVoz.Any(m => m is { UsuarioId: null, VozId: "voz-tiago", Tipo: "mensagem_geral",
            Mensagem: "Lembrete: revise com atenção nomes e datas." }), "aviso geral");
        Assert.True(Mostra(tela, "Aviso na fila de envio."));
        janela.Close();
    }

    [AvaloniaFact]
    public async Task F0_cabecalho_fila_periodo_relatorios_precos_e_recebimento()
    {
        var (janela, tela) = await AbrirPainel();
        await Esperar(() => Mostra(tela, "Sincronizado às"), oQue: "sincronizado");
        Clicar(Todos<Button>(tela).First(b => ToolTip.GetTip(b) as string == "Sincronizar agora"));
        // The sync pill is a Border, not a Button, so it is reached from its text's logical
        // ancestors and clicked with raw mouse events at a point inside it.
        var pilula = Todos<TextBlock>(tela).First(t => (t.Text ?? "").StartsWith("Sincronizado às")).GetLogicalAncestors().OfType<Border>().First();
        var ponto = pilula.TranslatePoint(new Avalonia.Point(4, 4), janela)!.Value;
        janela.MouseDown(ponto, Avalonia.Input.MouseButton.Left);
        janela.MouseUp(ponto, Avalonia.Input.MouseButton.Left);
        var fila = await Janela("Sincronização do painel");
        Assert.True(Mostra(fila, "Nenhuma ação aguardando envio."));
        Clicar(Botao(fila, "Fechar"));

        var periodo = Todos<ComboBox>(tela).First();
        periodo.SelectedIndex = 1;
        await Esperar(() => Mostra(tela, $"período 01/{DateTime.Today:MM/yyyy}"), oQue: "este mês");
        periodo.SelectedIndex = 5;
        await Formulario("Período personalizado", "Cancelar");
        // Cancelling the custom period puts the selection back to the previous index.
        Assert.Equal(1, periodo.SelectedIndex);
        periodo.SelectedIndex = 5;
        await Formulario("Período personalizado", "Aplicar", ("De", "01/01/2025"), ("Até", "31/05/2025"));
        await Esperar(() => Mostra(tela, "período 01/01/2025 a 31/05/2025"), oQue: "personalizado");

        var relatorios = Botao(tela, "Relatórios");
        foreach (var (item, tipo, nome) in new[] {
                     ("Resumo financeiro do período (PDF)", "pdf", "Resumo financeiro"), ("Distribuição de livros e revisores (PDF)", "pdf", "Distribuição de livros"),
                     ("Produtividade dos revisores (PDF)", "pdf", "Produtividade"), ("Planilha: revisores e livros (CSV)", "csv", "Revisores e livros"),
                     ("Planilha: cobranças do período (CSV)", "csv", "Cobranças"), ("Planilha: pagamentos do período (CSV)", "csv", "Pagamentos aos revisores"),
                     ("Planilha: produtividade (CSV)", "csv", "Produtividade") })
        {
            Menu(relatorios, item);
            var arquivo = await Entregue(tipo);
            Assert.StartsWith(nome, Path.GetFileName(arquivo));
            // "–" é \226 no WinAnsi; um sinal que a fonte não tem sairia "?".
            if (nome == "Resumo financeiro") Assert.Contains(@"recebido \226 pago \226 despesas", TextoPdf(File.ReadAllBytes(arquivo)));
            Assert.True(new FileInfo(arquivo).Length > 0);
        }
        Menu(relatorios, "Abrir a pasta dos relatórios");
        Assert.True(Directory.Exists(Arquivos.Pasta));

        var config = Todos<Button>(tela).First(b => ToolTip.GetTip(b) as string == "Valores e dados de recebimento");
        Menu(config, "Configurar valores (preços)");
        await Formulario("Valores por termo e por matrícula", "Salvar", ("Pago ao revisor", "0,30"), ("Custo do boleto", "3,50"));
        // ImpostoPct keeps its 6,0 since the form changed only two fields.
        await NoServidor(e => e.Cartorios[0].Precos is { ValorRevisor: 0.30m, CustoBoleto: 3.50m, ImpostoPct: 6.0m }, "preços");
        Menu(config, "Dados de recebimento (Pix e banco)");
        await Formulario("Dados de recebimento", "Salvar", ("Razão social", "Cartório Vila Esperança"), ("Chave Pix", "pix@vila.test"));
        // Receiving data is stored in the local Config as soon as the form is saved.
        Assert.Equal(("Cartório Vila Esperança", "pix@vila.test"), (janela.Ctx.Config.Recebimento.RazaoSocial, janela.Ctx.Config.Recebimento.ChavePix));
        Aba(tela, "Revisores");
        // The Revisores tab shows the new 0,30 per term once synced.
        await Esperar(() => Mostra(tela, "valores: R$ 0,30/termo revisor"), oQue: "novo preço");
        janela.Close();
    }

    [AvaloniaFact]
    public async Task Acao_recusada_pelo_Venus_avisa_e_a_tela_volta_ao_servidor()
    {
        var (janela, tela) = await AbrirPainel();
        // Outro administrador cobra 2 dos 3 termos novos enquanto o painel está aberto.
        lock (EstadoDoServidor.Trava)
            EstadoDoServidor.Cobrancas.Add(new VenusServidor.Cobranca { Id = EstadoDoServidor.NovoId("cobranca"), CartorioId = 1,
                TermosCobrados = 2, ValorPorTermo = 0.60m, ValorTotal = 1.20m, CriadoPor = 1, CriadoEm = DateTime.Now, Termos = [1101, 1201] });
        Clicar(Botao(tela, "Gerar cobrança"));
        // Asks for all 3 terms; the dialog confirms locally before the queue sends the action and
        // the server refuses it.
        await Formulario("Nova cobrança", "Gerar cobrança", ("Termos do Registro Civil a cobrar", "3"));
        await Responder("Cobrança gerada", "Fechar");
        var recusa = await Janela("O Vênus recusou uma ação");
        Assert.True(Mostra(recusa, "Só há 1 termo(s) revisado(s) ainda não cobrado(s)."));
        Quadro(recusa, "recusa");
        Clicar(Botao(recusa, "OK"));
        // After the refusal the panel reloads from the server: one term left, R$ 0,60.
        await Esperar(() => Mostra(tela, "1 termo(s) revisados ainda não cobrados · R$ 0,60"), oQue: "tela do servidor");
        lock (EstadoDoServidor.Trava) Assert.Single(EstadoDoServidor.Cobrancas);
        // The refused action is kept in PainelLocal.Recusadas, and the server still holds only the
        // other administrator's charge.
        Assert.Single(janela.Ctx.PainelLocal.Recusadas);
        janela.Close();
    }

    [AvaloniaFact]
    public async Task Periodo_filtra_cobrancas_pagamentos_e_despesas_pela_data()
    {
        // Fourth day of the previous month: AddDays(1 − Day) gives the first of this month,
        // AddMonths(−1) the first of last month, AddDays(3) the fourth.
        var mesPassado = DateTime.Today.AddDays(1 - DateTime.Today.Day).AddMonths(-1).AddDays(3);
        var (janela, tela) = await AbrirPainel(e =>
        {
            // Charge 1 (paid, last month) covers 1101 and charge 2 (pending, now) covers 1201 and
            // 1301, so all three seeded terms are charged.
            e.Cobrancas.Add(new VenusServidor.Cobranca { Id = 1, CartorioId = 1, TermosCobrados = 1, ValorPorTermo = 0.60m, ValorTotal = 0.60m,
                ValorLiquido = 0.60m, Status = "Pago", CriadoPor = 1, CriadoEm = mesPassado, Termos = [1101] });
            e.Cobrancas.Add(new VenusServidor.Cobranca { Id = 2, CartorioId = 1, TermosCobrados = 2, ValorPorTermo = 0.60m, ValorTotal = 1.20m,
                ValorLiquido = 1.20m, CriadoPor = 1, CriadoEm = DateTime.Now, Termos = [1201, 1301] });
            e.Despesas.Add(new VenusServidor.Despesa { Id = 1, CartorioId = 1, Categoria = "SOFTWARE", Descricao = "Licença antiga", Valor = 9m, CriadoEm = mesPassado });
        });
        Aba(tela, "Cobranças");
        Assert.True(Mostra(tela, "Tudo o que foi revisado já foi cobrado"));
        Assert.True(Mostra(tela, "#1") && Mostra(tela, "#2"));
        var periodo = Todos<ComboBox>(tela).First();
        periodo.SelectedIndex = 2; // mês passado
        await Esperar(() => !Mostra(tela, "#2") && Mostra(tela, "#1"), oQue: "só a do mês passado");
        Assert.True(Mostra(tela, "1 paga(s)"));
        periodo.SelectedIndex = 1; // este mês
        await Esperar(() => Mostra(tela, "#2") && !Mostra(tela, "#1"), oQue: "só a deste mês");
        Assert.True(Mostra(tela, "1 pendente(s)") && Mostra(tela, "R$ 1,20"));
        Aba(tela, "Despesas");
        // The seeded expense is dated last month, outside this month's period, which is still
        // selected.
        Assert.True(Mostra(tela, "Nenhuma despesa lançada no período."));
        periodo.SelectedIndex = 0;
        await Esperar(() => Mostra(tela, "Licença antiga"), oQue: "todo o período");
        janela.Close();
    }

    [AvaloniaFact]
    public async Task F7_despesa_recusada_pela_sessao_fica_na_fila_e_vai_ao_sincronizar()
    {
        var (janela, tela) = await AbrirPainel();
        // Automatic sync is off, so the queued expense is only sent by the manual sync below.
        janela.Ctx.Sync.Automatico = false;
        List<Sessao> sessoes;
        // Copying then clearing the sessions makes the server reject the token on the next
        // request.
        lock (EstadoDoServidor.Trava) { sessoes = [.. EstadoDoServidor.Sessoes]; EstadoDoServidor.Sessoes.Clear(); }
        Aba(tela, "Despesas");
        Clicar(Botao(tela, "Nova despesa…"));
        Todos<ComboBox>(await Janela("Nova despesa operacional")).First().SelectedIndex = 1;
        await Formulario("Nova despesa operacional", "Lançar", ("Descrição", "Luz"), ("Valor", "10,00"));
        await Esperar(() => Mostra(tela, "Sua sessão no Vênus terminou. Entre novamente."), oQue: "sessão recusada");
        // With the sessions back, the action still in the queue is accepted on the next sync.
        lock (EstadoDoServidor.Trava) EstadoDoServidor.Sessoes.AddRange(sessoes);
        Clicar(Todos<Button>(tela).First(b => ToolTip.GetTip(b) as string == "Sincronizar agora"));
        await NoServidor(e => e.Despesas.Any(d => d.Descricao == "Luz"), "despesa enviada");
        janela.Close();
    }

    // ------------------------------------------------------------------ apoio

    private static async Task<(JanelaPrincipal, TelaPainel)> AbrirPainel(Action<Estado>? preparar = null)
    {
        var servidor = await IniciarServidor();
        // Seeding happens under Trava and before login, so the panel's first load already sees the
        // changes.
        if (preparar is not null) lock (EstadoDoServidor.Trava) preparar(EstadoDoServidor);
        var janela = await Entrar(servidor, "master@venus.test", "master123", "Vila");
        Clicar(Botao(janela, "Painel"));
        // REVISÃO (ACUMULADO) is text of the general view, the tab the panel opens on.
        await Esperar(() => Mostra(janela, "REVISÃO (ACUMULADO)"), oQue: "visão geral");
        await Quieto(janela);
        return (janela, Achar<TelaPainel>(janela));
    }

    /// <summary>Espera a fila ir e a busca voltar, e o relógio da tela redesenhar (a tela não muda mais sob o teste).</summary>
    private static async Task Quieto(JanelaPrincipal janela)
    {
        // Idle means no pending actions, no sync running and at least one sync done; the 500 ms
        // after that give the screen's clock time to redraw.
        await Esperar(() => janela.Ctx.PainelLocal.Situacao is { Pendentes: 0, Sincronizando: false, SincronizadoEm: not null }, oQue: "sincronização");
        var fim = DateTime.Now.AddMilliseconds(500);
        await Esperar(() => DateTime.Now > fim);
    }

    /// <summary>Um termo revisado por alguém (como a revisão deixa o termo no servidor).</summary>
    private static void Revisar(Estado e, int termo, int usuario, DateTime? em = null)
    {
        // AcharTermo must find the term; the tuple assignment sets status, revisor and time, with
        // now as the default.
        var t = e.AcharTermo(termo)!.Value.Termo;
        (t.Status, t.RevisadoPor, t.RevisadoEm) = ("Revisado", usuario, em ?? DateTime.Now);
    }

    private static Task NoServidor(Func<Estado, bool> condicao, string oQue) =>
        Esperar(() => { lock (EstadoDoServidor.Trava) return condicao(EstadoDoServidor); }, 30, oQue);

    private static void Aba(TelaPainel tela, string titulo) =>
        Clicar(Todos<Button>(tela).First(b => b.Classes.Contains("chip") && TextoDe(b).StartsWith(titulo)));

    private static async Task<Window> Janela(string titulo)
    {
        await Esperar(() => Abertas.Any(w => w.Title == titulo && w.IsVisible), oQue: titulo);
        // The last visible match is taken, in case an earlier window with the same title is still
        // listed.
        return Abertas.Last(w => w.Title == titulo && w.IsVisible);
    }

    private static async Task Responder(string titulo, string botao)
    {
        var w = await Janela(titulo);
        Clicar(Botao(w, botao));
        // Waits until the window is hidden so the next step does not find it again.
        await Esperar(() => !w.IsVisible);
    }

    /// <summary>A caixa de texto de um formulário do painel, pelo rótulo.</summary>
    private static TextBox Campo(Window f, string rotulo) =>
        ((StackPanel)Todos<TextBlock>(f).First(t => t.Text == rotulo).Parent!).Children.OfType<TextBox>().First();

    /// <summary>Preenche os campos (pelo rótulo) de um formulário do painel e aperta o botão.</summary>
    private static async Task Formulario(string titulo, string botao, params (string Rotulo, string Valor)[] campos)
    {
        var f = await Janela(titulo);
        foreach (var (rotulo, valor) in campos)
            Campo(f, rotulo).Text = valor;
        Clicar(Botao(f, botao));
        // The caller continues only once the dialog is hidden.
        await Esperar(() => !f.IsVisible, oQue: titulo + " fechar");
    }

    /// <summary>A menor parte da tela que tem o texto e o botão (o cartão de um revisor, a linha de um livro).</summary>
    private static Control Linha(ILogical raiz, string texto, string botao) =>
        Todos<TextBlock>(raiz).First(t => t.Text == texto && t.IsEffectivelyVisible).GetLogicalAncestors().OfType<Control>()
            .First(c => Todos<Button>(c).Any(b => TextoDe(b) == botao));

    /// <summary>Escolhe um item de um menu (flyout) de algum botão dentro de <paramref name="raiz"/>.</summary>
    private static void Menu(ILogical raiz, string item) =>
        (raiz is Button { Flyout: MenuFlyout m } ? m.Items : Todos<Button>(raiz).Select(b => b.Flyout).OfType<MenuFlyout>().SelectMany(x => x.Items))
            .OfType<MenuItem>().First(i => i.Header as string == item).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>O texto dos conteúdos de página (FlateDecode) de um PDF do gerador.</summary>
    internal static string TextoPdf(byte[] bytes)
    {
        // Matches each FlateDecode stream header, reads exactly Length bytes after it and inflates
        // them with ZLibStream; match indexes serve as byte offsets because Latin1 maps one byte
        // to one char.
        return string.Concat(System.Text.RegularExpressions.Regex.Matches(System.Text.Encoding.Latin1.GetString(bytes),
            @"/Length (\d+) /Filter /FlateDecode >>\nstream\n").Select(m =>
        {
            using var z = new System.IO.Compression.ZLibStream(new MemoryStream(bytes, m.Index + m.Length, int.Parse(m.Groups[1].Value)),
                System.IO.Compression.CompressionMode.Decompress);
            return new StreamReader(z, System.Text.Encoding.Latin1).ReadToEnd();
        }));
    }

    /// <summary>Fecha o "Relatório pronto"/"Planilha pronta" e devolve o arquivo salvo (uma cópia fica com os quadros).</summary>
    private static async Task<string> Entregue(string tipo)
    {
        var w = await Janela(tipo == "pdf" ? "Relatório pronto" : "Planilha pronta");
        // The file name is the first line of the text block that contains '.pdf' or '.csv'
        // followed by a newline.
        var nome = Todos<TextBlock>(w).Select(t => t.Text ?? "").First(t => t.Contains("." + tipo + "\n")).Split('\n')[0];
        Clicar(Botao(w, "Fechar"));
        await Esperar(() => !w.IsVisible);
        var arquivo = Path.Combine(Arquivos.Pasta, nome);
        Assert.True(File.Exists(arquivo));
        // The copy goes to quadros under Raiz, overwriting any earlier copy of the same name.
        File.Copy(arquivo, Path.Combine(Directory.CreateDirectory(Path.Combine(Raiz, "quadros")).FullName, nome), true);
        return arquivo;
    }
}
