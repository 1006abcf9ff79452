using System.Text.Json.Nodes;

namespace GalraRio.Nucleo;

/// <summary>
/// Prepara os arquivos do livro e envia tudo ao Vênus.
///
/// Serviço sem interface gráfica: informa o andamento por IProgress e devolve o
/// que falhou. Toda chamada de envio passa por <see cref="Tentar{T}"/>, que tenta
/// de novo em falhas de conexão. Cada envio pode ser repetido: o que o servidor já
/// tinha aceitado é reconhecido (campo "ja_existia").
/// </summary>
public sealed class ServicoCadastro
{
    /// <summary>DPI das páginas e dos termos gerados pelo computador.</summary>
    public const int DpiPaginas = 200;

    /// <summary>Qualidade JPEG gerada pelo computador.</summary>
    public const int QualidadePagina = 95;

    /// <summary>Largura da página gerada a partir do PDF único.</summary>
    public const int LarguraPdfUnico = 2000;

    /// <summary>Largura da miniatura gerada para o PDF único.</summary>
    public const int LarguraMini = 1100;

    /// <summary>Largura da imagem de visualização gerada para o PDF único.</summary>
    public const int LarguraView = 1500;

    /// <summary>Tamanho de cada parte do envio do PDF único.</summary>
    public const int TamanhoPartePdf = 8 * 1024 * 1024; // 8 MB

    /// <summary>Extensões aceitas como imagem.</summary>
    private static readonly string[] ExtImagem =
        { ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".tif", ".tiff" };
    private readonly Func<ApiVenus> _api;
    private readonly IProcessadorImagens _img;

    public RepositorioCadastros Repositorio { get; }
    public bool ApagarAposEnviar { get; set; } = true;
    public int EnviosSimultaneos { get; set; } = 3;

    public ServicoCadastro(Func<ApiVenus> api, IProcessadorImagens processador,
                           RepositorioCadastros repositorio)
    {
        _api = api;
        _img = processador;
        Repositorio = repositorio;
    }

    /// <summary>Tamanho do arquivo, com tolerância à ausência (resumo de envio).</summary>
    internal static long Tam(string f) => File.Exists(f) ? new FileInfo(f).Length : 0;

    public static bool EhPdf(string arquivo) =>
        Path.GetExtension(arquivo).Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    public static bool EhImagem(string arquivo) =>
        Array.IndexOf(ExtImagem, Path.GetExtension(arquivo).ToLowerInvariant()) >= 0;

    /// <summary>
    /// TIFF ocupa duas entradas no seletor (.tif e .tiff); ambos são tratados como
    /// imagem de várias páginas.
    /// </summary>
    private static bool EhTiff(string arquivo)
    {
        var ext = Path.GetExtension(arquivo).ToLowerInvariant();
        return ext is ".tif" or ".tiff";
    }

    /// <summary>
    /// Compara nomes com os números na ordem natural ("página 2" antes de
    /// "página 10"), como o Explorer do Windows ordena os arquivos.
    /// </summary>
    public static int CompararNatural(string a, string b)
    {
        a ??= "";
        b ??= "";
        // The capture group keeps the digit runs as their own items. For example, "pag10" becomes
        // "pag", "10", "".
        var pa = System.Text.RegularExpressions.Regex.Split(a.ToLowerInvariant(), @"(\d+)");
        var pb = System.Text.RegularExpressions.Regex.Split(b.ToLowerInvariant(), @"(\d+)");
        for (var i = 0; i < Math.Min(pa.Length, pb.Length); i++)
        {
            int cmp;
            // When two digit runs parse as long they are compared as numbers. Runs too long for a
            // long fall back to ordinal comparison.
            if (long.TryParse(pa[i], out var na) && long.TryParse(pb[i], out var nb))
                cmp = na.CompareTo(nb);
            else
                cmp = string.CompareOrdinal(pa[i], pb[i]);
            if (cmp != 0) return cmp;
        }
        // When every shared item is equal, the name with fewer items sorts first.
        return pa.Length.CompareTo(pb.Length);
    }

    public int ContarPaginas(string arquivo) =>
        EhPdf(arquivo) || EhTiff(arquivo) ? _img.ContarPaginas(arquivo) : 1;

    /// <summary>
    /// Deriva as páginas de cada arquivo, em ordem: cada página de um PDF ou TIFF
    /// vira uma página; cada outra imagem, uma página.
    ///
    /// Imagens são ordenadas pelo nome, naturalmente ("página2" antes de "página10"):
    /// só reordena se a seleção toda for de imagens e
    /// <paramref name="ordenarImagens"/> for verdadeiro.
    /// </summary>
    public List<FontePagina> MontarPaginas(IEnumerable<string> arquivos,
                                           bool ordenarImagens = true)
    {
        var lista = arquivos.ToList();
        // Sorting happens only when every file is an image. A mix with a PDF keeps the order the
        // user chose.
        if (ordenarImagens && lista.All(EhImagem))
            lista.Sort(CompararNatural);

        var paginas = new List<FontePagina>();
        foreach (var arquivo in lista)
        {
            var tipo = EhPdf(arquivo) ? TipoFonte.Pdf : TipoFonte.Imagem;
            var total = ContarPaginas(arquivo);
            for (var indice = 0; indice < total; indice++)
                paginas.Add(new FontePagina(arquivo, indice, tipo));
        }
        return paginas;
    }

    /// <summary>
    /// Cria o cadastro local sem arquivos. São eles que preparam páginas e termos
    /// (<see cref="DefinirArquivos"/>).
    /// </summary>
    public CadastroLocal Novo(int usuarioId, int cartorioId, ConfigLivro c, int livroId = 0)
    {
        var erros = c.Validar();
        if (erros.Count > 0)
            throw new ErroApi("dados_invalidos", string.Join("\n", erros), 0);
        return Repositorio.Novo(usuarioId, cartorioId, c, livroId);
    }

