/*
 * Headless Avalonia UI tests drive the desktop client against a test server whose shared state
 * (EstadoDoServidor) is read and changed only under its Trava lock. The tests cover AI extraction
 * run by the app, extraction run as a server job, mapping a single-PDF book before extracting it,
 * and the extraction choice made while registering a new book. Each test starts a fresh server and
 * sets MsPorTermoIa to slow down or speed up per-term AI work, so that in-progress states can be
 * observed before runs finish. It then signs in and clicks through windows with helpers that find
 * controls by their visible text. Assertions check both what the UI shows and the server's terms,
 * jobs (Trabalhos) and usage records (UsoIa). The private helpers at the end find cards, radio
 * buttons, labelled fields and menu items, and replace the system file picker with a DispatchProxy
 * that returns a generated one-page PDF.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using GalraRio.Nucleo;
using GalraRio.Telas;
using GalraRio.Telas.Extracao;
using Xunit;
using static GalraRio.Tests.Apoio;

namespace GalraRio.Tests;

/// <summary>Extração com IA: no app, no servidor, o mapeamento do PDF único e a escolha no cadastro.</summary>
public class ExtracaoTests
{
    /// <summary>
    /// AvaloniaFact runs the test on the headless Avalonia UI thread, so controls can be created,
    /// clicked and read directly.
    /// </summary>
    [AvaloniaFact]
    public async Task E1_extrai_pelo_app_por_modo_e_o_cartao_acompanha()
    {
        var servidor = await IniciarServidor();
        var estado = EstadoDoServidor;
        // Five seconds per term keeps the app run in progress long enough to see "0 de 1", close
        // the dialog and reopen it before the single term finishes.
        lock (estado.Trava) estado.MsPorTermoIa = 5000;
        var janela = await Entrar(servidor, "ana@venus.test", "ana123", "Vila");
        await Tipo(janela, "Nascimento", "Livro A-12");
        // The card counts two terms. The later steps show these are 1103, which is pending, and
        // 1104, which already holds an error.
        Assert.True(Mostra(Cartao(janela, "Livro A-12"), "2 termo(s) a extrair"));

        var dlg = await AbrirExtracao(janela, "Livro A-12");
        // In this cartório ana is not an administrator, so the server mode is disabled and a
        // notice explains why.
        Assert.False(Radio(dlg, "No servidor").IsEnabled);
        Assert.True(Mostra(dlg, "Só administradores podem processar no servidor."));
        // Index 0 is the pending-only option, so term 1104 with its error must stay untouched by
        // this run.
        Campo<ComboBox>(dlg, "O que processar").SelectedIndex = 0;   // Só os pendentes (1)
        // A second click while the first start is still fetching the terms is refused.
        Clicar(Botao(dlg, "Iniciar"));
        Clicar(Botao(dlg, "Iniciar"));
        // The refusal names the app as the runner, and Responder waits for that text before
        // clicking OK.
        await Responder("Este livro já está sendo extraído pelo app.", "OK");
        await Esperar(() => Mostra(dlg, "Extraindo pelo app: 0 de 1 termo(s)"), oQue: "andamento no app");
        // The server marks the term Processando as soon as the app claims it, well before the
        // five-second AI delay ends.
        lock (estado.Trava) Assert.Equal("Processando", estado.AcharTermo(1103)!.Value.Termo.Status);

        // A janela fecha e a extração segue; o cartão mostra o andamento e a janela o retoma.
        dlg.Close();
        // With the dialog closed, the card's pill carries the progress in its own "Extraindo pelo
        // app · x de y" form.
        await Esperar(() => Mostra(Cartao(janela, "Livro A-12"), "Extraindo pelo app · 0 de 1"), oQue: "pílula do app");
        Quadro(janela, "e1-app-cartao");
        // Passing the progress text makes AbrirExtracao wait for the running view instead of the
        // default form text "O que processar".
        dlg = await AbrirExtracao(janela, "Livro A-12", "Extraindo pelo app: 0 de 1 termo(s)");
        await Esperar(() => Mostra(dlg, "Extração concluída"), oQue: "fim no app");
        Assert.True(Mostra(dlg, "1 de 1 termo(s) extraído(s)."));
        Quadro(dlg, "e1-app-fim");
        lock (estado.Trava)
        {
            var t = estado.AcharTermo(1103)!.Value.Termo;
            Assert.Equal("Extraido", t.Status);
            // The raw text must begin with the sentence the test server's AI returns for this
            // term's page.
            Assert.StartsWith("Termo 4503, folha 1, do livro nascimento 12, página 2", t.TextoBruto);
            Assert.Empty(t.Campos);   // nada inventado
            // Pendentes only: the term with an error was not sent.
            Assert.Equal(("Erro", "A IA não conseguiu ler a imagem (resposta vazia)."), (estado.AcharTermo(1104)!.Value.Termo.Status, estado.AcharTermo(1104)!.Value.Termo.ErroMensagem));
            // Exactly one usage record exists because one term was sent. It is tied to cartório 1
            // and records one call.
            var uso = Assert.Single(estado.UsoIa);
            Assert.Equal((1, "gemini", "gemini-2.5-flash", 1), (uso.CartorioId, uso.Provedor, uso.Modelo, uso.Chamadas));
            // A BRL cost greater than the USD cost means the conversion applied a rate above one.
            Assert.True(uso.CustoUsd > 0 && uso.CustoBrl > uso.CustoUsd);
        }

        // De novo, só os com erro.
        lock (estado.Trava) estado.MsPorTermoIa = 50;
        // After a finished run, "Processar de novo…" brings the form back with freshly recounted
        // options.
        Clicar(Botao(dlg, "Processar de novo…"));
        await Esperar(() => Mostra(dlg, "O que processar"), oQue: "formulário");
        // The counts now read 0 pending and 1 with an error. For this user the list holds three
        // options, without the reprocess-all option selected at index 3 elsewhere.
        Assert.Equal(new object[] { "Só os pendentes (0)", "Pendentes e os com erro (1)", "Só os com erro (1)" },
            Campo<ComboBox>(dlg, "O que processar").Items.Cast<object>());
        // Index 2 sends only the terms with errors, so only 1104 is processed.
        Campo<ComboBox>(dlg, "O que processar").SelectedIndex = 2;
        Clicar(Botao(dlg, "Iniciar"));
        await Esperar(() => Mostra(dlg, "Extração concluída"), oQue: "fim dos erros");
        // A successful extraction clears ErroMensagem to null as well as changing the status.
        lock (estado.Trava) Assert.Equal(("Extraido", null), (estado.AcharTermo(1104)!.Value.Termo.Status, estado.AcharTermo(1104)!.Value.Termo.ErroMensagem));
        Clicar(Botao(dlg, "Processar de novo…"));
        await Esperar(() => Mostra(dlg, "O que processar"), oQue: "formulário vazio");
        // With every option counting zero, Iniciar stays disabled.
        Assert.False(Botao(dlg, "Iniciar").IsEnabled);
        dlg.Close();
        // The card drops its "a extrair" text once no pending or error term remains.
        await Esperar(() => !Mostra(Cartao(janela, "Livro A-12"), "a extrair"), oQue: "cartão sem pendências");
        janela.Close();
    }

    [AvaloniaFact]
    public async Task E1_extrai_no_servidor_acompanha_cancela_e_reprocessa()
    {
        var servidor = await IniciarServidor();
        var estado = EstadoDoServidor;
        // At 600,000 ms per term the server job effectively stays at 0% until the test lowers the
        // delay.
        lock (estado.Trava) estado.MsPorTermoIa = 600_000;
        // In Serra, ana may run server jobs, which this test relies on.
        var janela = await Entrar(servidor, "ana@venus.test", "ana123", "Serra");
        await Tipo(janela, "Casamento", "Livro B-2");

        var dlg = await AbrirExtracao(janela, "Livro B-2");
        Radio(dlg, "No servidor").IsChecked = true;
        Assert.False(Campo<ComboBox>(dlg, "Provedor").IsEnabled);
        Clicar(Botao(dlg, "Iniciar"));
        // Server progress is shown with a percentage, unlike the app's "x de y termo(s)" text.
        await Esperar(() => Mostra(dlg, "Extração no servidor: 0 de 1 (0%)"), oQue: "trabalho no servidor");
        Quadro(dlg, "e1-servidor");
        // The test waits until term 2203 is actually in flight, so the cancellation must deal with
        // a term being processed.
        await Esperar(() => { lock (estado.Trava) return estado.AcharTermo(2203)!.Value.Termo.Status == "Processando"; }, oQue: "termo em processamento");
        Assert.Equal("gemini", janela.Ctx.Config.ExtracaoPadrao.Provedor);

        // Fechar a janela não para o trabalho; o cartão o acompanha.
        dlg.Close();
        await Esperar(() => Mostra(Cartao(janela, "Livro B-2"), "Extraindo no servidor · 0%"), oQue: "pílula do servidor");
        Quadro(janela, "e1-servidor-cartao");

        dlg = await AbrirExtracao(janela, "Livro B-2", "Extração no servidor");
        Clicar(Botao(dlg, "Cancelar no servidor"));
        // The confirmation warns that completed work is kept, and the test confirms with "Cancelar
        // processamento".
        await Responder("O que já foi processado fica no Vênus.", "Cancelar processamento");
        await Esperar(() => Mostra(dlg, "Situação: Cancelado"), oQue: "cancelado");
        lock (estado.Trava)
        {
            var job = Assert.Single(estado.Trabalhos);
            // One job exists, for book 22, of type extracao, now Cancelado.
            Assert.Equal(("Cancelado", 22, "extracao"), (job.Status, job.LivroId, job.Tipo));
            // Cancelling returns the in-flight term to Pendente rather than marking it Erro.
            Assert.Equal("Pendente", estado.AcharTermo(2203)!.Value.Termo.Status);
            // The delay is lowered inside the same lock so the next job finishes quickly.
            estado.MsPorTermoIa = 50;
        }

        Clicar(Botao(dlg, "Processar de novo…"));
        // Server mode is selected explicitly for the new run before picking the option.
        Radio(dlg, "No servidor").IsChecked = true;
        Campo<ComboBox>(dlg, "O que processar").SelectedIndex = 3;   // Reprocessar tudo (2)
        Clicar(Botao(dlg, "Iniciar"));
        // Reprocessing everything asks for confirmation and states the count, here 2.
        await Responder("2 termo(s) serão processados de novo.", "Reprocessar");
        await Esperar(() => Mostra(dlg, "Extração no servidor: 2 de 2 (100%)") && Mostra(dlg, "Situação: Concluido"), oQue: "fim no servidor");
        lock (estado.Trava)
        {
            // Book 22 has three terms. The Revisado one is left alone, which is why "Reprocessar
            // tudo" counted 2.
            Assert.Equal(new[] { "Revisado", "Extraido", "Extraido" }, estado.AcharLivro(22)!.Termos.Select(t => t.Status));
            // Only the two terms finished in the second job produced usage for cartório 2. The
            // cancelled in-flight term added none.
            Assert.Equal(2, estado.UsoIa.Count(u => u.CartorioId == 2));
            Assert.Equal("Concluido", estado.Trabalhos.Last().Status);
        }
        dlg.Close();
        await Tipo(janela, "Nascimento", "Livro A-");   // o tipo escolhido fica para a próxima tela
        janela.Close();
    }

    [AvaloniaFact]
    public async Task E2_mapeia_o_pdf_unico_no_servidor_e_extrai_depois()
    {
        var servidor = await IniciarServidor();
        var estado = EstadoDoServidor;
        lock (estado.Trava)
        {
            // O PDF de 3 páginas já está no Vênus; a página 3 ficou sem imagem.
            var l = estado.AcharLivro(24)!;
            (l.PdfUnico, l.TotalPaginas) = (true, 3);
            foreach (var p in new[] { 1, 2 })
                l.GuardarImagem("pagina", $"pagina_{p:000}.jpg", VenusServidor.Imagens.DesenharPagina(l, p));
            // A slow AI keeps the mapping job visibly at 0% while the dialog and the card are
            // checked.
            estado.MsPorTermoIa = 600_000;
        }
        var janela = await Entrar(servidor, "ana@venus.test", "ana123", "Serra");
        await Tipo(janela, "Óbito", "Livro C-2");
        // A single-PDF book with no terms shows "termos a mapear" instead of a count to extract.
        Assert.True(Mostra(Cartao(janela, "Livro C-2"), "PDF com 3 pág. · termos a mapear"));

        // Acao raises the card's menu item directly, with no menu opened on screen.
        Acao(Cartao(janela, "Livro C-2"), "Mapear e extrair com IA…");
        await Esperar(() => Dialogo() is JanelaExtracao d && Mostra(d, "PDF com 3 página(s) e nenhum termo ainda."), oQue: "formulário do mapeamento");
        var dlg = Dialogo()!;
        // Mapping runs only as a server job. Its progress counts pages, here 3.
        Clicar(Botao(dlg, "Mapear no servidor"));
        await Esperar(() => Mostra(dlg, "Mapeamento no servidor: 0 de 3 (0%)"), oQue: "mapeamento");
        dlg.Close();
        await Esperar(() => Mostra(Cartao(janela, "Livro C-2"), "Mapeando no servidor · 0%"), oQue: "pílula do mapeamento");
        Quadro(janela, "e2-cartao");

        // The delay is lowered so mapping and the extraction that follows it can both finish.
        lock (estado.Trava) estado.MsPorTermoIa = 50;
        Acao(Cartao(janela, "Livro C-2"), "Mapear e extrair com IA…");
        // Reopening shows the extraction already at 3 of 3, meaning mapping was followed by
        // extraction without another click. The 30 passed to Esperar raises its wait limit for
        // both jobs.
        await Esperar(() => Dialogo() is JanelaExtracao d && Mostra(d, "Extração no servidor: 3 de 3 (100%)"), 30, "extração depois do mapa");
        dlg = Dialogo()!;
        // One error is expected, for the page that has no image.
        Assert.True(Mostra(dlg, "Situação: Concluido · 1 erro(s)"));
        Quadro(dlg, "e2-fim");
        lock (estado.Trava)
        {
            var termos = estado.AcharLivro(24)!.Termos;
            // Each entry reads number/folha/page/status. Terms 201 and 202 share folha 1 on pages
            // 1 and 2, and 203 is on folha 2, page 3, which has no image.
            Assert.Equal(new[] { "201/1/1/Extraido", "202/1/2/Extraido", "203/2/3/Erro" },
                termos.Select(t => $"{t.NumeroTermo}/{t.Folha}/{t.PaginaNumero}/{t.Status}"));
            Assert.Equal("O termo não tem imagem no Vênus: a IA não tem o que ler.", termos[2].ErroMensagem);
            // Two jobs ran in order, mapping first and then extraction, and both reached
            // Concluido.
            Assert.Equal(new[] { "mapeamento/Concluido", "extracao/Concluido" }, estado.Trabalhos.Select(j => $"{j.Tipo}/{j.Status}"));
            Assert.Equal(2, estado.UsoIa.Count);
        }
        dlg.Close();
        // After closing, the card pill reports the term that failed in the AI.
        await Esperar(() => Mostra(Cartao(janela, "Livro C-2"), "1 termo(s) com erro na IA"), oQue: "pílula de erro");
        await Tipo(janela, "Nascimento", "Livro A-");
        janela.Close();
    }

    [AvaloniaFact]
    public async Task E3_escolha_da_extracao_no_cadastro_segue_o_papel_e_o_servidor()
    {
        // Revisora com cadastro: o servidor fica fora, e o padrão salvo "no servidor" vira "enquanto envia".
        var (janela, painel) = await PainelCadastro("Vila", ExtracaoNoCadastro.NoServidor);
        // A reviewer cannot pick the server option while registering.
        Assert.False(Radio(painel, "Enviar primeiro e processar no servidor").IsEnabled);
        // A saved NoServidor default is shown as "Extrair enquanto envia" for this role.
        Assert.True(Radio(painel, "Extrair enquanto envia").IsChecked);
        // Validar returning null means the panel accepts the current choice.
        Assert.Null(painel.Validar());
        Quadro(Dialogo()!, "e3-revisora");
        // Enviado um PDF de uma página (2 termos), a IA extrai enquanto envia.
        var w = Dialogo()!;
        // The swapped-in picker supplies the one-page a90.pdf.
        EscolherPdf(w);
        // "Preparar e enviar" becomes enabled only after the chosen file has been counted.
        await Esperar(() => Todos<Button>(w).Any(b => TextoDe(b) == "Preparar e enviar" && b.IsEnabled), oQue: "arquivo contado");
        Clicar(Botao(w, "Preparar e enviar"));
        await Esperar(() => Mostra(w, "Livro enviado"), 60, "envio");
        // The one-page PDF yields 2 terms, and both were extracted during the upload.
        Assert.True(Mostra(w, "A IA extraiu 2 de 2 termo(s): prontos para revisar aqui ou na web."));
        Quadro(w, "e3-enviado");
        lock (EstadoDoServidor.Trava)
        {
            // Book number 90 is the one typed in PainelCadastro.
            var l = EstadoDoServidor.Livros.Single(x => x.NumeroLivro == "90");
            Assert.Equal(new[] { "Extraido", "Extraido" }, l.Termos.Select(t => t.Status));
            Assert.Equal(2, EstadoDoServidor.UsoIa.Count);
        }
        // A mensagem "Livro enviado" da janela principal vem depois de recarregar a lista: fechada antes, não cobre o próximo diálogo.
        await Esperar(() => Abertas.Any(x => x.Title == "Livro enviado"), oQue: "mensagem da janela principal");
        // That message is closed so it does not cover the next dialog that Dialogo() returns.
        Abertas.Single(x => x.Title == "Livro enviado").Close();
        // Outro livro, de PDF único: "enquanto envia" não cabe, e o servidor ela não pode escolher.
        Clicar(Botao(w, "Cadastrar outro livro"));
        // The test waits for a new JanelaNovoLivro that is distinct from the previous window.
        await Esperar(() => Dialogo() is JanelaNovoLivro n && n != w, oQue: "outro livro");
        w = Dialogo()!;
        Clicar(Botao(w, "PDF único"));
        // The number field is found by its watermark. It is set to 91 so this book can be told
        // apart from book 90.
        Achar<TextBox>(w, t => t.Watermark == "Ex.: A42, B15, 001…").Text = "91";
        Clicar(Botao(w, "Continuar"));
        // For a single PDF, extracting while uploading does not apply and the server is not
        // allowed for this role, so the panel warns at once.
        await Esperar(() => Mostra(w, "Só administradores podem processar no servidor. Escolha"), oQue: "aviso do PDF único");
        EscolherPdf(w);
        await Esperar(() => Todos<Button>(w).Any(b => TextoDe(b) == "Preparar e enviar" && b.IsEnabled), oQue: "PDF contado");
        Clicar(Botao(w, "Preparar e enviar"));
        // Sending is refused with the same message in a dialog.
        await Responder("Só administradores podem processar no servidor. Escolha outra opção de extração.", "OK");
        // The refused book never entered the upload queue.
        Assert.DoesNotContain(janela.Ctx.Fila.Itens, i => i.Config.NumeroLivro == "91");
        // Trocando para "Não extrair agora", a recusa some e o livro sobe sem trabalho nem mapeamento no servidor.
        painel = Achar<PainelExtracaoCadastro>(w);
        Radio(painel, "Não extrair agora").IsChecked = true;
        // After "Não extrair agora" is chosen, both the warning and the provider selector are
        // hidden.
        Assert.False(Mostra(painel, "Só administradores") || Campo<ComboBox>(painel, "Provedor").IsEffectivelyVisible);
        Clicar(Botao(w, "Preparar e enviar"));
        await Esperar(() => Mostra(w, "Livro enviado"), 60, "envio sem IA");
        // The last choice made is stored as the new default.
        Assert.Equal(ExtracaoNoCadastro.Nenhuma, janela.Ctx.Config.ExtracaoPadrao.Quando);
        lock (EstadoDoServidor.Trava)
            Assert.Equal((1, 0), (EstadoDoServidor.Livros.Count(x => x.NumeroLivro == "91"), EstadoDoServidor.Trabalhos.Count));
        janela.Close();

        // Administradora: troca "enquanto envia" pelo servidor (o provedor fica no Gemini); enviado o livro, o trabalho roda lá.
        (janela, painel) = await PainelCadastro("Serra", ExtracaoNoCadastro.AoEnviar);
        lock (EstadoDoServidor.Trava) EstadoDoServidor.MsPorTermoIa = 50;
        Assert.True(Radio(painel, "Enviar primeiro e processar no servidor").IsEnabled);
        Radio(painel, "Enviar primeiro e processar no servidor").IsChecked = true;
        // Selecting the server disables the provider choice, which keeps Gemini.
        Assert.False(Campo<ComboBox>(painel, "Provedor").IsEnabled);
        w = Dialogo()!;
        EscolherPdf(w);
        await Esperar(() => Todos<Button>(w).Any(b => TextoDe(b) == "Preparar e enviar" && b.IsEnabled), oQue: "arquivo do admin");
        Clicar(Botao(w, "Preparar e enviar"));
        await Esperar(() => Mostra(w, "Livro enviado"), 60, "envio do admin");
        Assert.True(Mostra(w, "A extração com a IA está rodando no servidor"));
        // The upload finishes before the server job does, so the test waits on the server state.
        await Esperar(() => { lock (EstadoDoServidor.Trava) return EstadoDoServidor.Trabalhos.Any(j => j.Status == "Concluido"); }, oQue: "trabalho do cadastro");
        lock (EstadoDoServidor.Trava)
        {
            var l = EstadoDoServidor.Livros.Single(x => x.NumeroLivro == "90");
            // The single job belongs to book 90, is an extraction, and covers its 2 terms.
            Assert.Equal((l.Id, "extracao", 2), EstadoDoServidor.Trabalhos.Select(j => (j.LivroId, j.Tipo, j.Total)).Single());
            Assert.All(l.Termos, t => Assert.Equal("Extraido", t.Status));
        }
        janela.Close();

        // Extração desligada no cartório: nada de IA, no cadastro nem na janela de extração.
        (janela, painel) = await PainelCadastro("Vila", ExtracaoNoCadastro.AoEnviar,
            e => e.AcharCartorio(1)!.Config["extracao_ativa"] = "0");
        // The notice comes from the server's configuration and appears only after it loads.
        await Esperar(() => Mostra(painel, "A extração com IA não está ativada no Vênus deste cartório."), oQue: "aviso da api");
        Assert.True(Radio(painel, "Não extrair agora").IsChecked);
        // Both AI modes are disabled, leaving only "Não extrair agora".
        Assert.False(Radio(painel, "Extrair enquanto envia").IsEnabled || Radio(painel, "Enviar primeiro e processar no servidor").IsEnabled);
        Dialogo()!.Close();
        await Tipo(janela, "Nascimento", "Livro A-12");
        // The extraction window opens on the disabled notice, and only Fechar remains usable.
        var dlg = await AbrirExtracao(janela, "Livro A-12", "A extração com IA não está ativada");
        Assert.True(Botao(dlg, "Fechar").IsEnabled);
        dlg.Close();
        janela.Close();
    }

    [AvaloniaFact]
    public async Task Falha_de_configuracao_da_IA_para_a_extracao_na_segunda()
    {
        var servidor = await IniciarServidor();
        var estado = EstadoDoServidor;
        lock (estado.Trava)
        {
            // Only OpenAI is configured, while the run below uses the default provider, Gemini.
            estado.AcharCartorio(1)!.Config["ia_provedores"] = "openai";   // só a chave da OpenAI
            estado.MsPorTermoIa = 50;
        }
        // The master account is used for this run.
        var janela = await Entrar(servidor, "master@venus.test", "master123", "Vila");
        await Tipo(janela, "Nascimento", "Livro A-12");
        var dlg = await AbrirExtracao(janela, "Livro A-12");
        // The provider list still offers both providers even though only one has a key.
        Assert.Equal(new object[] { "Gemini", "GPT (OpenAI)" }, Campo<ComboBox>(dlg, "Provedor").Items.Cast<object>());
        Campo<ComboBox>(dlg, "O que processar").SelectedIndex = 3;   // Reprocessar tudo (3)
        // Limiting the run to one term at a time makes the stop after two failures deterministic.
        Campo<TextBox>(dlg, "Ao mesmo tempo").Text = "1";
        Clicar(Botao(dlg, "Iniciar"));
        await Responder("3 termo(s) serão processados de novo.", "Reprocessar");
        await Esperar(() => Mostra(dlg, "Extração concluída com erros"), oQue: "fim com erros");
        // Two configuration failures stop the run; the third term leaves the total unsent.
        Assert.True(Mostra(dlg, "0 de 2 termo(s) extraído(s); 2 com erro."));
        Assert.True(Mostra(dlg, "Chave de IA do Gemini não configurada para este cartório."));
        Quadro(dlg, "falha-config");
        lock (estado.Trava)
        {
            // Terms 1102 and 1103 failed on the missing key.
            Assert.Equal(new[] { "Erro", "Erro" }, new[] { 1102, 1103 }.Select(id => estado.AcharTermo(id)!.Value.Termo.Status));
            // Term 1104 keeps its earlier message, which shows it was never sent.
            Assert.Equal("A IA não conseguiu ler a imagem (resposta vazia).", estado.AcharTermo(1104)!.Value.Termo.ErroMensagem);
            // No usage is recorded because no AI call succeeded.
            Assert.Empty(estado.UsoIa);
        }
        dlg.Close();
        janela.Close();
    }

    // ------------------------------------------------------------------ apoio

    /// <summary>Mostra os livros de um tipo (menu lateral) e espera o cartão.</summary>
    private static async Task Tipo(JanelaPrincipal janela, string tipo, string titulo)
    {
        // The test waits for any card first, so the sidebar exists before a button is chosen from
        // it.
        await Esperar(() => Mostra(janela, "Livro "), oQue: "cartões");
        // Sidebar buttons read the type name followed by a space. Only visible ones are
        // considered, to skip hidden copies.
        Clicar(Todos<Button>(janela).First(b => TextoDe(b).StartsWith(tipo + " ") && b.IsEffectivelyVisible));
        await Esperar(() => Mostra(janela, titulo), oQue: titulo);
    }

    /// <summary>O botão de IA do cartão (ou o item "Extrair com IA…") e a janela aberta com o texto esperado.</summary>
    private static async Task<Window> AbrirExtracao(JanelaPrincipal janela, string titulo, string espera = "O que processar")
    {
        // The card's AI button has no text and is identified by its tooltip.
        Clicar(Todos<Button>(Cartao(janela, titulo)).First(b => ToolTip.GetTip(b) as string == "Extrair com IA"));
        // The dialog counts as ready only when the current dialog is a JanelaExtracao showing the
        // expected text.
        await Esperar(() => Dialogo() is JanelaExtracao d && Mostra(d, espera), oQue: "janela de extração: " + espera);
        return Dialogo()!;
    }

    /// <summary>Entra (servidor novo) com o padrão de IA salvo, começa um "Novo livro" e devolve o painel da IA já carregado.</summary>
    private static async Task<(JanelaPrincipal, PainelExtracaoCadastro)> PainelCadastro(string cartorio,
        ExtracaoNoCadastro padrao, Action<VenusServidor.Estado>? preparar = null)
    {
        var servidor = await IniciarServidor();
        // preparar runs under the lock before sign-in, so the client reads the changed
        // configuration.
        lock (EstadoDoServidor.Trava) preparar?.Invoke(EstadoDoServidor);
        var janela = await Entrar(servidor, "ana@venus.test", "ana123", cartorio);
        // The saved default is overridden before "Novo livro" is opened, so the panel starts from
        // it.
        janela.Ctx.Config.ExtracaoPadrao.Quando = padrao;
        await Esperar(() => Mostra(janela, "Livro "), oQue: "cartões");
        Clicar(Botao(janela, "Novo livro"));
        await Esperar(() => Dialogo() is JanelaNovoLivro, oQue: "novo livro");
        // Index 0 of the first combo selects the Nascimento type.
        Todos<ComboBox>(Dialogo()!).First().SelectedIndex = 0;   // Nascimento
        Achar<TextBox>(Dialogo()!, t => t.Watermark == "Ex.: A42, B15, 001…").Text = "90";
        Clicar(Botao(Dialogo()!, "Continuar"));
        await Esperar(() => Dialogo() is { } d && Todos<PainelExtracaoCadastro>(d).Any(), oQue: "painel da IA");
        var painel = Achar<PainelExtracaoCadastro>(Dialogo()!);
        // The panel is ready once models have loaded or the disabled notice is shown.
        await Esperar(() => Campo<ComboBox>(painel, "Modelo").ItemCount > 0 || Mostra(painel, "não está ativada"), oQue: "config da IA");
        return (janela, painel);
    }

    /// <summary>
    /// The visible title TextBlock is found, then the walk up the logical tree stops at the first
    /// control whose parent is a UniformGrid, which is the card cell.
    /// </summary>
    private static Control Cartao(ILogical raiz, string titulo) =>
        Todos<TextBlock>(raiz).First(t => t.Text == titulo && t.IsEffectivelyVisible)
            .GetLogicalAncestors().OfType<Control>().First(c => c.Parent is UniformGrid);

    /// <summary>
    /// The helper collects menu items from every button flyout in the card and raises Click on the
    /// one whose header matches.
    /// </summary>
    private static void Acao(Control cartao, string item) =>
        Todos<Button>(cartao).Select(b => b.Flyout).OfType<MenuFlyout>().SelectMany(m => m.Items.OfType<MenuItem>())
            .First(m => (string?)m.Header == item).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>
    /// Radio buttons are matched by a TextBlock inside their content, not by Content itself.
    /// </summary>
    private static RadioButton Radio(ILogical raiz, string titulo) =>
        Todos<RadioButton>(raiz).First(r => Todos<TextBlock>(r).Any(t => t.Text == titulo));

    /// <summary>O controle abaixo de um rótulo (Rotulo = coluna com o texto e o controle).</summary>
    private static T Campo<T>(ILogical raiz, string rotulo) where T : Control =>
        Todos<TextBlock>(raiz).Where(t => t.Text == rotulo).Select(t => t.Parent).OfType<StackPanel>()
            .SelectMany(s => s.Children.OfType<T>()).First();

    /// <summary>"Escolher arquivos…" com o seletor do sistema trocado pelo de baixo.</summary>
    private static void EscolherPdf(Window w)
    {
        // Reflection replaces TopLevel's private _storageProvider with a proxy. If that field does
        // not exist, GetField returns null and the ! leads to a NullReferenceException.
        typeof(TopLevel).GetField("_storageProvider", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .SetValue(w, System.Reflection.DispatchProxy.Create<IStorageProvider, Seletor>());
        Clicar(Botao(w, "Escolher arquivos…"));
    }

    /// <summary>O seletor de arquivos do sistema: "escolhe" um PDF de uma página feito aqui.</summary>
    public class Seletor : System.Reflection.DispatchProxy
    {
        /// <summary>
        /// Each call writes a fresh one-page PDF to entradas/a90.pdf under Raiz and returns its
        /// path.
        /// </summary>
        private static string Pdf()
        {
            var doc = new GalraRio.Nucleo.Pdf.DocumentoPdf();
            doc.NovaPagina().Texto(60, 120, "Livro A-90 - pagina 1", GalraRio.Nucleo.Pdf.FontePdf.Negrito, 26, new GalraRio.Nucleo.Pdf.CorPdf(0, 0, 0));
            var caminho = Path.Combine(Directory.CreateDirectory(Path.Combine(Raiz, "entradas")).FullName, "a90.pdf");
            File.WriteAllBytes(caminho, doc.Gerar());
            return caminho;
        }

        /// <summary>
        /// Calls are dispatched by member name. The picker returns one new proxy that acts as the
        /// file, and Path and OpenReadAsync each rewrite the PDF. Any other member returns a
        /// default value, so value types get zero or false and reference types get null.
        /// </summary>
        protected override object? Invoke(System.Reflection.MethodInfo? m, object?[]? args) => m!.Name switch
        {
            "get_CanOpen" => true,
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([Create<IStorageFile, Seletor>()]),
            "get_Name" => "a90.pdf",
            "get_Path" => new Uri(Pdf()),
            "OpenReadAsync" => Task.FromResult<Stream>(File.OpenRead(Pdf())),
            _ => m.ReturnType.IsValueType ? Activator.CreateInstance(m.ReturnType) : null,
        };
    }

    private static async Task Responder(string texto, string botao)
    {
        // The helper waits until the current dialog shows the text, then clicks the named button
        // in it.
        await Esperar(() => Dialogo() is { } d && Mostra(d, texto), oQue: "diálogo " + texto);
        Clicar(Botao(Dialogo()!, botao));
    }
}
