/*
 * Drives the headless app through registering new books and through the background upload queue,
 * then checks what reached the local Vênus server started by Apoio. Helpers write input files
 * (PDFs with the core's own PDF writer, PNG or JPEG with SkiaSharp, multi-page TIFFs with
 * LibTiff), and Seletor answers the platform file picker, so clicking a button "chooses" those
 * files. Each test logs in, opens JanelaNovoLivro through AbrirNovoLivro, picks files, waits on
 * visible UI text and then reads the server's Estado. Tests that hold, drop or abort requests
 * install Apoio.Porteiro and reset it to null in finally, because that static is shared by every
 * later test.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using BitMiracle.LibTiff.Classic;
using GalraRio.Nucleo;
using GalraRio.Nucleo.Pdf;
using GalraRio.Telas;
using SkiaSharp;
using Xunit;
using static GalraRio.Tests.Apoio;

namespace GalraRio.Tests;

/// <summary>Cadastro de livros novos (PDF, PDF único, imagens, termo a termo) e a fila de envio em segundo plano.</summary>
public class CadastroTests
{
    // ------------------------------------------------------------------ entradas feitas pelo teste

    private static string Entrada(string nome) =>
        Path.Combine(Directory.CreateDirectory(Path.Combine(Raiz, "entradas")).FullName, nome);

    /// <summary>Uma página em faixas horizontais de cores (para conferir os recortes) com um texto.</summary>
    private static SKBitmap Pagina(string texto, params SKColor[] faixas)
    {
        // The page is 600 by 900, and n bands each get a height of 900/n: three bands cover 0–300,
        // 300–600 and 600–900. The crop checks depend on this, since each third of the page is
        // then a single colour.
        var bmp = new SKBitmap(600, 900);
        using var c = new SKCanvas(bmp);
        c.Clear(SKColors.White);
        // With no bands the page stays plain white.
        for (var i = 0; i < faixas.Length; i++)
            c.DrawRect(0, i * 900f / faixas.Length, 600, 900f / faixas.Length, new SKPaint { Color = faixas[i] });
        // The text sits near the top, inside the first band and away from the point that Cor
        // samples.
        c.DrawText(texto, 40, 80, new SKPaint { Color = SKColors.Black, TextSize = 48, IsAntialias = true });
        return bmp;
    }

    private static string Imagem(string nome, SKBitmap bmp)
    {
        // Only a ".png" suffix selects PNG. Any other name, ".jpg" included, is encoded as JPEG at
        // quality 90.
        var formato = nome.EndsWith(".png") ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg;
        File.WriteAllBytes(Entrada(nome), bmp.Encode(formato, 90).ToArray());
        // Entrada rebuilds the same path and creates the folder again if it is missing.
        return Entrada(nome);
    }

    /// <summary>Um PDF do próprio núcleo: cada página com moldura e texto; a primeira pode levar um JPEG.</summary>
    private static string Pdf(string nome, int paginas, byte[]? jpeg = null)
    {
        // The PDF is built with the app's own writer, so the page count the app will read is known
        // in advance.
        var doc = new DocumentoPdf();
        // The JPEG is added to the document once and is drawn only on page 1, covering the whole
        // page.
        var img = jpeg is null ? null : doc.AdicionarJpeg(jpeg);
        var preto = new CorPdf(0, 0, 0);
        for (var p = 1; p <= paginas; p++)
        {
            var pg = doc.NovaPagina();
            if (img is not null && p == 1) pg.Imagem(img, 0, 0, pg.Largura, pg.Altura);
            // A frame inset 30 units from every edge, plus a line of text, gives each page visible
            // content.
            pg.Retangulo(30, 30, pg.Largura - 60, pg.Altura - 60, null, preto, 3);
            pg.Texto(60, 120, $"Livro de teste - pagina {p}", FontePdf.Negrito, 26, preto);
        }
        File.WriteAllBytes(Entrada(nome), doc.Gerar());
        return Entrada(nome);
    }

    /// <summary>Um TIFF de várias páginas (RGB, sem compressão), como os escâneres gravam.</summary>
    private static string Tiff(string nome, params SKBitmap[] paginas)
    {
        // The using block closes the file only after every page directory has been written.
        using (var tif = BitMiracle.LibTiff.Classic.Tiff.Open(Entrada(nome), "w"))
            for (short p = 0; p < paginas.Length; p++)
            {
                // Each page repeats all its tags, because each WriteDirectory call starts a fresh
                // directory that inherits nothing.
                var bmp = paginas[p];
                tif.SetField(TiffTag.IMAGEWIDTH, bmp.Width);
                tif.SetField(TiffTag.IMAGELENGTH, bmp.Height);
                tif.SetField(TiffTag.SAMPLESPERPIXEL, 3);
                tif.SetField(TiffTag.BITSPERSAMPLE, 8);
                tif.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
                tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                tif.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
                // A single strip holds the whole image, so a page's rows are written as one
                // contiguous block.
                tif.SetField(TiffTag.ROWSPERSTRIP, bmp.Height);
                tif.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
                // PAGENUMBER takes the zero-based page index together with the total page count.
                tif.SetField(TiffTag.PAGENUMBER, p, (short)paginas.Length);
                // One row buffer of 3 bytes per pixel (RGB); the bitmap's alpha channel is
                // dropped.
                var linha = new byte[bmp.Width * 3];
                for (var y = 0; y < bmp.Height; y++)
                {
                    for (var x = 0; x < bmp.Width; x++)
                    {
                        var px = bmp.GetPixel(x, y);
                        (linha[x * 3], linha[x * 3 + 1], linha[x * 3 + 2]) = (px.Red, px.Green, px.Blue);
                    }
                    // Rows must be written in order from 0 to Height−1 for the strip to fill
                    // correctly.
                    tif.WriteScanline(linha, y);
                }
                // WriteDirectory closes the current page, so the next loop iteration starts a new
                // one.
                tif.WriteDirectory();
            }
        return Entrada(nome);
    }

    /// <summary>A cor no meio de uma imagem guardada (JPEG perde um pouco: compara de perto).</summary>
    private static void Cor(SKColor esperada, byte[] imagem)
    {
        // Accepts either PNG or JPEG bytes; Decode detects the format itself.
        using var bmp = SKBitmap.Decode(imagem);
        // Samples the horizontal centre at three quarters of the height. On a single-colour page
        // this lands well below the text, and on a one-third crop it stays inside that crop's
        // band.
        var px = bmp.GetPixel(bmp.Width / 2, bmp.Height * 3 / 4);
        // The sum of channel differences must stay under 40 to allow for JPEG loss. For example,
        // red (255,0,0) decoded as (250,8,5) gives 5+8+5 = 18 and passes.
        Assert.True(Math.Abs(px.Red - esperada.Red) + Math.Abs(px.Green - esperada.Green) + Math.Abs(px.Blue - esperada.Blue) < 40,
            $"cor {px} em vez de {esperada}");
    }

    // ------------------------------------------------------------------ o seletor de arquivos do sistema

    /// <summary>O diálogo de arquivos do sistema: devolve o que o teste "escolheu" (as interfaces do
    /// Avalonia não se implementam à mão: um DispatchProxy responde por elas).</summary>
    public class Seletor : System.Reflection.DispatchProxy
    {
        /// <summary>
        /// Set by EscolherArquivos just before the click. OpenFilePickerAsync swaps it for an empty
        /// array, so a second picker opening without a new setting returns no files.
        /// </summary>
        public static string[] Proximos = [];
        /// <summary>
        /// Holds the path only on proxies made by ArquivoDe. The storage-provider proxy leaves it
        /// null.
        /// </summary>
        public string? Caminho;

        /// <summary>
        /// Each chosen path becomes its own proxy implementing IStorageFile, and every call on it
        /// goes through Invoke below.
        /// </summary>
        private static IStorageFile ArquivoDe(string caminho)
        {
            var f = Create<IStorageFile, Seletor>();
            ((Seletor)(object)f).Caminho = caminho;
            return f;
        }

        /// <summary>
        /// Dispatches on the member name; property reads arrive as "get_" plus the property name.
        /// Any member not listed returns the default of its return type: false or 0 for value
        /// types, null for reference types.
        /// </summary>
        protected override object? Invoke(System.Reflection.MethodInfo? m, object?[]? args) => m!.Name switch
        {
            "get_CanOpen" => true,
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(
                Interlocked.Exchange(ref Proximos, []).Select(ArquivoDe).ToList()),
            "get_Name" => System.IO.Path.GetFileName(Caminho),
            "get_Path" => new Uri(Caminho!),
            "OpenReadAsync" => Task.FromResult<Stream>(File.OpenRead(Caminho!)),
            "Dispose" => null,
            _ => m.ReturnType.IsValueType ? Activator.CreateInstance(m.ReturnType) : null,
        };
    }

    /// <summary>Escolhe os arquivos no "diálogo do sistema" aberto pelo botão dado.</summary>
    private static void EscolherArquivos(Window onde, string botao, params string[] caminhos)
    {
        // Puts the proxy into TopLevel's private _storageProvider field, so this window's file
        // pickers reach Seletor. This relies on that field keeping its name.
        typeof(TopLevel).GetField("_storageProvider", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .SetValue(onde, System.Reflection.DispatchProxy.Create<IStorageProvider, Seletor>());
        // Must be set before the click, because the button's handler is what opens the picker and
        // reads these paths.
        Seletor.Proximos = caminhos;
        Clicar(Botao(onde, botao));
    }

    // ------------------------------------------------------------------ a tela

    private static JanelaNovoLivro NovoLivro => Abertas.OfType<JanelaNovoLivro>().Last();

    /// <summary>TelaLivros "Novo livro" → dados do livro → Continuar: devolve a janela no passo do conteúdo.</summary>
    private static async Task<JanelaNovoLivro> AbrirNovoLivro(JanelaPrincipal janela, string tipo, string numero,
        string modo = "Normal", int termoInicial = 1, int folhaInicial = 1, int? termosPorPagina = null)
    {
        // The book list loads asynchronously after login, so the button may not be there yet.
        await Esperar(() => Todos<Button>(janela).Any(b => TextoDe(b) == "Novo livro" && b.IsEffectivelyVisible), oQue: "Novo livro");
        Clicar(Botao(janela, "Novo livro"));
        await Esperar(() => Abertas.OfType<JanelaNovoLivro>().Any(), oQue: "janela do cadastro");
        var w = NovoLivro;
        Todos<ComboBox>(w).First().SelectedIndex = Array.IndexOf(TiposLivro.Todos, tipo);
        // The modes are buttons labelled "Normal", "PDF único", "Imagens" and so on.
        Clicar(Botao(w, modo));
        // The text boxes are reached by position: 0 is the book number, 1 the year, 3 the first
        // term and 4 the first folha. Box 2 is left as it is.
        var caixas = Todos<TextBox>(w).ToList();
        caixas[0].Text = numero;
        caixas[1].Text = "1990";
        caixas[3].Text = termoInicial.ToString();
        caixas[4].Text = folhaInicial.ToString();
        // The division ComboBox is the one whose first item reads "1 termo por página". For
        // example, termosPorPagina 3 selects index 2.
        if (termosPorPagina is { } tpp) Todos<ComboBox>(w).First(c => (string?)c.Items[0] == "1 termo por página").SelectedIndex = tpp - 1;
        Clicar(Botao(w, "Continuar"));
        // Either text counts as reaching the content step, because the file-drop panel and the
        // term-by-term panel show different wording.
        await Esperar(() => Mostra(w, "Arraste") || Mostra(w, "Número do termo"), oQue: "passo do conteúdo");
        return w;
    }

    /// <summary>Espera o botão ficar habilitado (as páginas contadas) e clica.</summary>
    private static async Task ClicarQuandoPronto(Window w, string texto)
    {
        // The button stays disabled until the chosen files have been read, so clicking early would
        // do nothing.
        await Esperar(() => Todos<Button>(w).Any(b => TextoDe(b) == texto && b.IsEffectivelyVisible && b.IsEnabled), oQue: texto);
        Clicar(Botao(w, texto));
    }

    /// <summary>O cartão (na lista de livros) cujo título é o dado.</summary>
    private static Border Cartao(ILogical tela, string titulo) =>
        Todos<Border>(tela).Last(b => Todos<TextBlock>(b).Any(t => t.Text == titulo) && Todos<Button>(b).Any());

    /// <summary>Fecha as mensagens abertas sobre a janela principal (ex.: "Livro enviado").</summary>
    private static void FecharMensagens()
    {
        // Closes only windows whose exact type is Window. Subclasses such as JanelaNovoLivro,
        // JanelaFila and JanelaConferencia stay open.
        foreach (var w in Abertas.Where(w => w is not JanelaPrincipal && w.GetType() == typeof(Window)).ToList()) w.Close();
    }

    /// <summary>O stand-in com o porteiro (<see cref="Apoio.Porteiro"/>) na frente.</summary>
    private static async Task<(string Url, VenusServidor.Estado Estado)> ServidorComPorteiro() => (await IniciarServidor(), EstadoDoServidor);

    /// <summary>
    /// Takes the card's first button that has a MenuFlyout and raises Click on the item with the
    /// given header, without opening the menu.
    /// </summary>
    private static void ClicarMenu(Border cartao, string item) =>
        ((MenuFlyout)Todos<Button>(cartao).First(b => b.Flyout is MenuFlyout).Flyout!).Items.OfType<MenuItem>()
            .First(m => (string?)m.Header == item).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>O tipo de livro no menu lateral da lista (a escolha fica guardada entre telas: volte ao fim).</summary>
    private static void Tipo(JanelaPrincipal janela, string nome) =>
        Clicar(Todos<Button>(Achar<TelaLivros>(janela)).First(b => TextoDe(b).StartsWith(nome + " ")));

    // ------------------------------------------------------------------ D1–D2

    [AvaloniaFact]
    public async Task Livro_novo_de_um_pdf_vai_pela_fila_e_volta_para_revisao()
    {
        // The server starts from its seed state, so the cartório and the book numbers used below
        // are known.
        var servidor = await IniciarServidor();
        var janela = await Entrar(servidor, "ana@venus.test", "ana123", "Serra Azul");
        // Three pages with the default division of two terms per page.
        var pdf = Pdf("a77.pdf", 3);

        // Setting the first term to 101 and the first folha to 10 makes the numbering in the
        // preview and on the server easy to check.
        var w = await AbrirNovoLivro(janela, TiposLivro.Nascimento, "77", termoInicial: 101, folhaInicial: 10);
        EscolherArquivos(w, "Escolher arquivos…", pdf);
        // 3 pages × 2 terms give 6 terms, 101 to 106. A folha holds two pages (front and back), so
        // pages 1–2 fall on folha 10 and page 3 on folha 11.
        await Esperar(() => Mostra(w, "3 página(s) → 6 termo(s): do 101 ao 106, folhas 10 a 11."), oQue: "prévia");
        await ClicarQuandoPronto(w, "Preparar e enviar");
        await Esperar(() => Mostra(w, "Livro enviado"), 60, "envio");
        Assert.True(Mostra(w, "3 página(s) e 6 termo(s) estão no Vênus."));
        Quadro(w, "cadastro-pdf-enviado");

        // Single proves that the queue created the book exactly once.
        var livro = EstadoDoServidor.Livros.Single(l => l.NumeroLivro == "77" && l.CartorioId == 2);
        Assert.Equal(3, livro.TotalPaginas);
        var termos = livro.Termos.OrderBy(t => t.NumeroTermo).ToList();
        Assert.Equal(["101", "102", "103", "104", "105", "106"], termos.Select(t => t.NumeroTermo));
        // Follows from the preview: four terms on folha 10 (pages 1–2) and two on folha 11 (page
        // 3).
        Assert.Equal(["10", "10", "10", "10", "11", "11"], termos.Select(t => t.Folha));
        Assert.Equal([1, 1, 2, 2, 3, 3], termos.Select(t => t.PaginaNumero ?? 0));
        // With two terms per page, the first of each pair is the top half and the second the
        // bottom half.
        Assert.Equal(["superior", "inferior"], termos.Take(2).Select(t => t.PosicaoNaPagina));
        Assert.All(termos, t => Assert.Equal("Pendente", t.Status));
        // Every term points to a stored crop, and each page image is kept as well.
        Assert.All(livro.Termos, t => Assert.NotNull(livro.AcharImagem("termo", t.ImagemTermo!)));
        Assert.Equal(3, livro.Imagens.Count(i => i.Tipo == "pagina"));

        Clicar(Botao(w, "Concluir"));
        // The "Livro enviado" message is a plain Window over the main window; it is closed so the
        // card can be read.
        FecharMensagens();
        await Esperar(() => Mostra(janela, "Livro A-77"), oQue: "cartão do livro");
        var cartao = Cartao(janela, "Livro A-77");
        // A book that has just been sent has no reviewed terms yet.
        Assert.True(Mostra(cartao, "0 de 6 termos revisados"));
        Clicar(Botao(cartao, "Baixar para revisão"));
        await Esperar(() => Todos<TelaRevisao>(janela).Any(), 30, "revisão");
        // The local copy must hold all six terms with every image downloaded, otherwise the review
        // would open with gaps.
        var local = janela.Ctx.Repositorio.Abrir(janela.Ctx.Config.UsuarioId, 2, livro.Id)!;
        Assert.Equal(6, local.Termos.Count);
        Assert.Equal(0, local.ImagensFaltando());
        Quadro(janela, "cadastro-pdf-revisao");
        janela.Close();
    }

    // ------------------------------------------------------------------ D3

    /// <summary>Um JPEG de ruído (não comprime): o PDF passa do tamanho de uma parte do envio.</summary>
    private static byte[] Ruido(int largura, int altura)
    {
        // An opaque RGBA bitmap whose pixels are filled directly below.
        using var bmp = new SKBitmap(new SKImageInfo(largura, altura, SKColorType.Rgba8888, SKAlphaType.Opaque));
        var bytes = new byte[largura * altura * 4];
        // The fixed seed makes the noise, and so the PDF size, the same on every run.
        new Random(7).NextBytes(bytes);
        System.Runtime.InteropServices.Marshal.Copy(bytes, 0, bmp.GetPixels(), bytes.Length);
        // Random noise barely compresses even at quality 95, which pushes the PDF past one upload
        // part, as the assert after it checks.
        return bmp.Encode(SKEncodedImageFormat.Jpeg, 95).ToArray();
    }

    [AvaloniaFact]
    public async Task Pdf_unico_sobe_em_partes_retoma_do_offset_e_o_servidor_mapeia()
    {
        // Each incoming request passes through the Porteiro set on the next line.
        var (url, estado) = await ServidorComPorteiro();
        // A segunda parte do PDF fica presa até o envio ser pausado: ao continuar, retoma do que o Vênus tem.
        var offsets = new List<long>();
        // Records the offset of every PDF part. Only the second part is held, until the client
        // aborts it, so that part never reaches the server.
        Porteiro = async (ctx, proximo) =>
        {
            if (ctx.Request.Path.Value!.EndsWith("/pdf-parte"))
            {
                // Requests can arrive on different threads, so the list is updated under a lock.
                lock (offsets) offsets.Add(long.Parse(ctx.Request.Query["offset"]!));
                if (offsets.Count == 2)
                {
                    // Waits until the client drops the request; the cancellation is swallowed and
                    // proximo is never called, so the server stores nothing for this part.
                    try { await Task.Delay(Timeout.Infinite, ctx.RequestAborted); } catch (OperationCanceledException) { }
                    return;
                }
            }
            // Every other request, including later parts, passes through unchanged.
            await proximo();
        };
        try
        {
            var janela = await Entrar(url, "ana@venus.test", "ana123", "Serra Azul");
            var pdf = Pdf("c9.pdf", 2, Ruido(3000, 3600));
            var tamanho = new FileInfo(pdf).Length;
            Assert.True(tamanho > ServicoCadastro.TamanhoPartePdf);

            // "PDF único" sends the PDF file itself rather than cropped pages.
            var w = await AbrirNovoLivro(janela, TiposLivro.Obito, "9", "PDF único", termoInicial: 401, folhaInicial: 7);
            EscolherArquivos(w, "Escolher arquivos…", pdf);
            await Esperar(() => Mostra(w, "2 página(s). O PDF vai inteiro para o Vênus"), oQue: "prévia");
            // The option is found by its label text.
            var mapear = Todos<RadioButton>(w).Single(r => Todos<TextBlock>(r).Any(t => t.Text == "Enviar e depois mapear e extrair no servidor"));
            // This option is enabled only after some later check in the window, so the test waits
            // before ticking it.
            await Esperar(() => mapear.IsEnabled, oQue: "extração no servidor liberada");
            mapear.IsChecked = true;
            await ClicarQuandoPronto(w, "Preparar e enviar");
            // The second part is now held, and the first one is stored on the server.
            await Esperar(() => offsets.Count == 2, 60, "segunda parte");
            // Pausing aborts the held request; continuing must then find out where to resume.
            Clicar(Botao(w, "Pausar"));
            await Esperar(() => Mostra(w, "Pausado") && Botao(w, "Continuar").IsEffectivelyVisible, oQue: "pausa");
            Clicar(Botao(w, "Continuar"));
            await Esperar(() => Mostra(w, "Livro enviado"), 90, "envio");
            Assert.True(Mostra(w, "O PDF (2 página(s)) está no Vênus. O servidor está mapeando os termos"));
            Quadro(w, "cadastro-pdf-unico");
            // With part size T the expected offsets are [0, T, T]: part 1 at 0, part 2 at T held
            // and dropped, then part 2 at T again, because the server reports that it has only T
            // bytes.
            Assert.Equal([0L, ServicoCadastro.TamanhoPartePdf, ServicoCadastro.TamanhoPartePdf], offsets);

            var livro = estado.Livros.Single(l => l.NumeroLivro == "9" && l.TipoLivro == "OBITO" && l.CartorioId == 2);
            Assert.Equal((true, "c9.pdf", tamanho, 2), (livro.PdfUnico, livro.PdfNome, livro.PdfTamanho, livro.TotalPaginas));
            // The resumed upload rebuilds the file byte for byte, with no part missing or
            // repeated.
            Assert.Equal(File.ReadAllBytes(pdf), estado.Envios[livro.Id].Pdf);
            // The server holds a thumbnail for each of the two pages.
            Assert.Equal([1, 2], estado.Envios[livro.Id].Miniaturas.Keys.Order());
            Assert.NotNull(livro.AcharImagem("pagina", "pagina_002.jpg"));
            // O mapeamento no servidor (área da extração) faz os termos a partir dessas páginas.
            await Esperar(() => { lock (estado.Trava) return livro.Termos.Count == 4; }, 30, "termos mapeados");
            Assert.Equal([1, 1, 2, 2], livro.Termos.Select(t => t.PaginaNumero ?? 0).Order());
            janela.Close();
        }
        finally { Porteiro = null; }
    }

    // ------------------------------------------------------------------ D5 (imagens e TIFF)

    [AvaloniaFact]
    public async Task Livro_vazio_do_servidor_recebe_imagens_e_tiff()
    {
        var servidor = await IniciarServidor();
        var janela = await Entrar(servidor, "ana@venus.test", "ana123", "Serra Azul");
        // Colour i belongs to page i+1, and the checks below rely on that order.
        SKColor[] cores = [SKColors.Red, SKColors.Green, SKColors.Blue, SKColors.Yellow];
        // The files are passed out of order. The assertions expect pag1 and pag2 first, then both
        // TIFF pages as pages 3 and 4.
        var arquivos = new[]
        {
            Tiff("pag3.tif", Pagina("3", cores[2]), Pagina("4", cores[3])),
            Imagem("pag1.jpg", Pagina("1", cores[0])),
            Imagem("pag2.png", Pagina("2", cores[1])),
        };
        // The book count from before the upload; if it is unchanged afterwards, the content went
        // into the existing book.
        var livros = EstadoDoServidor.Livros.Count;
        try
        {
            // The type chosen in the side menu persists across screens, so finally switches it
            // back to Nascimento for the tests that follow.
            Tipo(janela, "Óbito");
            await Esperar(() => Mostra(janela, "Livro C-2"), oQue: "livro vazio");
            // "Enviar conteúdo" on an empty server book opens the same registration window,
            // already tied to that book.
            Clicar(Botao(Cartao(janela, "Livro C-2"), "Enviar conteúdo"));
            await Esperar(() => Abertas.OfType<JanelaNovoLivro>().Any(), oQue: "janela do cadastro");
            var w = NovoLivro;
            Assert.True(Mostra(w, "Este livro já existe no Vênus, ainda sem conteúdo."));
            Clicar(Botao(w, "Imagens"));
            EscolherArquivos(w, "Escolher arquivos…", arquivos);
            // One term per page in this mode: 4 pages give 4 terms from 201 to 204, which comes
            // from the existing book and was not typed. Two pages per folha give folhas 1 to 2.
            await Esperar(() => Mostra(w, "4 página(s) → 4 termo(s): do 201 ao 204, folhas 1 a 2."), oQue: "prévia");
            await ClicarQuandoPronto(w, "Preparar e enviar");
            await Esperar(() => Mostra(w, "Livro enviado"), 60, "envio");
            Assert.True(Mostra(w, "4 página(s) e 4 termo(s) estão no Vênus."));

            // The count is unchanged, so no new book was created.
            Assert.Equal(livros, EstadoDoServidor.Livros.Count);
            var livro = EstadoDoServidor.AcharLivro(24)!;
            Assert.Equal((4, "Em revisão"), (livro.TotalPaginas, livro.Status));
            Assert.Equal(["201", "202", "203", "204"], livro.Termos.Select(t => t.NumeroTermo));
            Assert.Equal(["1", "1", "2", "2"], livro.Termos.Select(t => t.Folha));
            for (var p = 1; p <= 4; p++)
            {
                // Termo de página inteira: o Vênus copia a imagem da página (copia:"pagina").
                var t = livro.Termos[p - 1];
                Assert.Equal("inteira", t.PosicaoNaPagina);
                var pagina = livro.AcharImagem("pagina", $"pagina_{p:000}.jpg")!.Bytes;
                // Whole-page terms must hold the exact bytes of their page.
                Assert.Equal(pagina, livro.AcharImagem("termo", t.ImagemTermo!)!.Bytes);
                Cor(cores[p - 1], pagina);
            }

            Clicar(Botao(w, "Concluir"));
            FecharMensagens();
            // The card refreshes asynchronously; the download button appears only once the book
            // has terms.
            await Esperar(() => Todos<Button>(Cartao(janela, "Livro C-2")).Any(b => TextoDe(b) == "Baixar para revisão"), oQue: "livro com termos");
            Assert.True(Mostra(Cartao(janela, "Livro C-2"), "0 de 4 termos revisados"));
            Quadro(janela, "cadastro-livro-vazio-preenchido");
        }
        finally { Tipo(janela, "Nascimento"); }
        janela.Close();
    }

    // ------------------------------------------------------------------ D4

    [AvaloniaFact]
    public async Task Termo_a_termo_com_fotos_e_o_numero_que_ja_existe_vira_erro()
    {
        // The server with a Porteiro in front of it.
        var (url, estado) = await ServidorComPorteiro();
        // A primeira resposta do termo 1 se perde: o termo fica no Vênus e a nova tentativa ouve "já existe".
        var perder = 1;
        Porteiro = async (ctx, proximo) =>
        {
            if (ctx.Request.Path.Value!.EndsWith("/termo-manual") && Interlocked.Decrement(ref perder) == 0)
            {
                // The server handles the request and stores the term, but its reply is thrown away
                // and the connection aborted. The client sees a failure, retries, and is told that
                // the term already exists.
                ctx.Response.Body = Stream.Null;
                await proximo();
                ctx.Abort();
                return;
            }
            await proximo();
        };
        try
        {
            // Another account and cartório from the seed.
            var janela = await Entrar(url, "master@venus.test", "master123", "Vila Esperança");
            var w = await AbrirNovoLivro(janela, TiposLivro.Nascimento, "M1");
            Clicar(Botao(w, "Termo a termo"));
            await Esperar(() => Mostra(w, "Número do termo *"), oQue: "painel termo a termo");
            // Two images for one term become its front and back.
            EscolherArquivos(w, "Escolher imagens…", Imagem("t1-frente.png", Pagina("1F", SKColors.Red)),
                Imagem("t1-verso.jpg", Pagina("1V", SKColors.Green)));
            // The second text box is the folha.
            Todos<TextBox>(w).ElementAt(1).Text = "20";
            await ClicarQuandoPronto(w, "Adicionar termo");
            await Esperar(() => Mostra(w, "Termo 1 · folha 20 · 2 imagem(ns)"), oQue: "termo 1");
            // After a term is added, the term number moves on to the next one while the folha
            // stays as it was.
            Assert.Equal("2", Todos<TextBox>(w).First().Text);
            // A third image beyond front and back is stored as an extra.
            EscolherArquivos(w, "Escolher imagens…", Imagem("t2-a.jpg", Pagina("2A", SKColors.Blue)),
                Imagem("t2-b.jpg", Pagina("2B", SKColors.Yellow)), Imagem("t2-c.jpg", Pagina("2C", SKColors.Gray)));
            await ClicarQuandoPronto(w, "Adicionar termo");
            await Esperar(() => Mostra(w, "Termos prontos neste computador: 2"), oQue: "termo 2");
            // Typing 2 again reproduces a number already in the local list, which is rejected
            // before anything is sent.
            Todos<TextBox>(w).First().Text = "2";
            // The earlier input file is reused; only the repeated number matters here.
            EscolherArquivos(w, "Escolher imagens…", Entrada("t2-a.jpg"));
            await ClicarQuandoPronto(w, "Adicionar termo");
            await Esperar(() => Mostra(w, "O termo 2 já foi adicionado a este livro."), oQue: "número repetido aqui");
            // The count in the label is the number of terms waiting locally.
            await ClicarQuandoPronto(w, "Enviar ao Vênus (2)");
            await Esperar(() => Mostra(w, "Livro enviado"), 60, "envio");
            // Only term 2 counts as sent. Term 1 got "already exists" on its retry, even though it
            // reached the server on the lost attempt.
            Assert.True(Mostra(w, "1 termo(s) enviados ao Vênus."));
            Assert.True(Mostra(w, "O termo 1 já existe neste livro."));
            Quadro(w, "cadastro-termo-a-termo");

            var livro = estado.Livros.Single(l => l.NumeroLivro == "M1");
            // The server still ends up with both terms, each exactly once.
            Assert.Equal(["1", "2"], livro.Termos.Select(t => t.NumeroTermo));
            var (t1, t2) = (livro.Termos[0], livro.Termos[1]);
            // The folha typed for term 1 carried over to term 2.
            Assert.Equal(("20", "20"), (t1.Folha, t2.Folha));
            Cor(SKColors.Green, livro.AcharImagem("termo", t1.ImagemTermoVerso!)!.Bytes);
            // The third image of term 2 is its single extra.
            Cor(SKColors.Gray, livro.AcharImagem("termo", t2.ImagensExtras.Single())!.Bytes);
            janela.Close();
        }
        finally { Porteiro = null; }
    }

    // ------------------------------------------------------------------ D6

    [AvaloniaFact]
    public async Task Fila_pausa_tira_continua_de_onde_parou_e_espera_a_conexao()
    {
        var (url, estado) = await ServidorComPorteiro();
        // passam lets two page uploads through; later ones are held while segurar is true.
        // recebidas counts only the pages actually forwarded to the server.
        int passam = 2, recebidas = 0;
        bool segurar = true, semRede = false;
        Porteiro = async (ctx, proximo) =>
        {
            var rota = ctx.Request.Path.Value!;
            // With semRede set, every registration call is aborted before reaching the server,
            // which looks like a lost connection.
            if (semRede && rota.StartsWith("/api/app/cadastro")) { ctx.Abort(); return; }
            if (rota.EndsWith("/cadastro/pagina"))
            {
                // As duas primeiras páginas chegam; as outras ficam presas até o app desistir delas.
                if (segurar && Interlocked.Decrement(ref passam) < 0)
                {
                    // The held request ends only when the app abandons it, and proximo is never
                    // called for it.
                    try { await Task.Delay(Timeout.Infinite, ctx.RequestAborted); } catch (OperationCanceledException) { }
                    return;
                }
                // Counted only on pages that reach proximo, so aborted and held requests are left
                // out.
                Interlocked.Increment(ref recebidas);
            }
            await proximo();
        };
        try
        {
            var janela = await Entrar(url, "ana@venus.test", "ana123", "Serra Azul");
            // Shortens the pause between retries without a connection to one second, so the test
            // does not sit through the default.
            janela.Ctx.Fila.EsperaSemConexao = TimeSpan.FromSeconds(1);
            // One term per page, so 6 pages give 6 terms.
            var w = await AbrirNovoLivro(janela, TiposLivro.Nascimento, "66", termosPorPagina: 1);
            EscolherArquivos(w, "Escolher arquivos…", Pdf("a66.pdf", 6));
            await ClicarQuandoPronto(w, "Preparar e enviar");
            // passam below zero means a third page request has arrived and is being held.
            await Esperar(() => recebidas == 2 && passam < 0, 30, "duas páginas no Vênus");
            var livro = estado.Livros.Single(l => l.NumeroLivro == "66");

            // The queue button shows the number of jobs; this one is the only upload.
            Clicar(Todos<Button>(janela).First(b => TextoDe(b) == "Envios (1)"));
            await Esperar(() => Abertas.OfType<JanelaFila>().Any(), oQue: "janela da fila");
            var fila = Abertas.OfType<JanelaFila>().Single();
            Assert.True(Mostra(fila, "Enviando"));
            // Pausing from the card's menu must reach the queue window, the registration window
            // and the card itself.
            ClicarMenu(Cartao(janela, "Livro A-66"), "Pausar o envio");
            await Esperar(() => Mostra(fila, "Pausado") && Mostra(w, "Pausado") && Mostra(Cartao(janela, "Livro A-66"), "Envio pausado"), oQue: "pausa");
            Assert.True(Botao(w, "Continuar").IsEffectivelyVisible);
            // The remove button has only an icon, so it is found by its tooltip.
            Clicar(Todos<Button>(fila).Single(b => ToolTip.GetTip(b) is string d && d.StartsWith("Tirar da fila")));
            await Esperar(() => Mostra(fila, "Nenhum envio na fila."), oQue: "fila vazia");
            await Esperar(() => Mostra(w, "O envio foi interrompido. Continue de onde parou."), oQue: "envio interrompido");
            // Two pages, and so two terms, reached the server before the job was removed.
            Assert.True(Mostra(w, "2 de 6 página(s) já estão no Vênus."));
            Assert.Equal(2, livro.Termos.Count);

            // From now on every registration call fails, and no page is held any more.
            semRede = true;
            segurar = false;
            Clicar(Botao(w, "Continuar envio"));
            await Esperar(() => Mostra(w, "Sem conexão com o Vênus — tenta de novo sozinho") && Mostra(fila, "Sem conexão — tentando de novo"),
                30, "sem conexão");
            Quadro(fila, "cadastro-fila-sem-conexao");
            // Once the connection is back, the queue retries on its own after EsperaSemConexao.
            semRede = false;
            await Esperar(() => Mostra(w, "Livro enviado"), 40, "envio retomado sozinho");
            Assert.True(Mostra(w, "6 página(s) e 6 termo(s) estão no Vênus."));
            // Só as quatro que faltavam subiram de novo; nada duplicou.
            Assert.Equal(6, recebidas);
            Assert.Equal(["1", "2", "3", "4", "5", "6"], livro.Termos.Select(t => t.NumeroTermo));
            Assert.True(Mostra(fila, "6 página(s) e 6 termo(s) no Vênus"));
            Clicar(Botao(fila, "Limpar concluídos"));
            await Esperar(() => Mostra(fila, "Nenhum envio na fila."), oQue: "concluídos limpos");
            janela.Close();
        }
        finally { Porteiro = null; }
    }

    // ------------------------------------------------------------------ D7–D8

    [AvaloniaFact]
    public async Task Confere_os_recortes_e_descarta_o_cadastro_local()
    {
        var servidor = await IniciarServidor();
        var janela = await Entrar(servidor, "ana@venus.test", "ana123", "Serra Azul");
        // Three terms per page are cut from each page.
        var w = await AbrirNovoLivro(janela, TiposLivro.Nascimento, "55", termosPorPagina: 3);
        Clicar(Botao(w, "Imagens"));
        // One page with red, green and blue thirds, and no text.
        EscolherArquivos(w, "Escolher arquivos…", Imagem("faixas.png", Pagina("", SKColors.Red, SKColors.Green, SKColors.Blue)));
        var conferir = Achar<CheckBox>(w, c => (string?)c.Content == "Conferir os recortes antes de enviar");
        conferir.IsChecked = true;
        // Setting IsChecked does not raise Click, so the click is raised by hand for the window's
        // handler to run.
        conferir.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await ClicarQuandoPronto(w, "Preparar e enviar");
        // With checking turned on, preparation stops once the book is ready locally instead of
        // sending it.
        await Esperar(() => Mostra(w, "Livro pronto neste computador"), 30, "preparo");
        // 1 page × 3 terms = terms 1 to 3, all on folha 1.
        Assert.True(Mostra(w, "1 página(s) e 3 termo(s) recortado(s): do termo 1 ao 3, folhas 1 a 1."));
        // "Editar dados", outra divisão e "Voltar": o plano fica o de antes.
        ComboBox Divisao() => Todos<ComboBox>(w).First(c => (string?)c.Items[0] == "1 termo por página");
        // A different division chosen in "Editar dados" and then left with "Voltar" must be thrown
        // away.
        Clicar(Botao(w, "Editar dados"));
        Divisao().SelectedIndex = 0;
        Clicar(Botao(w, "Voltar"));
        await Esperar(() => Mostra(w, "Livro pronto neste computador"), oQue: "de volta");
        Clicar(Botao(w, "Editar dados"));
        // Index 2 (three per page) is still selected, so the discarded change did not stick.
        Assert.Equal(2, Divisao().SelectedIndex);
        Clicar(Botao(w, "Voltar"));

        Clicar(Botao(w, "Conferir recortes"));
        await Esperar(() => Abertas.OfType<JanelaConferencia>().Any(), oQue: "conferência");
        var conf = Abertas.OfType<JanelaConferencia>().Single();
        var lista = Achar<ListBox>(conf);
        // The three crops are labelled top, middle and bottom in page order.
        Assert.Equal(["Termo 1 · folha 1 · pág. 1 (superior)", "Termo 2 · folha 1 · pág. 1 (meio)", "Termo 3 · folha 1 · pág. 1 (inferior)"],
            lista.Items.Cast<string>());
        lista.SelectedIndex = 2;
        // Gives the selected crop time to render before the frame is captured.
        await Task.Delay(200);
        Quadro(conf, "cadastro-conferencia");
        // Reads the local registration record to find the crop files on disk.
        var cad = janela.Ctx.Cadastro.Repositorio.Listar(janela.Ctx.Config.UsuarioId, 2).Single();
        SKColor[] cores = [SKColors.Red, SKColors.Green, SKColors.Blue];
        for (var i = 0; i < 3; i++)
            Cor(cores[i], File.ReadAllBytes(Path.Combine(cad.PastaTermos, cad.Paginas[0].Termos[i].Arquivo)));
        conf.Close();
        // Closing leaves the registration ready locally; the card shows it below.
        Clicar(Botao(w, "Fechar"));

        await Esperar(() => Mostra(janela, "Livro A-55"), oQue: "cartão do cadastro");
        var cartao = Cartao(janela, "Livro A-55");
        Assert.True(Mostra(cartao, "Pronto para enviar"));
        ClicarMenu(cartao, "Descartar este cadastro");
        await Esperar(() => Abertas.Any(x => x.Title == "Descartar o cadastro"), oQue: "confirmação");
        Clicar(Botao(Abertas.Single(x => x.Title == "Descartar o cadastro"), "Descartar"));
        await Esperar(() => !Mostra(janela, "Livro A-55"), oQue: "cartão sumir");
        // Discarding deletes the local folder, and nothing was ever sent to the server.
        Assert.False(Directory.Exists(cad.Pasta));
        Assert.DoesNotContain(EstadoDoServidor.Livros, l => l.NumeroLivro == "55");
        janela.Close();
    }

    // ------------------------------------------------------------------ recusa do servidor; frente e verso

    [AvaloniaFact]
    public async Task Casamento_frente_e_verso_recusado_sem_permissao_e_continuado_depois()
    {
        var servidor = await IniciarServidor();
        var janela = await Entrar(servidor, "ana@venus.test", "ana123", "Serra Azul");
        // The user record on the server, whose permission the test switches off and on.
        var ana = EstadoDoServidor.Usuarios.Single(u => u.Email == "ana@venus.test");
        var w = await AbrirNovoLivro(janela, TiposLivro.Casamento, "8", termoInicial: 51, folhaInicial: 5);
        Clicar(Botao(w, "Imagens"));
        EscolherArquivos(w, "Escolher arquivos…", Imagem("b8-1.jpg", Pagina("1", SKColors.Red)),
            Imagem("b8-2.jpg", Pagina("2", SKColors.Green)), Imagem("b8-3.jpg", Pagina("3", SKColors.Blue)));
        // In Casamento mode each term takes a front and a back: 3 pages give 2 terms, the last
        // without a back. Each term gets its own folha, 5 and 6.
        await Esperar(() => Mostra(w, "3 página(s) → 2 termo(s): do 51 ao 52, folhas 5 a 6. A última página fica sem verso"), oQue: "prévia");
        // The server reads this flag on its own threads, so it is changed under the same lock.
        lock (EstadoDoServidor.Trava) ana.PodeCadastrar = false;
        await ClicarQuandoPronto(w, "Preparar e enviar");

        // Recusa de negócio: não tenta de novo, o cadastro fica guardado e diz o motivo.
        await Esperar(() => Mostra(w, "O envio parou") && Abertas.Any(x => x.Title == "Envio parou"), 30, "recusa");
        Assert.True(Mostra(w, "Você não tem permissão para cadastrar livros."));
        Assert.DoesNotContain(EstadoDoServidor.Livros, l => l.NumeroLivro == "8");
        // Closes that message so it does not count in later searches.
        FecharMensagens();

        lock (EstadoDoServidor.Trava) ana.PodeCadastrar = true;
        // Permission is back, so the stored registration can be sent again from the same window.
        Clicar(Botao(w, "Continuar em segundo plano"));
        await Esperar(() => Mostra(w, "Livro enviado"), 60, "envio");
        Assert.True(Mostra(w, "3 página(s) e 2 termo(s) estão no Vênus."));
        var livro = EstadoDoServidor.Livros.Single(l => l.NumeroLivro == "8" && l.TipoLivro == "CASAMENTO");
        Assert.Equal([("51", "5"), ("52", "6")], livro.Termos.Select(t => (t.NumeroTermo, t.Folha)));
        var (t1, t2) = (livro.Termos[0], livro.Termos[1]);
        byte[] Img(string tipo, string nome) => livro.AcharImagem(tipo, nome)!.Bytes;
        Cor(SKColors.Red, Img("termo", t1.ImagemTermo!));
        Cor(SKColors.Green, Img("termo", t1.ImagemTermoVerso!));
        // Page 3 has no page after it, so term 52 has no back.
        Assert.Null(t2.ImagemTermoVerso);
        Cor(SKColors.Blue, Img("termo", t2.ImagemTermo!));
        // A página 2 é o verso do termo 51: o Vênus a copia em vez de recebê-la de novo (pagina_copia).
        Assert.Equal(Img("termo", t1.ImagemTermoVerso!), Img("pagina", "pagina_002.jpg"));
        janela.Close();
    }

    // ------------------------------------------------------------------ a fila recomeça com a sessão

    [AvaloniaFact]
    public async Task Envio_interrompido_pela_troca_de_cartorio_continua_ao_voltar()
    {
        var (url, estado) = await ServidorComPorteiro();
        var segurar = true;
        Porteiro = async (ctx, proximo) =>
        {
            // Only the upload of the request whose form field "pagina" is "3" is held, and only
            // while segurar is true.
            if (segurar && ctx.Request.Path.Value!.EndsWith("/cadastro/pagina") && ctx.Request.Form["pagina"] == "3")
            {
                try { await Task.Delay(Timeout.Infinite, ctx.RequestAborted); } catch (OperationCanceledException) { }
                return;
            }
            await proximo();
        };
        try
        {
            var janela = await Entrar(url, "ana@venus.test", "ana123", "Serra Azul");
            var w = await AbrirNovoLivro(janela, TiposLivro.Nascimento, "33", termosPorPagina: 1);
            EscolherArquivos(w, "Escolher arquivos…", Pdf("a33.pdf", 4));
            await ClicarQuandoPronto(w, "Preparar e enviar");
            // Waits until the server holds three terms while the held request is still open.
            await Esperar(() => estado.Livros.SingleOrDefault(l => l.NumeroLivro == "33") is { Termos.Count: 3 }, 30, "3 páginas no Vênus");
            // Closing the window leaves the job running in the queue.
            Clicar(Botao(w, "Fechar"));

            // O menu "Trocar cartório" para o trabalho em segundo plano; entrar de novo o retoma.
            var menu = (MenuFlyout)Todos<Button>(janela).First(b => b.Flyout is MenuFlyout).Flyout!;
            // The menu is read from ItemsSource here, while ClicarMenu reads Items.
            menu.ItemsSource!.OfType<MenuItem>().Single(m => (string?)m.Header == "Trocar cartório")
                .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
            await Esperar(() => Todos<ListBox>(janela).Any(), oQue: "escolha do cartório");
            // Switching cartório has stopped the queue.
            Assert.False(janela.Ctx.Fila.Rodando);
            // Released before logging back in, so the retried page goes through.
            segurar = false;
            var lista = Achar<ListBox>(janela);
            lista.SelectedItem = lista.Items.OfType<Cartorio>().Single(c => c.Nome.Contains("Serra Azul"));
            // Choosing the same cartório again restarts the queue, which finishes the job on its
            // own.
            Clicar(Botao(janela, "Continuar"));
            await Esperar(() => Abertas.Any(x => x.Title == "Livro enviado"), 40, "envio retomado");
            Assert.True(Mostra(Abertas.Single(x => x.Title == "Livro enviado"), "Livro A-33: 4 página(s) e 4 termo(s) no Vênus."));
            // All four terms are present once, in order, after the resume.
            Assert.Equal(["1", "2", "3", "4"], estado.Livros.Single(l => l.NumeroLivro == "33").Termos.Select(t => t.NumeroTermo));
            janela.Close();
        }
        finally { Porteiro = null; }
    }
}