    /// <summary>
    /// Liga o cadastro aos arquivos escolhidos e registra as páginas a preparar.
    /// Imagens são páginas, PDFs multipáginas entram inteiros. Nada é dividido por
    /// tamanho.
    /// </summary>
    public void DefinirArquivos(CadastroLocal c, IReadOnlyList<string> arquivos,
                                bool ordenarImagens = false)
    {
        // Depois de começar o envio, os arquivos locais e o mapa de páginas ficam
        // congelados — as referências já enviadas ao Vênus ficariam desalinhadas.
        if (c.Estado is EstadoCadastro.Enviando or EstadoCadastro.Enviado ||
            c.PaginasEnviadas > 0 ||
            c.Manuais.Any(static m => m.Enviado))
            throw new InvalidOperationException(
                "O envio deste livro já começou; os arquivos não podem mais ser trocados.");
        if (arquivos.Count == 0)
            throw new ErroApi("sem_paginas", "Escolha os arquivos do livro.", 0);

        LimparPreparacao(c);
        // Os arquivos escolhidos substituem também os termos manuais ainda não enviados.
        c.Manuais.Clear();
        // Clearing the manual terms also deletes their folder, so orphan JPEGs do not stay on
        // disk.
        if (Directory.Exists(c.PastaManuais)) Directory.Delete(c.PastaManuais, recursive: true);

        if (c.Config.PdfUnico)
        {
            // O arquivo permanece referenciado pelas páginas preparadas.
            if (arquivos.Count != 1 || !EhPdf(arquivos[0]))
                throw new ErroApi("pdf_unico", "No PDF único, escolha um só arquivo PDF.", 0);
            var paginasPdf = ContarPaginas(arquivos[0]);
            if (paginasPdf < 1)
                throw new ErroApi("pdf_vazio", "O PDF não tem páginas.", 0);
            c.Origem = OrigemCadastro.PdfUnico;
            c.Fontes = new List<FonteCadastro> { Fonte(arquivos[0], paginasPdf) };
            c.PdfNome = Path.GetFileName(arquivos[0]);
            c.PdfTamanho = new FileInfo(arquivos[0]).Length;
            // In the single-PDF case the pages are numbered from 1, and Indice is the 0-based page
            // inside the PDF.
            c.Paginas = Enumerable.Range(1, paginasPdf).Select(p =>
                new PaginaPreparada
                {
                    Pagina = p,
                    Fonte = arquivos[0],
                    Indice = p - 1,
                    Tipo = TipoFonte.Pdf
                }).ToList();
        }
        else
        {
            var paginas = MontarPaginas(arquivos, ordenarImagens);
            if (paginas.Count == 0)
                throw new ErroApi("sem_paginas", "Os arquivos escolhidos não têm páginas.", 0);
            c.Origem = OrigemCadastro.PdfPorPagina;
            // Pages are grouped by file. A file that shows up twice in the list is counted as one
            // source.
            c.Fontes = paginas.GroupBy(p => p.Arquivo)
                .Select(g => Fonte(g.Key, g.Count())).ToList();
            c.Paginas = new List<PaginaPreparada>();
            for (var indice = 0; indice < paginas.Count; indice++)
            {
                // The term layout depends on the page's position and on the total page count, so
                // the plan is worked out with both.
                var plano = PlanoCadastro.ParaPagina(c.Config, indice + 1, paginas.Count);
                c.Paginas.Add(new PaginaPreparada
                {
                    Pagina = indice + 1,
                    Fonte = paginas[indice].Arquivo,
                    Indice = paginas[indice].Indice,
                    Tipo = paginas[indice].Tipo,
                    PaginaVerso = plano.PaginaVerso,
                    Termos = plano.Termos.Select(t => new TermoPreparado
                    {
                        Arquivo = t.Arquivo,
                        Posicao = t.Posicao,
                        NumeroTermo = t.NumeroTermo,
                        Folha = t.Folha,
                        ArquivoVerso = t.ArquivoVerso
                    }).ToList()
                });
            }
        }
        c.Estado = EstadoCadastro.Preparando;
        c.UltimoErro = null;
        Repositorio.Salvar(c);
    }

    private static FonteCadastro Fonte(string arquivo, int paginas) => new()
    {
        Arquivo = arquivo,
        Paginas = paginas,
        Tamanho = File.Exists(arquivo) ? new FileInfo(arquivo).Length : 0
    };

    private static void LimparPreparacao(CadastroLocal c)
    {
        foreach (var pasta in new[] { c.PastaPaginas, c.PastaTermos, c.PastaMini, c.PastaView })
            if (Directory.Exists(pasta)) Directory.Delete(pasta, recursive: true);
        if (File.Exists(c.CaminhoPdf)) File.Delete(c.CaminhoPdf);
        c.Paginas.Clear();
        c.Fontes.Clear();
        c.PdfNome = null;
        c.PdfTamanho = 0;
        c.PdfEnviado = false;
    }

