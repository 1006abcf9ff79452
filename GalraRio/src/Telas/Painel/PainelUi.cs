/*
 * Builds the panel's visual pieces and dialog helpers on Avalonia: a control that paints a QR
 * code, static factories for indicator cards, progress bars, avatars, report rows and empty
 * states, delivery of generated reports and spreadsheets, and a modal form window. The factories
 * return new controls built through Ui helpers and theme resources looked up by key, so callers
 * only have to place them. Report bytes flow from GerarAsync, which runs the generator off the UI
 * thread behind a wait window, into EntregarAsync, which writes a timestamped file to the reports
 * folder and then offers follow-up actions. Formulario gathers its fields in a single stack, and
 * Mostrar has to come last because it appends the error line and the footer after whatever fields
 * already exist.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using GalraRio.Nucleo;

namespace GalraRio.Telas.Painel;

/// <summary>Desenho do QR Code — fundo branco com margem de quatro módulos, módulos escuros.</summary>
public sealed class QrVisual : Control
{
    /// <summary>
    /// QR matrix built once in the constructor; Render only reads it.
    /// </summary>
    readonly Nucleo.QrCodigo _qr;

    public QrVisual(string texto, double tamanho)
    {
        // The text is encoded as soon as the control is constructed, so any failure in Gerar
        // surfaces when the control is built, not when it is drawn.
        _qr = Nucleo.QrCodigo.Gerar(texto);
        Width = tamanho;
        Height = tamanho;
    }

    public override void Render(DrawingContext ctx)
    {
        // The grid counts a four-module quiet zone on each side. For example, a 25-module code
        // gives 33 cells, and in a 330-pixel box each module is 10 pixels.
        var n = _qr.Tamanho + 8;
        // Uses the smaller side so the whole square fits inside the bounds even when they are not
        // square.
        var mod = Math.Min(Bounds.Width, Bounds.Height) / n;
        // The white square covers the quiet zone too; any area past mod * n is left unpainted.
        ctx.FillRectangle(Brushes.White, new Rect(0, 0, mod * n, mod * n));
        // Dark modules are shifted by the four-module margin. Each rectangle is 0.3 px wider and
        // taller than a module, so neighbours with fractional sizes overlap and no hairline seams
        // show between them.
        for (var y = 0; y < _qr.Tamanho; y++)
            for (var x = 0; x < _qr.Tamanho; x++)
                if (_qr[y, x]) ctx.FillRectangle(Brushes.Black,
                    new Rect((x + 4) * mod, (y + 4) * mod, mod + 0.3, mod + 0.3));
    }
}

/// <summary>Peças do painel: indicadores, barras, avatares, cabeçalho de seção e linhas de relatório.</summary>
public static class PainelUi
{
    // ---- Indicadores ----

    /// <summary>Cartão com rótulo, valor e complemento — o número que o dirigente olha primeiro.</summary>
    public static Border Indicador(string rotulo, string valor, Color cor, string? complemento = null, string? icone = null,
                                    Action? aoClicar = null)
    {
        // The label is upper-cased in small secondary text, the value is bold in the accent
        // colour, and the complement line is added only when one is given.
        var miolo = Ui.Coluna(2);
        miolo.Children.Add(Ui.Secundario(rotulo.ToUpperInvariant(), 10.5));
        miolo.Children.Add(Ui.Texto(valor, 19, FontWeight.Bold, new SolidColorBrush(cor)));
        if (complemento != null)
            miolo.Children.Add(Ui.Secundario(complemento, 11));

        Control conteudo = miolo;
        // With an icon, the content becomes a two-column grid: the badge goes in the Auto column
        // and the text stack in the star column, pushed 12 px right and centred vertically.
        if (icone != null)
        {
            var linha = Ui.Grade("Auto,*", "Auto");
            linha.Children.Add(Ui.Em(Icones.Selo(icone, cor, 38), 0));
            miolo.Margin = new Thickness(12, 0, 0, 0);
            miolo.VerticalAlignment = VerticalAlignment.Center;
            linha.Children.Add(Ui.Em(miolo, 1));
            conteudo = linha;
        }

        var cartao = Ui.Cartao(conteudo, 14);
        // Right and bottom margins space the cards apart when they are laid side by side, with no
        // extra container.
        cartao.Margin = new Thickness(0, 0, 10, 10);
        // The click is wired only when a callback is given. It fires on any pointer press on the
        // card, and the hand cursor and tooltip hint that the card can be clicked.
        if (aoClicar != null)
        {
            cartao.Cursor = new Cursor(StandardCursorType.Hand);
            cartao.PointerPressed += (_, _) => aoClicar();
            ToolTip.SetTip(cartao, "Clique para ver os detalhes");
        }
        return cartao;
    }

    /// <summary>Título de seção do painel — caixa-alta discreta.</summary>
    public static Control Grupo(string titulo, params Control[] itens)
    {
        // The heading takes its colour from the "TextoSecundario" theme resource, so it follows
        // the active theme. The items are stacked 8 px apart below it.
        var cabeca = Ui.Texto(titulo.ToUpperInvariant(), 11, FontWeight.SemiBold, null, TextWrapping.Wrap);
        cabeca.Recurso(TextBlock.ForegroundProperty, "TextoSecundario");
        var pilha = Ui.Coluna(8, cabeca);
        foreach (var c in itens) pilha.Children.Add(c);
        return pilha;
    }

    /// <summary>Barra de progresso com o percentual escrito.</summary>
    public static Control Barra(double fracao, Color cor, string? texto = null)
    {
        var linha = Ui.Grade("*,Auto", "Auto");
        // The fraction is clamped to 0..1, so 1.4 shows a full bar and a negative value shows an
        // empty one. The optional text is drawn as given and can still read above 100%.
        var barra = Ui.Progresso(Math.Clamp(fracao, 0, 1), cor, 5);
        barra.VerticalAlignment = VerticalAlignment.Center;
        linha.Children.Add(Ui.Em(barra, 0));
        if (texto != null)
        {
            var rotulo = Ui.Texto(texto, 11.5, FontWeight.SemiBold);
            rotulo.Margin = new Thickness(8, 0, 0, 0);
            linha.Children.Add(Ui.Em(rotulo, 1));
        }
        return linha;
    }

    /// <summary>Avatar quadrado com a inicial — cor derivada do perfil.</summary>
    public static Border Avatar(string iniciais, Color cor, double tamanho = 36) => new()
    {
        Width = tamanho,
        Height = tamanho,
        CornerRadius = new CornerRadius(tamanho / 3.2),
        Background = new SolidColorBrush(cor),
        Child = new TextBlock
        {
            Text = iniciais,
            FontWeight = FontWeight.Bold,
            FontSize = tamanho * 0.36,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        }
    };

    /// <summary>Cor do avatar conforme o grupo.</summary>
    public static Color CorPapel(string role) =>
        Papeis.EhMaster(role) ? Color.Parse("#EC4899") : Tema.CorMarca;

    /// <summary>Rótulo curto do tipo — para as linhas densas dos relatórios.</summary>
    public static string TipoCurto(string tipo, string casamento) => tipo switch
    {
        TiposLivro.Casamento => casamento == "RELIGIOSO" ? "Cas. rel." : "Cas.",
        TiposLivro.Obito => "Óbito",
        _ => "Nasc."
    };

    // ---------- Relatórios ----------

    /// <summary>Linha de tabela com colunas proporcionais.</summary>
    public static Grid Linha(string colunas, params Control[] celulas)
    {
        var grade = Ui.Grade(colunas, "Auto");
        // Cell i goes into column i, so the column spec needs at least as many entries as there
        // are cells. Each cell is centred vertically in the row.
        for (var i = 0; i < celulas.Length; i++)
        {
            celulas[i].VerticalAlignment = VerticalAlignment.Center;
            grade.Children.Add(Ui.Em(celulas[i], i));
        }
        Ui.Espacar(grade, 10, 0);
        return grade;
    }

    /// <summary>Célula da linha de dados.</summary>
    public static TextBlock Celula(string texto, bool direita = false, bool negrito = false,
                                    Color? cor = null, double tamanho = 12.5)
    {
        // A null colour passes null to Ui.Texto instead of a brush.
        var t = Ui.Texto(texto, tamanho, negrito ? FontWeight.SemiBold : FontWeight.Normal, cor != null ? new SolidColorBrush(cor.Value) : null);
        // The ellipsis keeps long text from spilling into the next column.
        t.TextTrimming = TextTrimming.CharacterEllipsis;
        if (direita) t.TextAlignment = TextAlignment.Right;
        return t;
    }

    /// <summary>Cabeçalho de coluna — caixa-alta discreta.</summary>
    public static TextBlock CabecalhoCelula(string texto, bool direita = false)
    {
        var t = Ui.Texto(texto.ToUpperInvariant(), 10.5, FontWeight.SemiBold);
        t.Recurso(TextBlock.ForegroundProperty, "TextoSecundario");
        if (direita) t.TextAlignment = TextAlignment.Right;
        return t;
    }

    /// <summary>Cartão de item da lista — fundo do painel, borda de um fio e faixa lateral opcional.</summary>
    public static Border ItemLista(Control conteudo, Color? corLateral = null)
    {
        var cartao = new Border
        {
            Child = conteudo,
            Padding = new Thickness(12, 9),
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1)
        };
        // Background and border come from theme resources by key; Recurso returns the control,
        // which allows the chained call.
        cartao.Recurso(Border.BackgroundProperty, "Painel").Recurso(Border.BorderBrushProperty, "Borda");
        if (corLateral is { } cor)
        {
            // A side stripe makes only the left edge 3 px thick, and the brush given here replaces
            // the themed border on all four edges.
            cartao.BorderThickness = new Thickness(3, 1, 1, 1);
            cartao.BorderBrush = new SolidColorBrush(cor);
        }
        return cartao;
    }

    /// <summary>Estado vazio centralizado — ícone suave, frase única.</summary>
    public static Control Vazio(string texto, string icone)
    {
        var pilha = Ui.Coluna(8, Icones.Selo(icone, Tema.CorNeutra, 48), Ui.Secundario(texto, 13));
        pilha.HorizontalAlignment = HorizontalAlignment.Center;
        // Each child is centred as well, so the icon and the sentence line up with each other
        // inside the centred stack.
        foreach (var c in pilha.Children) c.HorizontalAlignment = HorizontalAlignment.Center;
        pilha.Margin = new Thickness(0, 30);
        return pilha;
    }
}

/// <summary>Arquivos do painel — relatórios e planilhas gerados, salvos e entregues.</summary>
public static class Arquivos
{
    /// <summary>
    /// Cached JPEG bytes. The cache stays null until a build succeeds, so after a failure the next
    /// call tries again.
    /// </summary>
    static byte[]? _logo;

    /// <summary>Logo sobre fundo branco, em JPEG.</summary>
    public static byte[]? Logo()
    {
        // Later calls reuse the bytes without decoding the asset again.
        if (_logo != null) return _logo;
        try
        {
            using var fonte = Avalonia.Platform.AssetLoader.Open(new Uri("avares://GalraRio/Assets/venusocr-256.png"))!;
            using var orig = SkiaSharp.SKBitmap.Decode(fonte);
            // A new bitmap of the same size is cleared to white and the original is drawn over it,
            // so transparent pixels come out white, since JPEG has no alpha channel.
            using var logo = new SkiaSharp.SKBitmap(orig.Width, orig.Height, true);
            using (var canvas = new SkiaSharp.SKCanvas(logo))
            {
                canvas.Clear(SkiaSharp.SKColors.White);
                canvas.DrawBitmap(orig, 0, 0);
            }
            // JPEG at quality 92.
            using var dados = logo.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 92);
            _logo = dados.ToArray();
        }
        catch (Exception e)
        {
            // A failure is only logged, and null is returned, so callers must cope with there
            // being no logo.
            Log.Escrever("relatorio", "logo: " + e.Message);
        }
        return _logo;
    }

    /// <summary>Pasta fixa de relatórios — "relatorios" dentro da pasta raiz.</summary>
    public static string Pasta => Pastas.Criar(Path.Combine(Pastas.Raiz, "relatorios"));

    /// <summary>
    /// Each character that is invalid in file names on this system, plus '/', ':' and '\', becomes
    /// '-', and then the result is trimmed; "Caixa 01/02" becomes "Caixa 01-02".
    /// </summary>
    static string NomeSeguro(string nome) =>
        new string(nome.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '/' or ':' or '\\' ? '-' : c).ToArray()).Trim();

    /// <summary>Salva o relatório na pasta e oferece abrir, mostrar a pasta ou salvar em outro lugar.</summary>
    public static async Task EntregarAsync(Window dono, string nome, byte[] dados, string tipo = "pdf")
    {
        // The timestamp runs to the second, so repeated reports with the same name keep separate
        // files unless two are written in the same second.
        var arquivo = Path.Combine(Pasta, $"{NomeSeguro(nome)} {DateTime.Now:yyyy-MM-dd HHmmss}.{tipo}");
        await File.WriteAllBytesAsync(arquivo, dados);
        // The returned index follows the button order: 0 Close, 1 Show folder, 2 Save as, 3 Open,
        // and the last button is styled as primary.
        var escolha = await Dialogo.Escolher(dono,
            tipo == "pdf" ? "Relatório pronto" : "Planilha pronta",
            $"{Path.GetFileName(arquivo)}\n{Ui.Tamanho(dados.Length)}"
            + (tipo == "pdf" ? " · pronto para imprimir ou enviar." : " · abre no Excel ou LibreOffice."),
            "sucesso",
            ("Fechar", null),
            ("Mostrar pasta", null),
            ("Salvar como…", null),
            (tipo == "pdf" ? "Abrir / imprimir" : "Abrir", "primario"));

        // Choice 0, or any value not listed, does nothing more; the file stays in the reports
        // folder either way.
        switch (escolha)
        {
            case 1:
                JanelaPrincipal.AbrirNoSistema(Pasta);
                break;
            case 2:
                var dest = await dono.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
                {
                    Title = "Salvar " + (tipo == "pdf" ? "relatório" : "planilha"),
                    SuggestedFileName = Path.GetFileName(arquivo),
                    DefaultExtension = tipo,
                    FileTypeChoices =
                    [
                        new Avalonia.Platform.Storage.FilePickerFileType(tipo.ToUpperInvariant())
                        {
                            Patterns = ["*." + tipo]
                        }
                    ]
                });
                // The copy happens only when the picker yields a local path. A cancelled picker or
                // non-local storage does nothing, and an existing file at the destination is
                // overwritten.
                if (dest?.TryGetLocalPath() is { } caminho)
                {
                    File.Copy(arquivo, caminho, true);
                    await Dialogo.Mensagem(dono, "Salvo", caminho, "sucesso");
                }
                break;
            case 3:
                JanelaPrincipal.AbrirNoSistema(arquivo);
                break;
        }
    }

    /// <summary>Gera o arquivo com uma janela de espera e depois entrega.</summary>
    public static async Task GerarAsync(Window dono, string nome, Func<Task<byte[]>> gerar, string tipo = "pdf")
    {
        // The wait window is shown with ShowDialog but not awaited, so generation starts while it
        // stays open.
        JanelaProgresso? espera = new("Gerando " + (tipo == "pdf" ? "relatório" : "planilha"));
        espera.Etapa("Buscando os dados no Vênus e montando o arquivo…");
        espera.ShowDialog(dono);
        try
        {
            // The generator runs on the thread pool so the wait window stays responsive, and the
            // await returns to the UI context to close it.
            var dados = await Task.Run(gerar);
            // Closed before delivery so the delivery dialog does not open on top of the wait
            // window.
            espera.Close();
            await EntregarAsync(dono, nome, dados, tipo);
        }
        catch (Exception e)
        {
            // An exception thrown by generation or by delivery closes the wait window and is shown
            // to the user through Dialogo.Erro.
            espera.Close();
            await Dialogo.Erro(dono, e);
        }
    }

    /// <summary>Copiar texto para a área de transferência.</summary>
    public static async Task CopiarAsync(Window dono, string texto)
    {
        // If the window has no clipboard, the call does nothing.
        if (dono.Clipboard != null) await dono.Clipboard.SetTextAsync(texto);
    }
}

/// <summary>
/// Janela de formulário do painel: campos com rótulo, ações no rodapé, Enter salva e Esc fecha.
/// Monte o conteúdo com <see cref="Ui"/> e os auxiliares abaixo, depois <c>await form.Mostrar(this)</c>.
/// </summary>
public sealed class Formulario : Window
{
    /// <summary>
    /// Holds the title, the optional subtitle and every field in the order they are added; Mostrar
    /// adds the error line and footer last.
    /// </summary>
    readonly StackPanel _campos = Ui.Coluna(12);
    /// <summary>
    /// Stays hidden until a validation message has to be shown.
    /// </summary>
    readonly TextBlock _erro = Ui.Texto("", 12.5, FontWeight.SemiBold, Tema.Perigo, TextWrapping.Wrap);
    /// <summary>
    /// Set only by the save button once validation passes, so closing with Esc, Cancel or the
    /// window frame makes Mostrar return false.
    /// </summary>
    bool _ok;

    /// <summary>Validação chamada ao gravar — devolve a mensagem de erro ou null.</summary>
    public Func<string?>? Validar { get; set; }

    public Formulario(string titulo, string? subtitulo = null, double largura = 480)
    {
        Title = titulo;
        Width = largura;
        // The width is fixed and the height follows the content; the ScrollViewer in Mostrar caps
        // it at 760.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        this.Recurso(BackgroundProperty, "Painel");
        _campos.Children.Add(Ui.Titulo(titulo, 17));
        if (!string.IsNullOrEmpty(subtitulo)) _campos.Children.Add(Ui.Secundario(subtitulo, 12.5));

        // Esc closes without setting _ok, which makes it the same as cancelling.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    /// <summary>Campo de texto com rótulo (e dica opcional embaixo).</summary>
    static Control Rotulado(string rotulo, Control campo, string? dica)
    {
        var pilha = Ui.Coluna(4, Ui.Secundario(rotulo, 12), campo);
        if (dica != null) pilha.Children.Add(Ui.Secundario(dica, 11));
        return pilha;
    }

    /// <summary>Acrescenta um controle feito à mão ao formulário.</summary>
    public void Adicionar(Control c) => _campos.Children.Add(c);

    public TextBox Texto(string rotulo, string valor = "", string? dica = null, bool multilinha = false, string? marca = null)
    {
        // In multiline mode Enter inserts a new line inside the box, and the height is fixed at 74
        // px.
        var box = new TextBox { Text = valor, Watermark = marca };
        if (multilinha)
        {
            box.AcceptsReturn = true;
            box.TextWrapping = TextWrapping.Wrap;
            box.Height = 74;
        }
        _campos.Children.Add(Rotulado(rotulo, box, dica));
        return box;
    }

    /// <summary>Campo de valor em reais (2 casas) com prefixo R$ discreto.</summary>
    public TextBox Valor(string rotulo, double valor, int casas = 2, string? dica = null)
    {
        // The text comes from Moeda.Editar with the given number of decimals, and the "R$ " label
        // sits inside the box on the left.
        var box = new TextBox { Text = Moeda.Editar(valor, casas), InnerLeftContent = Ui.Secundario("R$ ", 12.5) };
        ((TextBlock)box.InnerLeftContent).Margin = new Thickness(8, 0, 0, 0);
        _campos.Children.Add(Rotulado(rotulo, box, dica));
        return box;
    }

    public TextBox Numero(string rotulo, long valor, string? dica = null)
    {
        // Plain integer text; read it back with LerNumero.
        var box = new TextBox { Text = valor.ToString() };
        _campos.Children.Add(Rotulado(rotulo, box, dica));
        return box;
    }

    public ComboBox Opcoes(string rotulo, IEnumerable<string> itens, int selecionado = 0, string? dica = null)
    {
        var box = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var i in itens) box.Items.Add(i);
        box.SelectedIndex = selecionado;
        _campos.Children.Add(Rotulado(rotulo, box, dica));
        return box;
    }

    public CheckBox Marcar(string texto, bool valor, string? dica = null)
    {
        var box = new CheckBox { Content = texto, IsChecked = valor };
        // With a tip, the checkbox and tip are wrapped together, so Juntar treats them as one
        // item.
        _campos.Children.Add(dica == null ? box : Ui.Coluna(2, box, Ui.Secundario(dica, 11)));
        return box;
    }

    /// <summary>Distribui os últimos N campos em colunas iguais (duas datas, por exemplo).</summary>
    public void Juntar(int n)
    {
        // Takes the last n children, whatever they are. With two Texto fields just added,
        // Juntar(2) moves both labelled stacks into a "*,*" grid. An n larger than the field count
        // would also pull in the title.
        var pilha = _campos.Children.ToList();
        var itens = pilha.Skip(pilha.Count - n).ToList();
        // Removed first because a control can have only one parent.
        foreach (var i in itens) _campos.Children.Remove(i);
        var grade = Ui.Grade(string.Join(",", itens.Select(_ => "*")), "Auto");
        for (var k = 0; k < itens.Count; k++) grade.Children.Add(Ui.Em(itens[k], k));
        Ui.Espacar(grade, 12, 0);
        _campos.Children.Add(grade);
    }

    /// <summary>Valor digitado em reais → NaN se vazio/inválido.</summary>
    public static double LerValor(TextBox t) => Moeda.TentarLer(t.Text, out var v) ? v : double.NaN;

    /// <summary>
    /// Dots are stripped as thousands separators, so "1.234" reads as 1234. Empty or invalid text
    /// returns -1, which cannot be told apart from a typed -1.
    /// </summary>
    public static long LerNumero(TextBox t) =>
        long.TryParse((t.Text ?? "").Replace(".", "").Trim(), out var v) ? v : -1;

    /// <summary>Mostra o formulário; true se foi salvo.</summary>
    public async Task<bool> Mostrar(Window dono, string ok = "Salvar", bool perigo = false, string cancelar = "Cancelar")
    {
        _erro.IsVisible = false;
        // Save runs Validar if one is set. A message shows the error line and keeps the window
        // open; null marks success and closes the window.
        var salvar = Ui.Botao(ok, () =>
        {
            var erro = Validar?.Invoke();
            if (erro != null) { _erro.Text = erro; _erro.IsVisible = true; return; }
            _ok = true;
            Close();
        }, perigo ? "perigo" : "primario");
        // IsDefault lets Enter trigger save.
        salvar.IsDefault = true;

        var rodape = Ui.Linha(8, Ui.Botao(cancelar, Close), salvar);
        rodape.HorizontalAlignment = HorizontalAlignment.Right;
        // Appended here so they always follow every field added before Mostrar.
        _campos.Children.Add(_erro);
        _campos.Children.Add(rodape);

        _campos.Margin = new Thickness(22);
        // Horizontal scrolling is off so fields wrap to the fixed width, and tall forms scroll
        // once they pass 760 px.
        Content = new ScrollViewer { Content = _campos, MaxHeight = 760, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // Waits until the window closes, then reports whether save succeeded.
        await ShowDialog(dono);
        return _ok;
    }
}
