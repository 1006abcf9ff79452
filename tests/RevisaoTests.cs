/*
 * Tests the reviewer's desktop client end to end by driving its main window headlessly against an
 * in-process server. The tests cover listing books, downloading them with a reservation, reviewing
 * and sending terms, resolving conflicts, queuing book edits, and returning or deleting the local
 * copy. Each test gets a new server and login through Ana or Entrar, then finds controls by their
 * visible text, labels or tooltips. It checks both what the window shows and what the server
 * holds. Server state is only read or changed inside lock (Trava), and the local book inside lock
 * (livro) while the sync loop may be touching it. Every test ends with Fechar, which restores the
 * shared type and filter and stops the context.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using GalraRio.Nucleo;
using GalraRio.Telas;
using SkiaSharp;
using Xunit;
using static GalraRio.Tests.Apoio;

namespace GalraRio.Tests;

/// <summary>Livros e revisão: listar, baixar, revisar, enviar, devolver (contra o stand-in do Vênus).</summary>
public class RevisaoTests
{
    // ------------------------------------------------------------------ B. livros

    [AvaloniaFact]
    public async Task B1_livros_por_tipo_com_busca_filtros_e_indicadores()
    {
        // Ana starts a fresh server, so the counts asserted below come from that server's initial
        // data and not from earlier tests.
        var janela = await Ana("Serra Azul");
        await Tipo(janela, "Óbito");
        // Type and filter buttons carry their count in the label, with two spaces after the filter
        // name. A superset check is used because the window holds many other buttons.
        Assert.True(Todos<Button>(janela).Select(TextoDe).ToHashSet().IsSupersetOf(
            ["Nascimento 1", "Casamento 1", "Óbito 2", "Todos  2", "Disponíveis  1", "Com outros revisores  1", "Concluídos  0"]));
        // The only four-column UniformGrid is the indicator strip, and its TextBlocks read in
        // label/value order. For example, one reviewed term out of three gives 1/3 = 33.3, which
        // is shown as "33%" next to "1 de 3".
        Assert.Equal(["Livros", "2", "Neste computador", "0", "Termos revisados", "33%", "1 de 3", "Aguardando envio", "0"],
            Todos<TextBlock>(Todos<UniformGrid>(janela).First(g => g.Columns == 4)).Select(t => t.Text));
        // A book held by another user (user 4 on the server) shows the holder's name, and its
        // action button is disabled, so it cannot be downloaded.
        var c1 = Cartao(janela, "Livro C-1");
        Assert.True(Mostra(c1, "Com Bruno Lima"));
        Assert.False(Botao(c1, "Em revisão com Bruno Lima").IsEnabled);

        // The "other reviewers" filter leaves only the reserved book.
        Clicar(Botao(janela, "Com outros revisores  1"));
        Assert.Equal(["Livro C-1"], Titulos(janela));
        Clicar(Botao(janela, "Todos  2"));
        // The search box is found by its watermark. Filtering happens after the text changes, so
        // the test waits for the title count instead of asserting at once.
        Achar<TextBox>(janela, t => t.Watermark!.StartsWith("Buscar")).Text = "aguardando";
        await Esperar(() => Titulos(janela).Count == 1);
        Assert.Equal(["Livro C-2"], Titulos(janela));
        Achar<TextBox>(janela, t => t.Watermark!.StartsWith("Buscar")).Text = "C-9";
        // A search with no match shows the empty-result message instead of an empty grid.
        await Esperar(() => Mostra(janela, "Nenhum livro encontrado para essa busca."));
        // Listing and filtering must leave the server's reservation untouched.
        lock (Trava) Assert.Equal(4, Servidor(23).Reserva!.UsuarioId);
        await Fechar(janela);
    }

    /// <summary>
    /// The server image is 2400 pixels wide. "original" keeps that width, while "otimizada" must
    /// store a 2000-pixel-wide copy locally.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("original", 2400)]
    [InlineData("otimizada", 2000)]
    public async Task B2_baixa_o_livro_reservando_e_com_a_qualidade_escolhida(string qualidade, int largura)
    {
        var janela = await Ana("Vila");
        // The image is stored on the server before the download, so the download has something to
        // fetch and resize.
        lock (Trava) Servidor(11).GuardarImagem("termo", "termo_p001_sup.jpg", Jpeg(2400, 300));
        // Quality is read from the config when the download runs, so it is set before clicking.
        janela.Ctx.Config.QualidadeImagens = qualidade;
        var abertas = new List<string?>();
        TelaRevisao tela;
        // The class handler records the title of every window opened during the download. The
        // using covers only the next statement and removes the handler afterwards.
        using (Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => abertas.Add(w.Title)))
            (_, tela) = await Baixar(janela, "Nascimento", "Livro A-12");
        // A progress window titled after the book must have opened, even though it is closed by
        // now.
        Assert.Contains("Baixando Livro A-12", abertas);
        Assert.True(Mostra(tela, "Termo 4502  ·  Folha 1"));
        // Every downloaded image is marked as downloaded and tagged with the chosen quality.
        var livro = janela.Ctx.Repositorio.Abrir(3, 1, 11)!;
        Assert.All(livro.Imagens, i => Assert.True(i.Baixada && i.Qualidade == qualidade));
        // The bitmap is disposed right after reading its size, so the file is not kept open by the
        // test.
        using (var img = new Avalonia.Media.Imaging.Bitmap(janela.Ctx.Repositorio.CaminhoImagem(livro, "termo", "termo_p001_sup.jpg")))
            Assert.Equal(largura, img.PixelSize.Width);
        // The download reserves the book on the server for user 3 and records this machine's name
        // as the device.
        lock (Trava)
            Assert.Equal((3, Environment.MachineName), (Servidor(11).Reserva!.UsuarioId, Servidor(11).Reserva!.Dispositivo));
        // Back on the list, the card must switch from offering a download to showing the local
        // copy, with "open review" enabled.
        Clicar(Botao(tela, "Livros"));
        await Esperar(() => Mostra(Cartao(janela, "Livro A-12"), "Neste computador"));
        Assert.True(Botao(Cartao(janela, "Livro A-12"), "Abrir revisão").IsEnabled);
        await Fechar(janela);
    }

    [AvaloniaFact]
    public async Task B2_livro_que_outro_revisor_reservou_nao_e_baixado()
    {
        // The book list is loaded first, so its card still offers a download when the reservation
        // changes underneath it.
        var janela = await Ana("Serra Azul");
        await Tipo(janela, "Nascimento");
        // Bruno takes the book after the list was loaded.
        lock (Trava) Servidor(21).Reserva = new VenusServidor.Reserva { UsuarioId = 4, Desde = DateTime.Now };
        Clicar(Botao(Cartao(janela, "Livro A-5"), "Baixar para revisão"));
        // The server refuses the download, and the error dialog names the current holder.
        Assert.Contains("Em revisão com Bruno Lima.", await Responder("Não foi possível concluir", "OK"));
        // After the refusal the card refreshes to the disabled "in review with another user"
        // state.
        await Esperar(() => Todos<Button>(Cartao(janela, "Livro A-5")).Any(b => TextoDe(b) == "Em revisão com Bruno Lima" && !b.IsEnabled));
        // A refused download must leave no local copy behind.
        Assert.Null(janela.Ctx.Repositorio.Abrir(3, 2, 21));
        // The reservation must still belong to user 4.
        lock (Trava) Assert.Equal(4, Servidor(21).Reserva!.UsuarioId);
        await Fechar(janela);
    }

    [AvaloniaFact]
    public async Task B3_atualiza_a_copia_local_com_o_que_mudou_no_Venus()
    {
        // Downloading first creates the local copy that the later refresh compares against.
        var (janela, tela) = await Baixar(await Ana("Vila"), "Óbito", "Livro C-3");
        lock (Trava)
        {
            // The server-side changes touch one field on term 1304 and add an extra image to term
            // 1301. This exercises both a data update and a new file.
            var l = Servidor(13);
            Mudar(l, 1304, "nome_mae", "Cecília Barbosa Lima");
            l.AcharTermo(1301)!.ImagensExtras.Add("termo_p001_anexo.jpg");
            // The image file is stored as well as listed, so the refresh can actually download it.
            l.GuardarImagem("termo", "termo_p001_anexo.jpg", Jpeg(600, 400));
        }
        Clicar(Botao(tela, "Livros"));
        await Esperar(() => Mostra(janela, "Livro C-3"));
        // The card's menu action refreshes the local copy from the server without opening the
        // review.
        Acao(Cartao(janela, "Livro C-3"), "Atualizar do Vênus");
        var livro = janela.Ctx.Repositorio.Abrir(3, 1, 13)!;
        // Waiting for both conditions makes sure the refresh dialog has closed and the field
        // change has landed locally.
        await Esperar(() => Dialogo() is null && Local(livro, 1304).Campo("nome_mae") == "Cecília Barbosa Lima");
        Assert.True(File.Exists(janela.Ctx.Repositorio.CaminhoImagem(livro, "termo", "termo_p001_anexo.jpg")));

        // TelaRevisao "Atualizar" brings the next change into the open term.
        Clicar(Botao(Cartao(janela, "Livro C-3"), "Abrir revisão"));
        await Esperar(() => Todos<TelaRevisao>(janela).Any());
        tela = Achar<TelaRevisao>(janela);
        // Selecting the term in the list loads its fields into the form.
        Achar<ListBox>(tela).SelectedItem = Local(livro, 1304);
        Assert.Equal("Cecília Barbosa Lima", Texto(tela, "Nome da Mãe").Text);
        lock (Trava) Mudar(Servidor(13), 1304, "nome_pai", "Orlando Barbosa Filho");
        // The review's own refresh button must pull a server change made while the term is open.
        Clicar(Botao(tela, "Atualizar"));
        await Esperar(() => Dialogo() is null && Texto(tela, "Nome do Pai").Text == "Orlando Barbosa Filho");
        // After the refresh, the local HashBase equals the server hash. That base is what later
        // saves compare against to detect conflicts.
        lock (Trava) Assert.Equal(Servidor(13, 1304).Hash, Local(livro, 1304).HashBase);
        await Fechar(janela);
    }

    [AvaloniaFact]
    public async Task B4_devolve_o_livro_so_sem_conflito_e_depois_libera_a_reserva()
    {
        // The automatic sync stays on here, so the save below gets sent in the background.
        var (janela, tela) = await Baixar(await Ana("Serra Azul"), "Nascimento", "Livro A-5");
        var livro = janela.Ctx.Repositorio.Abrir(3, 2, 21)!;
        // The server changes the same field before the local save, so the background send finds a
        // conflict.
        lock (Trava) Mudar(Servidor(21), 2102, "nome_pai", "Augusto César Mendes");
        Texto(tela, "Nome do Pai").Text = "Augusto Mendes Neto";
        Clicar(Botao(tela, "Salvar"));
        // The longer timeout gives the sync loop time to send and report the conflict.
        await Esperar(() => Mostra(tela, "Conflito: este termo também foi alterado no Vênus"), 30, "conflito");

        // Returning the book is refused while any term is in conflict. The local copy and the
        // reservation both stay in place.
        Clicar(Botao(tela, "Devolver livro"));
        await Responder("Devolver o livro", "Devolver e apagar");
        Assert.Contains("Há 1 termo(s) com conflito. Resolva antes de devolver o livro.", await Responder("Não foi possível concluir", "OK"));
        Assert.NotNull(janela.Ctx.Repositorio.Abrir(3, 2, 21));
        lock (Trava) Assert.Equal(3, Servidor(21).Reserva!.UsuarioId);

        // Keeping the local version resolves the conflict, and the next return then goes through.
        Clicar(Botao(tela, "Manter a minha"));
        Clicar(Botao(tela, "Devolver livro"));
        await Responder("Devolver o livro", "Devolver e apagar");
        await Responder("Livro devolvido", "OK");
        await Esperar(() => Todos<TelaLivros>(janela).Any());
        // A successful return deletes the book's local folder.
        Assert.False(Directory.Exists(janela.Ctx.Repositorio.PastaLivro(3, 2, 21)));
        lock (Trava)
        {
            // The reservation is released, and the local value reaches the server recorded as
            // reviewed by user 3.
            Assert.Null(Servidor(21).Reserva);
            Assert.Equal(("Augusto Mendes Neto", 3), (Servidor(21, 2102).Valor("nome_pai"), Servidor(21, 2102).RevisadoPor));
        }
        // The card goes back to offering a download.
        await Esperar(() => Mostra(Cartao(janela, "Livro A-5"), "Baixar para revisão"));
        await Fechar(janela);
    }

    [AvaloniaFact]
    public async Task B5_apaga_so_a_copia_local_e_o_livro_segue_reservado()
    {
        var janela = await Ana("Vila");
        // Automatic sending is off, so the saved change stays pending and counts as unsent.
        janela.Ctx.Sync.Automatico = false;
        var (_, tela) = await Baixar(janela, "Nascimento", "Livro A-12");
        Texto(tela, "Nome da Mãe").Text = "Sandra Alves";
        Clicar(Botao(tela, "Salvar"));
        Clicar(Botao(tela, "Livros"));
        // The list shows one change waiting to be sent.
        await Esperar(() => Mostra(janela, "1 a enviar"));
        Acao(Cartao(janela, "Livro A-12"), "Apagar a cópia deste computador");
        // Deleting the local copy warns about unsent changes but goes ahead once confirmed.
        Assert.Contains("ATENÇÃO: há 1 termo(s) com alterações que NÃO foram enviadas", await Responder("Apagar a cópia local", "Apagar"));
        // Only the local copy is gone: the card shows the book still reserved for this user.
        await Esperar(() => Mostra(Cartao(janela, "Livro A-12"), "Reservado para você"));
        Assert.False(Directory.Exists(janela.Ctx.Repositorio.PastaLivro(3, 1, 11)));
        lock (Trava)
        {
            // The reservation is kept, and the unsent edit never reached the server, which keeps
            // its original value.
            Assert.Equal(3, Servidor(11).Reserva!.UsuarioId);
            Assert.Equal("Sandra Regina Alves", Servidor(11, 1102).Valor("nome_mae"));
        }
        await Fechar(janela);
    }

    [AvaloniaFact]
    public async Task B6_abrir_no_Venus_web_monta_o_endereco_do_livro()
    {
        // The server address is kept here because the expected web addresses are built from it.
        var servidor = await IniciarServidor();
        var janela = await Entrar(servidor, "ana@venus.test", "ana123", "Vila");
        await Tipo(janela, "Nascimento");
        var cartao = Cartao(janela, "Livro A-13");
        // The card's menu must offer the web action.
        Assert.Contains("Abrir no Vênus (web)", Todos<Button>(cartao).Select(b => b.Flyout).OfType<MenuFlyout>().SelectMany(m => m.Items.OfType<MenuItem>()).Select(m => m.Header));
        // The address the flyout hands to AbrirNoSistema (no browser is started here).
        var raiz = ApiVenus.NormalizarServidor(janela.Ctx.Config.Servidor).TrimEnd('/');
        var livro = (await janela.Ctx.Api.LivrosAsync(1)).First(l => l.Id == 14);
        // UrlWeb picks the page from the book's config. A book built from the server data goes to
        // registro-civil.php with view=termos and the book id.
        Assert.Equal($"{servidor}/registro-civil.php?view=termos&livro=14", JanelaNovoLivro.UrlWeb(raiz, ConfigLivro.De(livro), livro.Id));
        // A book whose TipoLivro is OBITO goes to the death-register page instead.
        Assert.Equal($"{servidor}/registro-civil-obito.php?view=termos&livro=24",
            JanelaNovoLivro.UrlWeb(raiz, new ConfigLivro { TipoLivro = "OBITO" }, 24));
        // A book with PdfUnico set goes to the PDF page, which takes only the book id.
        Assert.Equal($"{servidor}/rc-livro-pdf.php?livro=14", JanelaNovoLivro.UrlWeb(raiz, new ConfigLivro { PdfUnico = true }, 14));
        await Fechar(janela);
    }

    [AvaloniaFact]
    public async Task B7_lateral_mostra_o_que_esta_aqui_e_a_conexao_e_offline_nada_se_perde()
    {
        var janela = await Ana("Vila");
        // The working server address is saved so it can be restored for the reconnect half of the
        // test.
        var servidor = janela.Ctx.Config.Servidor;
        // Sending is manual here, so the pending count stays at 1 until the test triggers it.
        janela.Ctx.Sync.Automatico = false;
        var (_, tela) = await Baixar(janela, "Nascimento", "Livro A-12");
        Texto(tela, "Nome da Mãe").Text = "Sandra Alves";
        Clicar(Botao(tela, "Salvar"));
        Clicar(Botao(tela, "Livros"));
        await Esperar(() => Mostra(janela, "Conectado ao Vênus"));
        // The sidebar buttons show one downloaded book and one change awaiting sending.
        Assert.True(Todos<Button>(janela).Select(TextoDe).ToHashSet().IsSupersetOf(["Livros baixados 1", "Aguardando envio 1"]));
        Assert.True(Mostra(janela, "1 alteração(ões) aguardando envio"));

        // The Vênus goes out of reach: the list and the send say so, and nothing is lost.
        janela.Ctx.Config.Servidor = $"http://127.0.0.1:{PortaLivre()}";
        Clicar(Botao(janela, "Atualizar"));
        // Refreshing the list without a connection switches to offline mode and shows only the
        // downloaded books.
        await Esperar(() => Mostra(janela, "Trabalhando offline"));
        Assert.True(Mostra(janela, "Sem conexão com o Vênus. Mostrando os livros baixados"));
        // Sending while offline reports the change as kept on the computer, not lost.
        Clicar(Botao(janela, "Aguardando envio 1"));
        Assert.Contains("Sem conexão · 1 alteração(ões) guardada(s) no computador", await Responder("Envio", "OK"));
        await Esperar(() => Mostra(janela, "Sem conexão · 1 alteração(ões) guardada(s)"));
        // Returning a book needs the server, so offline it is refused with its own "no connection"
        // dialog.
        Acao(Cartao(janela, "Livro A-12"), "Devolver o livro ao Vênus");
        await Responder("Devolver o livro", "Devolver e apagar");
        Assert.Contains("Sem conexão com o Vênus. Para devolver", await Responder("Sem conexão", "OK"));
        Quadro(janela, "b7-offline");

        // With the address restored, the same pending change is sent and the count drops to 0.
        janela.Ctx.Config.Servidor = servidor;
        Clicar(Botao(janela, "Aguardando envio 1"));
        Assert.Contains("Tudo enviado", await Responder("Envio concluído", "OK"));
        Clicar(Botao(janela, "Atualizar"));
        await Esperar(() => Mostra(janela, "Conectado ao Vênus") && Todos<Button>(janela).Any(b => TextoDe(b) == "Aguardando envio 0"));
        // The server finally holds the value typed while offline.
        lock (Trava) Assert.Equal("Sandra Alves", Servidor(11, 1102).Valor("nome_mae"));
        await Fechar(janela);
    }

    // ------------------------------------------------------------------ C. revisão

    [AvaloniaFact]
    public async Task C1_abre_o_livro_e_anda_pelos_termos()
    {
        // The review opens on the book's first term, 802 on folio 40.
        var (janela, tela) = await Baixar(await Ana("Vila"), "Óbito", "Livro C-3");
        Assert.True(Mostra(tela, "Termo 802  ·  Folha 40"));
        // Navigation buttons are found by their tooltip, since they show no text.
        Clicar(Todos<Button>(tela).First(b => ToolTip.GetTip(b) as string == "Próximo termo (Page Down)"));
        // The term after 802 is a missing record with no image, and it is shown with its own note.
        await Esperar(() => Mostra(tela, "Registro faltante: lançado sem imagem."));
        // PageDown and PageUp move through terms like the buttons do: forward to 804 on folio 41,
        // then back to 803.
        janela.KeyPressQwerty(PhysicalKey.PageDown, RawInputModifiers.None);
        await Esperar(() => Mostra(tela, "Termo 804  ·  Folha 41"));
        Assert.True(Mostra(tela, "Conferir: hora do óbito pouco legível."));
        janela.KeyPressQwerty(PhysicalKey.PageUp, RawInputModifiers.None);
        await Esperar(() => Mostra(tela, "Termo 803  ·  Folha 41"));
        Clicar(Todos<Button>(tela).First(b => ToolTip.GetTip(b) as string == "Termo anterior (Page Up)"));
        await Esperar(() => Mostra(tela, "Termo 802  ·  Folha 40"));

        // The counts are read at filter indices 1, 2 and 5, giving 2, 1 and 1. A name search with
        // the filter reset to 0 then gives 1 more.
        var filtro = Achar<ComboBox>(tela);
        var contagem = new List<string>();
        foreach (var i in new[] { 1, 2, 5 }) { filtro.SelectedIndex = i; contagem.Add(Achar<ListBox>(tela).ItemCount + ""); }
        filtro.SelectedIndex = 0;
        Achar<TextBox>(tela, t => t.Watermark == "Buscar termo, folha ou nome…").Text = "benedita";
        // Waiting on a condition that is always true lets the search be applied before the list is
        // counted.
        await Esperar(() => true);
        contagem.Add(Achar<ListBox>(tela).ItemCount + "");
        Assert.Equal(["2", "1", "1", "1"], contagem);

        // Back to the list and in again: the book reopens on the last term.
        Clicar(Botao(tela, "Livros"));
        // Going back to the list and reopening the book must land on the last term viewed, which
        // is 802 after the back-and-forth above.
        await Esperar(() => Mostra(janela, "Abrir revisão"));
        Clicar(Botao(Cartao(janela, "Livro C-3"), "Abrir revisão"));
        await Esperar(() => Todos<TelaRevisao>(janela).Any() && Mostra(janela, "Termo 802  ·  Folha 40"));
        await Fechar(janela);
    }

    [AvaloniaFact]
    public async Task C2_corrige_salva_e_envia_ao_Venus_sozinho_ou_pelo_Enviar_agora()
    {
        var (janela, tela) = await Baixar(await Ana("Vila"), "Nascimento", "Livro A-12");
        string hashAntes;
        // The server hash is captured under the lock, so the test can later prove that the send
        // changed the term.
        lock (Trava) hashAntes = Servidor(11, 1102).Hash;
        Texto(tela, "Nome da Mãe").Text = "Sandra Regina de Alves";
        var cidade = Achar<AutoCompleteBox>(tela);
        Assert.Equal("Digite para buscar (ex.: Coroatá)", cidade.Watermark);
        // City input is typed in lowercase without accents. Losing focus replaces it with the
        // canonical name and shows that city's IBGE code.
        cidade.Text = "embu-guacu/sp";   // um nome com hífen
        // Each always-true wait yields once, so the text change and the focus loss are handled
        // before the next step.
        await Esperar(() => true);
        cidade.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        await Esperar(() => true);
        Assert.Equal("Embu-Guaçu/SP", cidade.Text);
        Assert.True(Mostra(tela, "Código IBGE: 3590102"));
        // A second city must replace the first one's name and code, not keep the old code.
        cidade.Text = "campinas/sp";
        await Esperar(() => true);
        cidade.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        await Esperar(() => true);
        Assert.Equal("Campinas/SP", cidade.Text);
        Assert.True(Mostra(tela, "Código IBGE: 3509502"));
        // Ctrl+S saves locally, and the status line says the change is waiting to be sent.
        janela.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);
        await Esperar(() => Mostra(tela, "Salvo neste computador · aguardando envio ao Vênus."));

        // The sync loop started at login sends it.
        await Esperar(() => Mostra(tela, "2 de 4 revisados") && !Mostra(tela, "aguardando envio"), 30, "envio automático");
        var livro = janela.Ctx.Repositorio.Abrir(3, 1, 11)!;
        lock (Trava)
        {
            // The sent term carries the edited fields, status Revisado, reviewer 3, and a review
            // time from the last minute.
            var t = Servidor(11, 1102);
            Assert.Equal(("Sandra Regina de Alves", "Campinas/SP", "3509502", "Revisado", 3),
                (t.Valor("nome_mae"), t.Valor("naturalidade"), t.Valor("naturalidade_ibge"), t.Status, t.RevisadoPor));
            Assert.True(t.RevisadoEm > DateTime.Now.AddMinutes(-1));
            Assert.NotEqual(hashAntes, t.Hash);
            // The local HashBase follows the new server hash, so the next save of this term does
            // not report a conflict.
            Assert.Equal(t.Hash, Local(livro, 1102).HashBase);
            // Only the first six characters of the server's CNJ registration are compared, as a
            // prefix of the displayed line.
            Assert.StartsWith("Matrícula CNJ: " + t.MatriculaCnj![..6], Todos<TextBlock>(tela).First(x => x.Text!.StartsWith("Matrícula")).Text);
        }

        // With automatic sending off, only "Enviar agora" sends.
        janela.Ctx.Sync.Automatico = false;
        // Selecting another term through the list loads it into the form.
        Achar<ListBox>(tela).SelectedItem = Local(livro, 1103);
        Texto(tela, "Nome do Registrado").Text = "Pedro Henrique Alves";
        // Ctrl+Enter saves and moves on, so the next term, 4504, becomes the one shown.
        janela.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.Control);
        await Esperar(() => Mostra(tela, "Termo 4504  ·  Folha 1"));
        // The 2.5-second pause gives an automatic send the chance to happen. The status must still
        // be Pendente afterwards.
        await Task.Delay(2500);
        lock (Trava) Assert.Equal("Pendente", Servidor(11, 1103).Status);
        // The manual send delivers the pending term and marks it Revisado.
        Clicar(Botao(tela, "Enviar agora"));
        Assert.Contains("Tudo enviado", await Responder("Envio concluído", "OK"));
        lock (Trava) Assert.Equal(("Pedro Henrique Alves", "Revisado"), (Servidor(11, 1103).Valor("nome_registrado"), Servidor(11, 1103).Status));
        await Fechar(janela);
    }

    [AvaloniaFact]
    public async Task C3_conflito_resolvido_mantendo_a_minha_ou_usando_a_do_Venus()
    {
        var janela = await Ana("Vila");
        // Sending is manual, so both conflicts are found in a single send.
        janela.Ctx.Sync.Automatico = false;
        var (_, tela) = await Baixar(janela, "Óbito", "Livro C-3");
        var livro = janela.Ctx.Repositorio.Abrir(3, 1, 13)!;
        lock (Trava)
        {
            // The server changes the same field on both terms before the local edits, so each
            // local save conflicts.
            Mudar(Servidor(13), 1302, "nome_pai", "Pedro de Souza Campos");
            Mudar(Servidor(13), 1304, "nome_pai", "Orlando Barbosa Júnior");
        }
        // This first edit applies to the term shown on opening, which is 1302, as the final server
        // value confirms.
        Texto(tela, "Nome do Pai").Text = "Pedro Souza";
        Clicar(Botao(tela, "Salvar"));
        Achar<ListBox>(tela).SelectedItem = Local(livro, 1304);
        Texto(tela, "Nome do Pai").Text = "Orlando Barbosa Jr.";
        Clicar(Botao(tela, "Salvar"));
        Clicar(Botao(tela, "Enviar agora"));
        // The send reports two conflicts. The open term, 1304, shows both versions of the field
        // side by side.
        Assert.Contains("2 termo(s) com conflito para resolver", await Responder("Envio", "OK"));
        Assert.True(Mostra(tela, "Nome do Pai:  sua versão \"Orlando Barbosa Jr.\"  ·  no Vênus \"Orlando Barbosa Júnior\""));
        Quadro(janela, "c3-conflito");

        // Taking the server's version asks for confirmation first, because the local text is
        // thrown away.
        Clicar(Botao(tela, "Usar a do Vênus"));
        await Responder("O que você digitou neste termo será descartado.", "Usar a do Vênus");
        Assert.Equal("Orlando Barbosa Júnior", Texto(tela, "Nome do Pai").Text);
        Achar<ListBox>(tela).SelectedItem = Local(livro, 1302);
        // Keeping the local version of 1302 lets the next send overwrite the server value.
        Clicar(Botao(tela, "Manter a minha"));
        Clicar(Botao(tela, "Enviar agora"));
        Assert.Contains("Tudo enviado", await Responder("Envio concluído", "OK"));
        lock (Trava)
        {
            // Term 1302 gets the local value and is marked reviewed. Term 1304 keeps the server
            // value and its extracted status, so it is not marked reviewed.
            Assert.Equal(("Pedro Souza", "Revisado"), (Servidor(13, 1302).Valor("nome_pai"), Servidor(13, 1302).Status));
            Assert.Equal(("Orlando Barbosa Júnior", "Extraido"), (Servidor(13, 1304).Valor("nome_pai"), Servidor(13, 1304).Status));
        }
        // After both resolutions, every local term is synced.
        Assert.All(livro.Termos, t => Assert.Equal(EstadoSync.Sincronizado, t.Estado));
        await Fechar(janela);
    }

    [AvaloniaFact]
    public async Task C3_termo_recusado_volta_a_fila_com_Tentar_de_novo()
    {
        var janela = await Ana("Vila");
        janela.Ctx.Sync.Automatico = false;
        var (_, tela) = await Baixar(janela, "Nascimento", "Livro A-12");
        VenusServidor.Termo fora;
        // The term object is held in fora and removed from the server list, so the send finds it
        // missing.
        lock (Trava) { fora = Servidor(11, 1102); Servidor(11).Termos.Remove(fora); }
        Texto(tela, "Nome do Pai").Text = "Paulo Alves";
        Clicar(Botao(tela, "Salvar"));
        Clicar(Botao(tela, "Enviar agora"));
        // The server refuses the term, and the refusal message is shown on the term itself.
        Assert.Contains("1 termo(s) recusado(s) pelo servidor", await Responder("Envio", "OK"));
        Assert.True(Mostra(tela, "O Vênus recusou este termo") && Mostra(tela, "Este termo não existe mais no servidor."));

        // Putting the same object back at index 1 lets the retried send update it, which the final
        // assertion reads through fora.
        lock (Trava) Servidor(11).Termos.Insert(1, fora);
        // "Try again" puts the refused term back in the queue as a pending save.
        Clicar(Botao(tela, "Tentar de novo"));
        Assert.True(Mostra(tela, "Salvo neste computador · aguardando envio ao Vênus."));
        Clicar(Botao(tela, "Enviar agora"));
        await Responder("Envio concluído", "OK");
        lock (Trava) Assert.Equal("Paulo Alves", fora.Valor("nome_pai"));
        await Fechar(janela);
    }

    [AvaloniaFact]
    public async Task C4_visualizador_com_zoom_ajuste_giro_e_abas_guarda_o_giro()
    {
        // The marriage book's term has both a front and a back image, so the viewer shows two
        // tabs.
        var (janela, tela) = await Baixar(await Ana("Vila"), "Casamento", "Livro B-7");
        var v = Achar<Controles.VisualizadorImagem>(tela);
        // Zoom reads the percentage TextBlock whose parent is a StackPanel, which skips the "100%"
        // button's own label.
        string Zoom() => Todos<TextBlock>(v).First(t => t.Text!.EndsWith('%') && t.Parent is StackPanel).Text!;
        Assert.Equal(["Frente", "Verso"], Todos<Button>(v).Take(2).Select(TextoDe));
        // The zoom chosen on opening is the fit zoom, kept to compare after "Ajustar".
        var ajustado = Zoom();
        Clicar(Botao(v, "100%"));
        Assert.Equal("100%", Zoom());
        // The plus button steps from 100% to 120%, and Ctrl+Minus steps back to 100%.
        Clicar(Botao(v, "+"));
        Assert.Equal("120%", Zoom());
        janela.KeyPressQwerty(PhysicalKey.Minus, RawInputModifiers.Control);
        Assert.Equal("100%", Zoom());
        Clicar(Botao(v, "Ajustar"));
        Assert.Equal(ajustado, Zoom());
        Clicar(Botao(v, "Verso"));
        // The active tab is marked with the "primario" class.
        Assert.Contains("primario", Botao(v, "Verso").Classes);
        // The rotate button and Ctrl+R each turn the image 90 degrees, so together they give 180.
        Clicar(Botao(v, "↻"));
        janela.KeyPressQwerty(PhysicalKey.R, RawInputModifiers.Control);
        Assert.Equal(180, v.Rotacao);
        Quadro(janela, "c4-girado");

        Clicar(Botao(tela, "Livros"));
        await Esperar(() => Mostra(janela, "Abrir revisão"));
        Clicar(Botao(Cartao(janela, "Livro B-7"), "Abrir revisão"));
        await Esperar(() => Todos<TelaRevisao>(janela).Any());
        // The rotation is saved on the local term and restored when the review reopens.
        Assert.Equal(180, Achar<Controles.VisualizadorImagem>(janela).Rotacao);
        Assert.Equal(180, Local(janela.Ctx.Repositorio.Abrir(3, 1, 12)!, 1202).RotacaoVisual);
        await Fechar(janela);
    }

    [AvaloniaFact]
    public async Task C5_edicao_do_livro_vai_ao_Venus_e_o_livro_local_fica_igual_ao_do_servidor()
    {
        var (janela, tela) = await Baixar(await Ana("Vila"), "Casamento", "Livro B-7");
        var livro = janela.Ctx.Repositorio.Abrir(3, 1, 12)!;
        // AbrirEdicao returns the edit window and a helper that selects a single term by its
        // number.
        var (edicao, selecionar) = await AbrirEdicao(tela);
        // The Vênus answers only once the edits are done: until then they all stay queued here.
        var solta = new TaskCompletionSource();
        // Porteiro holds every edit request until solta is completed. Until then, all the edits
        // below stay in the local queue.
        Porteiro = async (ctx, proximo) => { if (ctx.Request.Path.Value!.EndsWith("termos/edicao")) await solta.Task; await proximo(); };

        selecionar("1203");
        Clicar(Botao(edicao, "Inserir depois"));
        await Formulario("Inserir termos depois", "Inserir");
        selecionar("1201");
        Clicar(Botao(edicao, "Inverter frente e verso"));
        selecionar("1202");
        Clicar(Botao(edicao, "Excluir"));
        await Responder("Excluir o termo 1202", "Excluir");
        Clicar(Botao(edicao, "Renumerar sequência…"));
        await Formulario("Renumerar a sequência", "Renumerar", ("Primeiro termo", "1301"), ("Primeira folha", "201"));
        // The selection is cleared before the year change, so it is not limited to one selected
        // term.
        Achar<ListBox>(edicao).SelectedItems!.Clear();
        Clicar(Botao(edicao, "Ano das datas…"));
        await Formulario("Ano das datas de registro", "Aplicar", ("Novo ano", "1993"));
        // The new year shows in the dates, and the inserted term is labeled as new and still to be
        // sent.
        Assert.True(Mostra(edicao, "20/06/1993") && Mostra(edicao, "novo · a enviar"));
        selecionar("1301");
        // Desfazer com o mesmo termo selecionado mostra as imagens como ficaram.
        bool Abas() => Todos<Button>(Achar<Controles.VisualizadorImagem>(edicao)).Any(b => TextoDe(b) == "Verso");
        Clicar(Botao(edicao, "Remover o verso"));
        Assert.False(Abas());
        // Undo restores the back image, and the viewer updates even though the selected term has
        // not changed.
        Clicar(Botao(edicao, "Desfazer"));
        Assert.True(Abas());
        selecionar("1303");
        // Replacing TopLevel's private storage provider with the Seletor proxy makes the file
        // picker return Seletor.Caminho without any system dialog.
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(edicao, DispatchProxy.Create<IStorageProvider, Seletor>());
        // The JPEG file is written and Seletor.Caminho is set in the same expression, so the
        // picker returns this file.
        File.WriteAllBytes(Seletor.Caminho = Path.Combine(Raiz, "anexo.jpg"), Jpeg(500, 300));
        Clicar(Botao(edicao, "Anexar imagem…"));
        await Esperar(() => Mostra(edicao, "Imagem anexada (vai para o Vênus na fila)."));
        Quadro(edicao, "c5-edicao");
        // The edit window is closed before the held requests are released, so the whole queue goes
        // out afterwards.
        edicao.Close();
        solta.SetResult();

        // The sync loop sends the queue; the server applies it and the local book follows it.
        await Esperar(() => { lock (livro) return livro.Edicoes.Count == 0; }, 30, "fila de edições");
        lock (Trava)
        {
            var l = Servidor(12);
            // Renumbering from 1301 on folio 201 gives consecutive numbers to the three remaining
            // terms, 1202 having been deleted.
            Assert.Equal(["1301/201", "1302/202", "1303/203"], l.Termos.Select(t => $"{t.NumeroTermo}/{t.Folha}"));
            Assert.Equal((1301, 201), (l.TermoInicial, l.FolhaInicial));
            var t1 = l.AcharTermo(1201)!;
            // Term 1201 has its front and back swapped and its registration date moved to 1993.
            Assert.Equal(("termo_p002_verso.jpg", "termo_p001_frente.jpg", "20/06/1993"), (t1.ImagemTermo, t1.ImagemTermoVerso, t1.Valor("data_registro")));
            Assert.Null(l.AcharTermo(1202));
            // The inserted term is last. Its attached image name starts with the app prefix and
            // exists both on the server and locally.
            var novo = l.Termos[^1];
            Assert.StartsWith("termo_app_1_", novo.ImagemTermo);
            Assert.Equal((novo.ImagemTermo, true), (Local(livro, novo.Id).ImagemTermo, l.AcharImagem("termo", novo.ImagemTermo!) is not null));
            // The locally ordered terms must match the server's ids, numbers and hashes one for
            // one.
            lock (livro)
                Assert.Equal(l.Termos.Select(t => $"{t.Id}:{t.NumeroTermo}:{t.Hash}"),
                    EdicaoLivro.Ordenados(livro.Termos).Select(t => $"{t.Id}:{t.NumeroTermo}:{t.HashBase}"));
        }
        await Esperar(() => Mostra(tela, "Termo 1303 · fl. 203"), oQue: "lista renumerada");

        // A term renumbered by the edit is saved without a false conflict.
        Achar<ListBox>(tela).SelectedItem = livro.Termos.First(t => t.NumeroTermo == "1302");
        Texto(tela, "Regime de Bens").Text = "Separação total de bens";
        Clicar(Botao(tela, "Salvar"));
        // Saving warns that the first spouse's name is empty. Confirming saves anyway.
        await Responder("O nome do cônjuge 1 está vazio.", "Salvar");
        Clicar(Botao(tela, "Enviar agora"));
        Assert.Contains("Tudo enviado", await Responder("Envio", "OK"));
        lock (Trava) Assert.Equal("Separação total de bens", Servidor(12, 1203).Valor("regime_bens"));

        // Refreshing keeps one copy of the inserted term.
        var antes = livro.AtualizadoEm;
        Clicar(Botao(tela, "Atualizar"));
        await Esperar(() => Dialogo() is null && livro.AtualizadoEm != antes, oQue: "atualizar");
        // After the refresh the book still has three terms, so the inserted term is not
        // duplicated.
        lock (livro) Assert.Equal(3, livro.Termos.Count);
        await Fechar(janela);
    }

    [AvaloniaFact]
    public async Task C5_edicao_recusada_segura_a_fila_e_a_devolucao_ate_ser_descartada()
    {
        var (janela, tela) = await Baixar(await Ana("Vila"), "Nascimento", "Livro A-12");
        var livro = janela.Ctx.Repositorio.Abrir(3, 1, 11)!;
        var (edicao, selecionar) = await AbrirEdicao(tela);
        // Ana may register books but only reviews in this cartório: the server refuses the description.
        Clicar(Botao(edicao, "Dados do livro…"));
        await Formulario("Dados do livro", "Salvar", ("Descrição", "Nascimentos de 1985 (revisto)"));
        selecionar("4504");
        Clicar(Botao(edicao, "Inserir depois"));
        await Formulario("Inserir termos depois", "Inserir");
        // The server refuses the description change. The refusal is shown in the edit window
        // together with the server's reason.
        await Esperar(() => Mostra(edicao, "O Vênus recusou uma edição: Alterar os dados do livro"), 30, "recusa");
        Assert.True(Mostra(edicao, "Só administradores podem mudar a descrição e o ano do livro."));
        Quadro(edicao, "c5-recusa");
        edicao.Close();

        // Returning is blocked while the refused edit is still in the queue.
        Clicar(Botao(tela, "Devolver livro"));
        await Responder("Devolver o livro", "Devolver e apagar");
        Assert.Contains("Ainda há 1 alteração(ões) sem envio.", await Responder("Não foi possível concluir", "OK"));
        // Nothing from the queue reached the server: it still has four terms and the original
        // description.
        lock (Trava) Assert.Equal((4, "Livro A-12 — nascimentos de 1985"), (Servidor(11).Termos.Count, Servidor(11).Descricao));

        (edicao, _) = await AbrirEdicao(tela);
        // Discarding the refused edit unblocks the queue, so the insertion behind it goes out and
        // 4505 becomes the last term.
        Clicar(Botao(edicao, "Descartar esta edição"));
        await Responder("Descartar a edição", "Descartar");
        await Esperar(() => { lock (livro) return livro.Edicoes.Count == 0; }, 30, "fila de edições");
        lock (Trava) Assert.Equal("4505", Servidor(11).Termos.Last().NumeroTermo);
        // The local description goes back to the server's value after the discard.
        Assert.Equal("Livro A-12 — nascimentos de 1985", livro.Descricao);
        edicao.Close();
        await Fechar(janela);
    }

    [AvaloniaFact]
    public async Task C5_desfazer_a_insercao_que_ja_saiu_exclui_o_termo_no_Venus()
    {
        var (janela, tela) = await Baixar(await Ana("Vila"), "Nascimento", "Livro A-12");
        var livro = janela.Ctx.Repositorio.Abrir(3, 1, 11)!;
        var (edicao, selecionar) = await AbrirEdicao(tela);
        selecionar("4504");
        // The Vênus holds the insertion's answer: it is undone after it left.
        var (chegou, solta) = (false, new TaskCompletionSource());
        Porteiro = async (ctx, proximo) => { if (ctx.Request.Path.Value!.EndsWith("termos/edicao")) { chegou = true; await solta.Task; } await proximo(); };
        Clicar(Botao(edicao, "Inserir depois"));
        await Formulario("Inserir termos depois", "Inserir");
        // Undo is clicked only after the insertion is on its way, so it has to be undone on the
        // server too.
        await Esperar(() => chegou, oQue: "inserção a caminho");
        Clicar(Botao(edicao, "Desfazer"));
        solta.SetResult();
        // Provisional ids on the server show that the insertion was applied. An empty local queue
        // shows that the undo was sent after it.
        await Esperar(() => { lock (Trava) lock (livro) return Servidor(11).IdsProvisorios.Count > 0 && livro.Edicoes.Count == 0; }, 30, "fila de edições");
        lock (Trava)
        lock (livro)
        {
            // The insert and its undo cancel out: four terms remain, in the same order locally and
            // on the server.
            Assert.Equal(4, Servidor(11).Termos.Count);
            Assert.Equal(Servidor(11).Termos.Select(t => t.Id), EdicaoLivro.Ordenados(livro.Termos).Select(t => t.Id));
        }
        edicao.Close();
        await Fechar(janela);
    }

    [AvaloniaFact]
    public async Task C5_sem_conexao_a_edicao_espera_na_fila_e_nao_vira_recusa()
    {
        var janela = await Ana("Vila");
        var servidor = janela.Ctx.Config.Servidor;
        janela.Ctx.Sync.Automatico = false;
        var (_, tela) = await Baixar(janela, "Nascimento", "Livro A-12");
        // The address is changed after the download, so the book is local but every edit send
        // fails to connect.
        janela.Ctx.Config.Servidor = $"http://127.0.0.1:{PortaLivre()}";
        var (edicao, selecionar) = await AbrirEdicao(tela);
        selecionar("4504");
        Clicar(Botao(edicao, "Inserir depois"));
        await Formulario("Inserir termos depois", "Inserir");
        edicao.Close();
        Clicar(Botao(tela, "Enviar agora"));
        // A failed connection keeps the edit queued. It is reported as kept on the computer, not
        // as refused.
        Assert.Contains("Sem conexão · 1 alteração(ões) guardada(s) no computador", await Responder("Envio", "OK"));
        (edicao, _) = await AbrirEdicao(tela);
        // Reopening the edit window shows one edit waiting and no refusal message.
        Assert.True(Mostra(edicao, "1 edição(ões) aguardando envio") && !Mostra(edicao, "O Vênus recusou"));
        edicao.Close();

        // With the address restored, the queued insertion goes out and adds term 4505.
        janela.Ctx.Config.Servidor = servidor;
        Clicar(Botao(tela, "Enviar agora"));
        await Responder("Envio concluído", "OK");
        lock (Trava) Assert.Equal("4505", Servidor(11).Termos.Last().NumeroTermo);
        await Fechar(janela);
    }

    // ------------------------------------------------------------------ apoio

    /// <summary>O seletor de arquivos do sistema, que "escolhe" <see cref="Caminho"/>.</summary>
    public class Seletor : DispatchProxy
    {
        /// <summary>
        /// Caminho is static because the proxy is created by DispatchProxy and gets no constructor
        /// arguments. It must be an absolute path for new Uri to accept it.
        /// </summary>
        public static string Caminho = "";
        /// <summary>
        /// Calls are answered by member name. The picker returns one proxy file, whose Path and
        /// Name come from Caminho. Any other member returns default for value types and null
        /// otherwise.
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? a) => m!.Name switch
        {
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([Create<IStorageFile, Seletor>()]),
            "get_Path" => new Uri(Caminho),
            "get_Name" => Path.GetFileName(Caminho),
            _ => m.ReturnType.IsValueType ? Activator.CreateInstance(m.ReturnType) : null,
        };
    }

    /// <summary>Volta a lista ao tipo e filtro de partida (guardados entre telas) e para o envio.</summary>
    private static async Task Fechar(JanelaPrincipal janela)
    {
        janela.MostrarLivros();
        await Tipo(janela, "Nascimento");
        janela.Ctx.Encerrar();
        janela.Close();
    }

    /// <summary>Um stand-in novo e a Ana entrando no cartório dado.</summary>
    private static async Task<JanelaPrincipal> Ana(string cartorio) => await Entrar(await IniciarServidor(), "ana@venus.test", "ana123", cartorio);

    /// <summary>Escolhe o tipo na lateral e volta ao filtro "Todos" (tipo e filtro ficam guardados entre telas).</summary>
    private static async Task Tipo(JanelaPrincipal janela, string tipo)
    {
        // Waits until at least one card title shows, so the type buttons reflect a loaded list.
        await Esperar(() => Mostra(janela, "Livro "), oQue: "cartões");
        // A type button reads the type name, a space and its count. Only a visible one is clicked,
        // in case another copy of the label is hidden.
        Clicar(Todos<Button>(janela).First(b => TextoDe(b).StartsWith(tipo + " ") && b.IsEffectivelyVisible));
        Clicar(Todos<Button>(janela).First(b => TextoDe(b).StartsWith("Todos  ")));
    }

    /// <summary>Baixa o livro pelo cartão; devolve quando a revisão abre.</summary>
    private static async Task<(JanelaPrincipal, TelaRevisao)> Baixar(JanelaPrincipal janela, string tipo, string titulo)
    {
        await Tipo(janela, tipo);
        // Waiting for the city list lets the review's city field resolve names as soon as it
        // opens.
        await Esperar(() => janela.Ctx.Cidades.Carregadas, oQue: "cidades");
        Clicar(Botao(Cartao(janela, titulo), "Baixar para revisão"));
        await Esperar(() => Todos<TelaRevisao>(janela).Any(), oQue: "revisão");
        return (janela, Achar<TelaRevisao>(janela));
    }

    /// <summary>
    /// Clicks "Editar livro" and waits until the current dialog is the book edit window. The
    /// returned action replaces the list selection with the single term of the given number, and
    /// First throws if there is none.
    /// </summary>
    private static async Task<(Window, Action<string>)> AbrirEdicao(TelaRevisao tela)
    {
        Clicar(Botao(tela, "Editar livro"));
        await Esperar(() => Dialogo() is Telas.Edicao.JanelaEdicaoLivro, oQue: "edição");
        var edicao = Dialogo()!;
        var lista = Achar<ListBox>(edicao);
        return (edicao, numero =>
        {
            lista.SelectedItems!.Clear();
            lista.SelectedItems.Add(lista.Items.OfType<TermoLocal>().First(t => t.NumeroTermo == numero));
        });
    }

    /// <summary>Preenche um formulário (rótulo → valor) e confirma.</summary>
    private static async Task Formulario(string titulo, string botao, params (string Rotulo, string Valor)[] campos)
    {
        // Waits for the form with this title. Each label's TextBlock shares a StackPanel with its
        // TextBox, so the first TextBox there receives the value.
        await Esperar(() => Dialogo() is Telas.Painel.Formulario f && f.Title == titulo, oQue: titulo);
        var f = Dialogo()!;
        foreach (var (rotulo, valor) in campos)
            ((StackPanel)Todos<TextBlock>(f).First(t => t.Text == rotulo).Parent!).Children.OfType<TextBox>().First().Text = valor;
        Clicar(Botao(f, botao));
        // Waiting until the form is hidden makes sure the confirm click was handled before the
        // test continues.
        await Esperar(() => !f.IsVisible);
    }

    /// <summary>Espera um diálogo com esse texto e clica no botão dado; devolve o texto do diálogo.</summary>
    private static async Task<string> Responder(string texto, string botao)
    {
        // The dialog text is joined before the button is clicked, because the dialog goes away
        // after the click.
        await Esperar(() => Dialogo() is { } d && Mostra(d, texto), oQue: "diálogo " + texto);
        var d = Dialogo()!;
        var tudo = string.Join("\n", Todos<TextBlock>(d).Select(t => t.Text));
        Clicar(Botao(d, botao));
        await Esperar(() => !d.IsVisible);
        return tudo;
    }

    /// <summary>A caixa de texto de um campo do formulário da revisão, pelo rótulo.</summary>
    private static TextBox Texto(ILogical tela, string rotulo) =>
        Todos<TextBlock>(tela).First(t => t.Text == rotulo.ToUpperInvariant()).GetLogicalAncestors().OfType<StackPanel>()
            .First(s => Todos<TextBox>(s).Any()).GetLogicalDescendants().OfType<TextBox>().First();

    /// <summary>O cartão do livro com esse título na lista de livros.</summary>
    private static Control Cartao(ILogical raiz, string titulo) =>
        Todos<TextBlock>(raiz).First(t => t.Text == titulo && t.IsEffectivelyVisible)
            .GetLogicalAncestors().OfType<Control>().First(c => c.Parent is UniformGrid { Columns: < 4 });

    /// <summary>
    /// Card titles are the TextBlocks that start with "Livro " at font size 16, which skips other
    /// text that starts the same way.
    /// </summary>
    private static List<string?> Titulos(ILogical raiz) =>
        Todos<TextBlock>(raiz).Where(t => t.Text?.StartsWith("Livro ") == true && t.FontSize == 16).Select(t => t.Text).ToList();

    /// <summary>Escolhe um item do menu "Mais ações" do cartão.</summary>
    private static void Acao(Control cartao, string item) =>
        Todos<Button>(cartao).Select(b => b.Flyout).OfType<MenuFlyout>().SelectMany(m => m.Items.OfType<MenuItem>())
            .First(m => (string?)m.Header == item).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>
    /// This is the same lock object the server state uses, so the test's reads and changes do not
    /// interleave with request handling.
    /// </summary>
    private static object Trava => EstadoDoServidor.Trava;
    /// <summary>
    /// First throws if the local book has no term with that id.
    /// </summary>
    private static TermoLocal Local(LivroLocal livro, int termo) => livro.Termos.First(t => t.Id == termo);

    /// <summary>O livro (ou o termo) como o stand-in guarda agora (usar dentro de lock (Trava)).</summary>
    private static VenusServidor.Livro Servidor(int livro) => EstadoDoServidor.AcharLivro(livro)!;
    /// <summary>
    /// Both overloads assume the book and term exist and must run under lock (Trava).
    /// </summary>
    private static VenusServidor.Termo Servidor(int livro, int termo) => Servidor(livro).AcharTermo(termo)!;

    /// <summary>Um campo do termo muda no servidor (outra pessoa, pela web): novo hash.</summary>
    private static void Mudar(VenusServidor.Livro l, int termo, string campo, string valor)
    {
        // All callers hold lock (Trava). Tocar runs after the change, so the new hash reflects the
        // new value.
        var t = l.AcharTermo(termo)!;
        t.Campos[campo] = valor;
        t.Tocar();
    }

    /// <summary>
    /// Produces a blank JPEG of the given size, filled with one color and encoded at quality 80.
    /// Only its dimensions matter to the tests, as with the width check after download.
    /// </summary>
    internal static byte[] Jpeg(int largura, int altura)
    {
        using var bmp = new SKBitmap(largura, altura);
        using var c = new SKCanvas(bmp);
        c.Clear(new SKColor(240, 235, 220));
        using var img = SKImage.FromBitmap(bmp);
        return img.Encode(SKEncodedImageFormat.Jpeg, 80).ToArray();
    }
}