    /// <summary>
    /// Adiciona um termo manual ao cadastro: grava as imagens em JPEG em
    /// <c>Cadastros/&lt;usuario&gt;/&lt;livro&gt;/manuais/</c> e registra na lista.
    /// Se o cadastro não era manual (havia páginas preparadas), descarta-as — um
    /// livro ou é INTEIRO por páginas ou TODO por termos manuais.
    /// </summary>
    public TermoManualPreparado AdicionarTermoManual(CadastroLocal c, string numero,
        string folha, IReadOnlyList<string> imagens)
    {
        numero = numero.Trim();
        folha = folha.Trim();
        // Avisamos antes de gravar qualquer coisa.
        if (numero.Length == 0)
            throw new ErroApi("dados_invalidos", "Informe o número do termo.", 0);
        if (numero.Length > 20 || folha.Length > 20)
            throw new ErroApi("dados_invalidos", "Número ou folha muito longo.", 0);
        // Um termo sem imagem principal não é aceito.
        if (imagens.Count == 0)
            throw new ErroApi("dados_invalidos", "Escolha pelo menos uma imagem.", 0);

        // O número NÃO pode repetir neste livro.
        if (c.Manuais.Any(m => m.Numero.Equals(numero, StringComparison.OrdinalIgnoreCase)))
            throw new ErroApi("termo_repetido",
                $"O termo {numero} já foi adicionado a este livro.", 0);

        // Switching to manual throws away the prepared pages. This is refused once any page has
        // been sent.
        if (c.Origem != OrigemCadastro.Manual)
        {
            if (c.PaginasEnviadas > 0)
                throw new InvalidOperationException("O envio deste livro já começou.");
            LimparPreparacao(c);
            c.Origem = OrigemCadastro.Manual;
        }

        var pasta = c.PastaManuais;
        Directory.CreateDirectory(pasta);
        var m = new TermoManualPreparado { Numero = numero, Folha = folha };

        // Nomes com segundos e milissegundos: dois adicionados no mesmo segundo não se
        // sobrepõem.
        var carimbo = DateTime.Now.ToString("HHmmssfff");
        var baseNome = Pastas.NomeSeguro(numero) + "_" + carimbo;
        for (var i = 0; i < imagens.Count; i++)
        {
            var jpg = $"{baseNome}_{i}.jpg";
            File.WriteAllBytes(Path.Combine(pasta, jpg),
                _img.ImagemJpeg(imagens[i], QualidadePagina));
            m.Imagens.Add(jpg);
            // Arquivo ORIGINAL, para reconstituir o termo — ver
            // TermoManualPreparado.Originais.
            m.Originais.Add(imagens[i]);
        }
        c.Manuais.Add(m);
        c.Estado = EstadoCadastro.Pronto;
        Repositorio.Salvar(c);
        return m;
    }

    public void RemoverTermoManual(CadastroLocal c, TermoManualPreparado t)
    {
        if (t.Enviado)
            throw new InvalidOperationException("Este termo já foi enviado ao Vênus.");
        foreach (var img in t.Imagens)
        {
            var f = Path.Combine(c.PastaManuais, img);
            if (File.Exists(f)) File.Delete(f);
        }
        c.Manuais.Remove(t);
        // With no terms left the book goes back to Rascunho, so Enviar cannot start.
        if (c.Manuais.Count == 0) c.Estado = EstadoCadastro.Preenchendo;
        Repositorio.Salvar(c);
    }

    // ---------------- prepara: PDF -> imagens, termos ----------------

    /// <summary>
    /// Prepara as páginas e termos que ainda não foram preparados, informando o
    /// andamento. Não envia o livro: o envio só começa no botão Enviar.
    /// </summary>
    public Task PrepararAsync(CadastroLocal c, IProgress<ProgressoCadastro>? progresso,
                              CancellationToken ct) => Task.Run(() =>
    {
        // Cadastro manual não se prepara como os outros: as imagens já foram gravadas
        // em AdicionarTermoManual e não há PDF para converter.
        if (c.Origem == OrigemCadastro.Manual) return;
        if (c.Paginas.Count == 0)
            throw new ErroApi("sem_paginas", "Escolha os arquivos do livro.", 0);
        foreach (var f in c.Fontes)
            if (!File.Exists(f.Arquivo))
                throw new ErroApi("fonte_ausente",
                    $"O arquivo \"{f.Arquivo}\" não foi encontrado (foi movido ou apagado?). " +
                    "Coloque-o de volta ou escolha os arquivos de novo.", 0);
        // During a send the state stays Enviando, so a later preparation does not lower it.
        if (c.Estado != EstadoCadastro.Enviando) c.Estado = EstadoCadastro.Preparando;
        c.UltimoErro = null;
        Directory.CreateDirectory(c.PastaPaginas);
        var total = c.Paginas.Count;

        if (c.Origem == OrigemCadastro.PdfUnico)
        {
            // Cópia local do PDF, que é a enviada ao servidor.
            CopiarPdf(c, progresso, ct);
            Directory.CreateDirectory(c.PastaMini);
            Directory.CreateDirectory(c.PastaView);
        }
        else
        {
            Directory.CreateDirectory(c.PastaTermos);
        }

        try
        {
            foreach (var p in c.Paginas)
            {
                ct.ThrowIfCancellationRequested();
                // A page marked ready is redone when any of its files is missing, so files deleted
                // from the folder are rebuilt.
                if (p.Pronta && ArquivosDaPaginaExistem(c, p)) continue;
                progresso?.Report(new ProgressoCadastro(
                    $"Preparando a página {p.Pagina} de {total}…", c.PaginasProntas, total));
                if (c.Origem == OrigemCadastro.PdfUnico)
                {
                    // Uma só renderização da página; a visualização e a miniatura são
                    // reduzidas a partir dela.
                    var paginaPdf = _img.PaginaJpeg(p.FontePagina, 0, LarguraPdfUnico, 90);
                    GravarArquivo(Path.Combine(c.PastaView, p.ArquivoPagina),
                        _img.Redimensionar(paginaPdf, LarguraView, 72));
                    GravarArquivo(Path.Combine(c.PastaMini, p.ArquivoPagina),
                        _img.Redimensionar(paginaPdf, LarguraMini, 72));
                    // The main page file is written last. ArquivosDaPaginaExistem checks it first,
                    // so a crash before this point leaves the page to be redone.
                    GravarArquivo(Path.Combine(c.PastaPaginas, p.ArquivoPagina), paginaPdf);
                }
                else
                {
                    // A página é lida uma vez e cada termo é recortado dela.
                    var bytesDaPagina = LerOuRenderizar(c, p);
                    var plano = PlanoCadastro.ParaPagina(c.Config, p.Pagina, total);
                    foreach (var termo in plano.Termos)
                    {
                        GravarArquivo(Path.Combine(c.PastaTermos, termo.Arquivo),
                            termo.Parte < 0
                                ? bytesDaPagina
                                : _img.Recortar(bytesDaPagina, termo.Parte,
                                    termo.Partes, QualidadePagina));
                        if (termo.ArquivoVerso is not null &&
                            plano.PaginaVerso is int paginaVerso)
                        {
                            // PaginaVerso is a 1-based page number, so it is turned into a list
                            // index here.
                            var origemVerso = c.Paginas[paginaVerso - 1];
                            GravarArquivo(
                                Path.Combine(c.PastaTermos, termo.ArquivoVerso),
                                LerOuRenderizar(c, origemVerso));
                        }
                    }
                }
                p.Pronta = true;
                // The per-page save is throttled. The finally block and the final save write the
                // last state whatever happens.
                SalvarTalvez(c); // o andamento do preparo sobrevive a uma queda
                progresso?.Report(new ProgressoCadastro(
                    $"Página {p.Pagina} de {total} preparada", c.PaginasProntas, total));
            }
        }
        finally
        {
            Repositorio.Salvar(c);
        }

        if (c.Estado == EstadoCadastro.Preparando) c.Estado = EstadoCadastro.Pronto;
        Repositorio.Salvar(c);
    }, ct);

    private static bool ArquivosDaPaginaExistem(CadastroLocal c, PaginaPreparada p)
    {
        if (!File.Exists(Path.Combine(c.PastaPaginas, p.ArquivoPagina))) return false;
        return c.Origem == OrigemCadastro.PdfUnico
            ? File.Exists(Path.Combine(c.PastaMini, p.ArquivoPagina)) &&
              File.Exists(Path.Combine(c.PastaView, p.ArquivoPagina))
            : p.Termos.All(t =>
                File.Exists(Path.Combine(c.PastaTermos, t.Arquivo)) &&
                (t.ArquivoVerso is null || File.Exists(Path.Combine(c.PastaTermos, t.ArquivoVerso))));
    }

    private byte[] LerOuRenderizar(CadastroLocal c, PaginaPreparada p)
    {
        var local = Path.Combine(c.PastaPaginas, p.ArquivoPagina);
        if (File.Exists(local)) return File.ReadAllBytes(local);
        // Se o JPEG sumiu da pasta do cadastro, renderiza da origem e guarda.
        var bytes = _img.PaginaJpeg(p.FontePagina, DpiPaginas, 0, QualidadePagina);
        GravarArquivo(local, bytes);
        return bytes;
    }

    // Páginas e termos nascem de arquivos TEMPORÁRIOS e são PROMOVIDOS ao nome
    // definitivo (File.Move com overwrite): uma gravação interrompida nunca deixa
    // um arquivo incompleto com o nome definitivo.
    private static void GravarArquivo(string caminho, byte[] dados)
    {
        // The temporary file sits next to the final one, so the rename stays in the same folder.
        var tmp = caminho + ".tmp";
        File.WriteAllBytes(tmp, dados);
        File.Move(tmp, caminho, overwrite: true);
    }

    private static void CopiarPdf(CadastroLocal c, IProgress<ProgressoCadastro>? progresso,
                                  CancellationToken ct)
    {
        // Não repete a cópia se ela já terminou.
        var origem = c.Fontes[0].Arquivo;
        var tamanhoOrigem = new FileInfo(origem).Length;
        // A copy whose size equals the source is taken as already done. A leftover .tmp is
        // overwritten by File.Create.
        if (File.Exists(c.CaminhoPdf) && new FileInfo(c.CaminhoPdf).Length == tamanhoOrigem)
            return;

        var tmp = c.CaminhoPdf + ".tmp";
        using (var leitura = File.OpenRead(origem))
        using (var escrita = File.Create(tmp))
        {
            var buffer = new byte[1024 * 1024];
            long copiado = 0;
            int lidos;
            while ((lidos = leitura.Read(buffer, 0, buffer.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                escrita.Write(buffer, 0, lidos);
                copiado += lidos;
                progresso?.Report(new ProgressoCadastro(
                    "Copiando o PDF…", 0, 0, copiado, tamanhoOrigem, "preparar"));
            }
        }
        File.Move(tmp, c.CaminhoPdf, overwrite: true);
        // PdfTamanho is set only after the rename.
        c.PdfTamanho = tamanhoOrigem;
    }

    // ---------------- envia ----------------

    /// <summary>
    /// Cria o livro no Vênus (se preciso) e envia páginas, PDF único ou termos
    /// manuais, conforme a origem. Cada item enviado com sucesso é marcado no
    /// cadastro; uma rede interrompida não perde o trabalho já aceito.
    /// </summary>
    public async Task<ResultadoCadastro> EnviarAsync(CadastroLocal c,
        IProgress<ProgressoCadastro>? progresso, CancellationToken ct)
    {
        if (!c.Pronto)
            throw new ErroApi("nao_preparado",
                c.Origem == OrigemCadastro.Manual
                    ? "Adicione pelo menos um termo antes de enviar."
                    : $"O livro ainda não está pronto no computador " +
                      $"({c.PaginasProntas} de {c.TotalPaginas} páginas). " +
                      "Termine a preparação antes de enviar.", 0);
        c.Estado = EstadoCadastro.Enviando;
        c.UltimoErro = null;
        Repositorio.Salvar(c);

        try
        {
            // The book id is saved right after it is created. A retry after a later failure then
            // does not create a second book.
            if (c.LivroId == 0)
            {
                progresso?.Report(new ProgressoCadastro("Criando o livro no Vênus…", 0, 0,
                    Fase: "enviar"));
                var erros = c.Config.Validar();
                if (erros.Count > 0)
                    throw new ErroApi("dados_invalidos", string.Join("\n", erros), 0);
                c.LivroId = await Tentar(() =>
                    _api().CriarLivroAsync(c.CartorioId, c.Config, ct), ct)
                    .ConfigureAwait(false);
                Repositorio.Salvar(c);
            }

            // Extração junto com o envio; o PDF único é extraído no servidor.
            var extracaoJunto = c.Extracao.Quando == ExtracaoNoCadastro.AoEnviar
                && c.Origem != OrigemCadastro.PdfUnico;
            // A extração tem a própria cancelação, ligada à do livro.
            using var cancelaExtracao = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var extrator = extracaoJunto
                ? new ExtratorTermos(new ApiExtracao(_api, () => c.CartorioId),
                    c.LivroId, c.Extracao, incluirErros: true)
                : null;
            var tarefaExtracao = extrator is not null ? extrator.RodarAsync(cancelaExtracao.Token) : null;
            try
            {
                ResultadoCadastro resultado;
                if (c.Origem == OrigemCadastro.PdfUnico)
                {
                    resultado = await EnviarPdfUnicoAsync(c, progresso, ct).ConfigureAwait(false);
                }
                else if (c.Origem == OrigemCadastro.Manual)
                {
                    resultado = await EnviarManuaisAsync(c, progresso, ct, extrator).ConfigureAwait(false);
                }
                else
                {
                    resultado = await EnviarPaginasAsync(c, progresso, ct, extrator).ConfigureAwait(false);
                }
                // Extraction runs in the background while the pages go out. It is only awaited
                // after every item has been sent.
                if (extrator is not null && tarefaExtracao is not null)
                    resultado = resultado with
                    {
                        Extracao = await TerminarExtracaoAsync(
                            c, extrator, tarefaExtracao, progresso, ct).ConfigureAwait(false)
                    };

                // Extração no servidor: pedida explicitamente ou, no PDF único,
                // no lugar da extração junto com o envio.
                if (c.Extracao.Quando == ExtracaoNoCadastro.NoServidor ||
                    (c.Extracao.Quando == ExtracaoNoCadastro.AoEnviar &&
                     c.Origem == OrigemCadastro.PdfUnico))
                    resultado = resultado with
                    {
                        Extracao = await IniciarNoServidorAsync(c, progresso, ct).ConfigureAwait(false)
                    };

                c.Estado = EstadoCadastro.Enviado;
                Repositorio.Salvar(c);
                // The local record is saved as Enviado first and then, by default, removed.
                if (ApagarAposEnviar) Repositorio.Excluir(c);
                return resultado;
            }
            finally
            {
                // Se o envio falhou na metade, a extração em andamento daqui não tem
                // mais o que aproveitar.
                if (extrator is not null && tarefaExtracao is not null && !tarefaExtracao.IsCompleted)
                {
                    cancelaExtracao.Cancel();
                    // Errors from the cancelled extraction are swallowed so that the original send
                    // error is the one that comes out.
                    try { await tarefaExtracao.ConfigureAwait(false); } catch { }
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            c.UltimoErro = ex.Message;
            Repositorio.Salvar(c);
            throw;
        }
    }

    /// <summary>
    /// Aguarda o fim do extrator do envio, informando o andamento. Antes, entrega a
    /// ele os termos pendentes ou com erro que ainda não viu e avisa que não virão
    /// outros.
    /// </summary>
    private async Task<ResumoExtracao> TerminarExtracaoAsync(CadastroLocal c, ExtratorTermos extrator,
        Task<ResumoExtracao> tarefa, IProgress<ProgressoCadastro>? progresso, CancellationToken ct)
    {
        try
        {
            var api = new ApiExtracao(_api, () => c.CartorioId);
            var ids = await Tentar(() => api.TermosAsync(c.LivroId,
                ModoExtracao.PendentesErros, ct), ct).ConfigureAwait(false);
            // Ids the extractor has already seen are not added twice. The server is asked for
            // pending or failed terms so that none is missed.
            var vistos = extrator.Vistos.ToHashSet();
            extrator.Adicionar(ids.Where(id => !vistos.Contains(id)));
        }
        finally { extrator.Concluir(); }
        while (!tarefa.IsCompleted)
        {
            var situacao = extrator.Situacao;
            progresso?.Report(new ProgressoCadastro(
                $"Extraindo com IA: {situacao.Feitos} de {situacao.Total} termo(s)" +
                (situacao.Erros > 0 ? $" · {situacao.Erros} com erro" : ""),
                situacao.Feitos, Math.Max(1, situacao.Total), Fase: "extrair"));
            // Progress is polled every 300 ms until the extraction task finishes.
            await Task.WhenAny(tarefa, Task.Delay(300, ct)).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
        }
        return await tarefa.ConfigureAwait(false);
    }

    /// <summary>
    /// Dispara a extração no servidor. Uma falha ao disparar (o livro já está no
    /// Vênus) vai como aviso do resumo.
    /// </summary>
    private async Task<ResumoExtracao> IniciarNoServidorAsync(CadastroLocal c,
        IProgress<ProgressoCadastro>? progresso, CancellationToken ct)
    {
        progresso?.Report(new ProgressoCadastro(
            c.Origem == OrigemCadastro.PdfUnico
                ? "Iniciando o mapeamento e a extração no servidor…"
                : "Iniciando a extração no servidor…", 0, 0, Fase: "extrair"));
        var api = new ApiExtracao(_api, () => c.CartorioId);
        try
        {
            int trabalho;
            if (c.Origem == OrigemCadastro.PdfUnico)
            {
                // No PDF único, o servidor mapeia os termos e segue para a extração.
                trabalho = await Tentar(() => api.MapearServidorAsync(
                    c.LivroId, c.Extracao.Modelo, c.Extracao.SimultaneosServidor,
                    true, ct), ct).ConfigureAwait(false);
            }
            else
            {
                trabalho = await Tentar(() => api.IniciarServidorAsync(c.LivroId,
                    ModoExtracao.PendentesErros, c.Extracao.Modelo,
                    c.Extracao.SimultaneosServidor, ct), ct).ConfigureAwait(false);
            }
            c.TrabalhoServidor = trabalho;
            Repositorio.Salvar(c);
            return new ResumoExtracao(0, 0, 0, null, trabalho);
        }
        catch (ErroApi ex) when (ex.Codigo != "token_invalido")
        {
            return new ResumoExtracao(0, 0, 0,
                "O livro foi enviado, mas o processamento no servidor não começou: "
                + ex.Message, null);
        }
    }

    private static string Sufixo(ExtratorTermos? extrator)
    {
        if (extrator is null) return "";
        var s = extrator.Situacao;
        return s.Total == 0 ? ""
            : $" · extraídos {s.Extraidos} de {s.Total}" +
              (s.Erros > 0 ? $" ({s.Erros} erro(s))" : "");
    }

    /// <summary>Grava o JSON do cadastro, limitando o volume de escrita a um a cada 2 s.</summary>
    private void SalvarTalvez(CadastroLocal c)
    {
        lock (c)
        {
            // MinValue passa direto pela espera.
            if (c.UltimaGravacao > DateTime.UtcNow.AddSeconds(-2)) return;
            c.UltimaGravacao = DateTime.UtcNow;
        }
        Repositorio.Salvar(c);
    }

    private async Task<ResultadoCadastro> EnviarPaginasAsync(CadastroLocal c,
        IProgress<ProgressoCadastro>? progresso, CancellationToken ct,
        ExtratorTermos? extrator = null)
    {
        // Um ResumoEnvio por livro diz o que o Vênus já tem, sem consultar página a
        // página.
        var resumo = await Tentar(() =>
            _api().CadastroResumoAsync(c.CartorioId, c.LivroId, ct), ct).ConfigureAwait(false);
        // Servidor que não declara o recurso recebe tudo pelo multipart completo.
        var copiar = resumo.Recursos.Contains("copiar_imagens");

        // Parallel sending is used only when the server declares paginas_simultaneas. Even then it
        // is limited to between 1 and 6, whatever EnviosSimultaneos holds.
        var maxSimultaneos = resumo.Recursos.Contains("paginas_simultaneas")
            ? Math.Clamp(EnviosSimultaneos, 1, 6)
            : 1;

        var total = c.Paginas.Count;
        var bytesTotal = c.Paginas.Sum(p => TamanhoArquivos(c, p));
        var bytesEnviados = 0L;
        var criados = 0;
        var puladas = 0;
        var enviadas = 0;

        // Uma página e a seguinte, quando esta é o verso daquela, vão juntas e em
        // ordem: o verso já enviado serve de imagem para a página seguinte.
        var grupos = new List<List<PaginaPreparada>>();
        foreach (var p in c.Paginas)
        {
            var ultimo = grupos.Count > 0 ? grupos[^1] : null;
            // Only a group that still holds a single page can take its verso. Pairs never grow to
            // three, and each group is sent in order inside one parallel slot.
            if (ultimo is not null && ultimo.Count == 1 && ultimo[0].PaginaVerso == p.Pagina)
            {
                ultimo.Add(p);
                continue;
            }
            grupos.Add(new List<PaginaPreparada> { p });
        }

        async Task EnviarPagina(PaginaPreparada p, string? versoJaEnviado, CancellationToken token)
        {
            var arquivos = new Dictionary<string, byte[]>();
            string? paginaCopia = null;
            // A página já chegou ao Vênus como verso da anterior: ele a copia.
            if (copiar && versoJaEnviado is not null)
                paginaCopia = versoJaEnviado;
            else
                arquivos["pagina"] = await File.ReadAllBytesAsync(
                    Path.Combine(c.PastaPaginas, p.ArquivoPagina), token).ConfigureAwait(false);
            var termos = new JsonArray();
            var campo = 0;
            foreach (var termo in p.Termos)
            {
                var item = new JsonObject
                {
                    ["arquivo"] = termo.Arquivo,
                    ["posicao"] = termo.Posicao,
                    ["numero_termo"] = termo.NumeroTermo,
                    ["folha"] = termo.Folha,
                };
                // Termo de página inteira reaproveita a imagem da página.
                if (copiar && termo.Posicao == "inteira" && paginaCopia is null)
                {
                    item["copia"] = "pagina";
                }
                else
                {
                    // The field names t0, t1 and so on count the term and verso files of this page
                    // together. A verso takes the next number after its term.
                    var nome = $"t{campo++}";
                    arquivos[nome] = await File.ReadAllBytesAsync(
                        Path.Combine(c.PastaTermos, termo.Arquivo), token).ConfigureAwait(false);
                    item["campo"] = nome;
                }
                if (termo.ArquivoVerso is not null)
                {
                    var nomeVerso = $"t{campo++}";
                    arquivos[nomeVerso] = await File.ReadAllBytesAsync(
                        Path.Combine(c.PastaTermos, termo.ArquivoVerso), token).ConfigureAwait(false);
                    item["verso_campo"] = nomeVerso;
                    item["verso_arquivo"] = termo.ArquivoVerso;
                }
                termos.Add(item);
            }
            JsonObject r;
            try
            {
                r = await Tentar(() => _api().EnviarPaginaAsync(
                    c.CartorioId, c.LivroId, p.Pagina, arquivos, termos, token,
                    paginaCopia), token).ConfigureAwait(false);
            }
            catch (ErroApi ex) when (ex.Codigo == "copia_ausente")
            {
                // O Vênus não tem a cópia: a página vai de novo, com a própria imagem.
                await EnviarPagina(p, null, token).ConfigureAwait(false);
                return;
            }
            Interlocked.Add(ref criados, Json.Int(r, "termos_criados"));
            // Só o que realmente criou ganha extração.
            if (extrator is not null && !JsonPainel.Bool(r, "ja_existia") &&
                r["termo_ids"] is JsonArray ids)
                extrator.Adicionar(ids.Select(x =>
                    int.TryParse(x?.ToString(), out var id) ? id : 0));
            // Bytes count only what this request carried. A copied page adds nothing.
            Interlocked.Add(ref bytesEnviados, arquivos.Values.Sum(a => (long)a.Length));
        }

        try
        {
            await Parallel.ForEachAsync(grupos,
                new ParallelOptions { MaxDegreeOfParallelism = maxSimultaneos, CancellationToken = ct },
                async (grupo, token) =>
            {
                string? versoAnterior = null;
                foreach (var p in grupo)
                {
                    token.ThrowIfCancellationRequested();
                    // The verso of the previous page is read before versoAnterior is overwritten
                    // with this page's own verso.
                    var versoJaEnviado = versoAnterior;
                    versoAnterior = p.Termos.FirstOrDefault(t => t.ArquivoVerso is not null)?.ArquivoVerso;
                    // A page counts as already on the server only when the page is recorded there
                    // and, if it has terms, its terms are recorded too. A page without its terms
                    // is sent again.
                    if (resumo.PaginasEnviadas.Contains(p.Pagina) &&
                        (p.Termos.Count == 0 || resumo.PaginasComTermos.Contains(p.Pagina)))
                    {
                        if (!p.Enviada) p.Enviada = true;
                        Interlocked.Increment(ref puladas); // "já estava lá"
                        Interlocked.Add(ref bytesEnviados, TamanhoArquivos(c, p));
                    }
                    else
                    {
                        await EnviarPagina(p, versoJaEnviado, token).ConfigureAwait(false);
                        p.Enviada = true;
                    }
                    // Pages skipped and pages sent share one counter. The value is clamped to the
                    // total when shown.
                    var feitas = Interlocked.Increment(ref enviadas);
                    SalvarTalvez(c);
                    progresso?.Report(new ProgressoCadastro(
                        $"Enviando ao Vênus: página {Math.Min(feitas, total)} de {total}" +
                        Sufixo(extrator),
                        Math.Min(feitas, total), total,
                        Interlocked.Read(ref bytesEnviados), bytesTotal, "enviar"));
                }
            }).ConfigureAwait(false);
        }
        finally { Repositorio.Salvar(c); }
        progresso?.Report(new ProgressoCadastro("Finalizando…", total, total,
            bytesTotal, bytesTotal, "enviar"));
        var fim = await Tentar(() =>
            _api().FinalizarEnvioAsync(c.CartorioId, c.LivroId, total, ct), ct).ConfigureAwait(false);
        return new ResultadoCadastro(Json.Int(fim, "total_paginas"),
            Json.Int(fim, "total_termos"), puladas, new List<string>());
    }

    private static long TamanhoArquivos(CadastroLocal c, PaginaPreparada p)
    {
        if (c.Origem == OrigemCadastro.PdfUnico)
            return Tam(Path.Combine(c.PastaPaginas, p.ArquivoPagina)) +
                   Tam(Path.Combine(c.PastaMini, p.ArquivoPagina)) +
                   Tam(Path.Combine(c.PastaView, p.ArquivoPagina));
        return Tam(Path.Combine(c.PastaPaginas, p.ArquivoPagina)) +
               p.Termos.Sum(t =>
                   Tam(Path.Combine(c.PastaTermos, t.Arquivo)) +
                   (t.ArquivoVerso is null
                       ? 0L : Tam(Path.Combine(c.PastaTermos, t.ArquivoVerso))));
    }

    private async Task<ResultadoCadastro> EnviarPdfUnicoAsync(CadastroLocal c,
        IProgress<ProgressoCadastro>? progresso, CancellationToken ct)
    {
        var total = c.Paginas.Count;
        var resumo = await Tentar(() =>
            _api().CadastroResumoAsync(c.CartorioId, c.LivroId, ct), ct).ConfigureAwait(false);
        var tamanho = new FileInfo(c.CaminhoPdf).Length;
        // When the size the server reports equals the local copy, the upload and the closing call
        // are both skipped. The pages are still checked one by one below.
        if (resumo.PdfTamanho != tamanho)
        {
            // O PDF vai em partes, retomando de onde o servidor parou; o tamanho da
            // parte segue o limite de envio informado pelo servidor.
            var offset = resumo.PdfParcial <= tamanho ? resumo.PdfParcial : 0L;
            // The part size leaves 256 KB of headroom under the server's upload limit and is kept
            // between 512 KB and 8 MB. A limit of 4 MB, for example, gives parts of 3.75 MB.
            var partePdf = resumo.LimiteEnvio > 0
                ? (int)Math.Clamp(resumo.LimiteEnvio - 256 * 1024, 524_288L, TamanhoPartePdf)
                : TamanhoPartePdf;
            var buffer = new byte[partePdf];
            await using (var pdf = File.OpenRead(c.CaminhoPdf))
            {
                while (offset < tamanho)
                {
                    ct.ThrowIfCancellationRequested();
                    // The position is set on every pass because the next offset comes from the
                    // server reply, not from the bytes just read.
                    pdf.Position = offset;
                    var lidos = await pdf.ReadAsync(buffer.AsMemory(0,
                        (int)Math.Min(buffer.Length, tamanho - offset)), ct).ConfigureAwait(false);
                    progresso?.Report(new ProgressoCadastro(
                        "Enviando o PDF…", 0, 0, offset, tamanho, Fase: "enviar"));
                    // The offset is copied into a local so the retry lambda always sends the same
                    // part, even after offset is reassigned.
                    var parteOffset = offset;
                    offset = await Tentar(() =>
                        _api().PdfParteAsync(c.CartorioId, c.LivroId, parteOffset, buffer, lidos, ct),
                        ct).ConfigureAwait(false);
                }
            }
            progresso?.Report(new ProgressoCadastro(
                "Enviando o PDF…", 0, 0, tamanho, tamanho, Fase: "enviar"));
            await Tentar(() =>
                _api().PdfConcluirAsync(c.CartorioId, c.LivroId, tamanho, total,
                    c.PdfNome ?? "livro.pdf", ct), ct).ConfigureAwait(false);
        }
        c.PdfEnviado = true;
        Repositorio.Salvar(c);

        var puladas = 0;
        var feitas = 0;
        var maxSimultaneos = resumo.Recursos.Contains("paginas_simultaneas")
            ? Math.Clamp(EnviosSimultaneos, 1, 6) : 1;
        try
        {
            await Parallel.ForEachAsync(c.Paginas,
                new ParallelOptions { MaxDegreeOfParallelism = maxSimultaneos, CancellationToken = ct },
                async (p, token) =>
            {
                // Página e miniaturas já estão no servidor: nada a reenviar.
                if (resumo.PaginasEnviadas.Contains(p.Pagina) &&
                    resumo.MiniaturasEnviadas.Contains(p.Pagina))
                {
                    Interlocked.Increment(ref puladas);
                    p.Enviada = true;
                }
                else
                {
                    var paginaArquivo = Path.Combine(c.PastaPaginas, p.ArquivoPagina);
                    var arquivos = new Dictionary<string, byte[]>
                    {
                        ["pagina"] = await File.ReadAllBytesAsync(paginaArquivo, token).ConfigureAwait(false),
                        ["view"] = await File.ReadAllBytesAsync(Path.Combine(c.PastaView, p.ArquivoPagina), token).ConfigureAwait(false),
                        ["mini"] = await File.ReadAllBytesAsync(Path.Combine(c.PastaMini, p.ArquivoPagina), token).ConfigureAwait(false),
                    };
                    // Sem resposta confirmada (queda de conexão no meio) não pode
                    // virar "pronta" — a próxima tentativa repete.
                    await Tentar(() => _api().EnviarPaginaAsync(
                        c.CartorioId, c.LivroId, p.Pagina, arquivos, null, token, null), token).ConfigureAwait(false);
                    p.Enviada = true;
                }
                var feitasAtuais = Interlocked.Increment(ref feitas);
                SalvarTalvez(c);
                progresso?.Report(new ProgressoCadastro(
                    $"Enviando ao Vênus: página {feitasAtuais} de {total}",
                    feitasAtuais, total, 0, 0, Fase: "enviar"));
            }).ConfigureAwait(false);
        }
        finally
        {
            Repositorio.Salvar(c);
        }

        var fim = await Tentar(() =>
            _api().FinalizarEnvioAsync(c.CartorioId, c.LivroId, total, ct), ct).ConfigureAwait(false);
        return new ResultadoCadastro(Json.Int(fim, "total_paginas"), 0, puladas,
            new List<string>());
    }

    /// <summary>
    /// Envia os termos manuais, um por chamada, com as imagens gravadas em
    /// <c>manuais/</c>. Termos já enviados são pulados; um termo que o Vênus
    /// recusa por já existir entra na lista de erros.
    /// </summary>
    private async Task<ResultadoCadastro> EnviarManuaisAsync(CadastroLocal c,
        IProgress<ProgressoCadastro>? progresso, CancellationToken ct,
        ExtratorTermos? extrator = null)
    {
        var total = c.Manuais.Count;
        var criados = 0;
        var puladas = 0;
        var erros = new List<string>();
        for (var i = 0; i < total; i++)
        {
            ct.ThrowIfCancellationRequested();
            var t = c.Manuais[i];
            if (t.Enviado)
            {
                puladas++;
                continue;
            }
            progresso?.Report(new ProgressoCadastro(
                $"Enviando o termo {t.Numero} ({i + 1} de {total})…{Sufixo(extrator)}",
                i, total, Fase: "enviar"));
            var imgs = t.Imagens.Select(n =>
                File.ReadAllBytes(Path.Combine(c.PastaManuais, n))).ToList();
            try
            {
                t.TermoId = await Tentar(() => _api().CriarTermoManualAsync(
                    c.CartorioId, c.LivroId, t.Numero, t.Folha, imgs, ct), ct).ConfigureAwait(false);
                criados++;
                extrator?.Adicionar(new[] { t.TermoId });
            }
            catch (ErroApi ex) when (ex.Message.Contains("já existe", StringComparison.OrdinalIgnoreCase))
            {
                // When the server says a term already exists, it gets -1 and an error. Enviado
                // depends on TermoId, so it is not sent again.
                t.TermoId = -1;
                erros.Add(ex.Message);
            }
            // The record is saved after each term, so a dropped connection does not lose the ids
            // already created.
            Repositorio.Salvar(c);
        }
        return new ResultadoCadastro(0, criados, puladas, erros);
    }

    /// <summary>
    /// Executa a chamada e, em falha de conexão, tenta de novo até quatro vezes,
    /// esperando um pouco mais a cada tentativa.
    /// </summary>
    private static async Task<T> Tentar<T>(Func<Task<T>> acao, CancellationToken ct)
    {
        // Only errors flagged SemConexao are retried. Every other ErroApi, and every other
        // exception, goes straight out on the first try.
        for (var tentativa = 1; ; tentativa++)
        {
            try
            {
                return await acao().ConfigureAwait(false);
            }
            catch (ErroApi e) when (e.SemConexao && tentativa < 4)
            {
                // Waits 1.5 s, then 3 s, then 4.5 s before the second, third and fourth tries. The
                // fourth failure is not caught and reaches the caller. Cancellation during the
                // wait ends the loop with OperationCanceledException.
                await Task.Delay(1500 * tentativa, ct).ConfigureAwait(false);
            }
        }
    }
}
