/*
 * Builds a modal window for reviewing the prepared crops of a CadastroLocal. The constructor turns
 * the record's pages, and outside single-PDF origin each of their terms, into two parallel lists:
 * readable labels for the list box and, at the same index, the labeled image paths for that entry.
 * Selecting a list entry calls Mostrar with the selected index. Mostrar keeps only the paths that
 * exist on disk and hands them to the viewer, starting at the first. Escape closes the window and
 * every other key goes to the viewer. The list column narrows when the window gets small.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalraRio.Controles;
using GalraRio.Nucleo;

namespace GalraRio.Telas;

/// <summary>
/// Janela modal de conferência dos recortes: lista de itens à esquerda e imagem
/// grande (com zoom/arrastar) à direita — exatamente como os arquivos serão
/// entregues. Nada do que aparece aqui depende do Vênus estar instalado.
/// </summary>
public sealed class JanelaConferencia : Window
{
    private readonly ListBox _lista = new();
    private readonly VisualizadorImagem _imagem = new();

    /// <summary>Para cada item da lista, as imagens disponíveis e seus rótulos
    /// (ex.: termo + verso + página inteira, ou página + "aproximar").</summary>
    private readonly List<List<(string Rotulo, string Caminho)>> _imagensDoItem = new();

    public JanelaConferencia(CadastroLocal cad)
    {
        Title = "Conferir recortes — " + cad.Titulo;
        Width = 1000; Height = 720; MinWidth = 560; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        this.Recurso(BackgroundProperty, "Fundo");

        // itens legíveis + caminhos das imagens de cada um
        var rotulos = new List<string>();
        // For a single-PDF origin each page is one item with one image. Otherwise a page with no
        // terms becomes one "verso" item, and each term on a page becomes its own item.
        if (cad.Origem == OrigemCadastro.PdfUnico)
        {
            foreach (var p in cad.Paginas)
            {
                rotulos.Add($"Página {p.Pagina}");
                _imagensDoItem.Add(new List<(string, string)>
                    { ("Página", Path.Combine(cad.PastaPaginas, p.ArquivoPagina)) });
            }
        }
        else
        {
            foreach (var p in cad.Paginas)
            {
                // A page without terms still gets an entry, so it can be checked. The continue
                // skips the term loop for it.
                if (p.Termos.Count == 0)
                {
                    rotulos.Add($"Página {p.Pagina} · verso");
                    _imagensDoItem.Add(new List<(string, string)>
                        { ("Página", Path.Combine(cad.PastaPaginas, p.ArquivoPagina)) });
                    continue;
                }
                foreach (var t in p.Termos)
                {
                    // The position is appended in parentheses only when it differs from "inteira",
                    // so whole-page terms show just number, sheet and page.
                    rotulos.Add($"Termo {t.NumeroTermo} · folha {t.Folha} · pág. {p.Pagina}"
                                + (t.Posicao == "inteira" ? "" : " (" + t.Posicao + ")"));
                    // Images are ordered as term, then verso when present, then the full page.
                    // Because Mostrar opens index 0, the term crop is shown first.
                    var imgs = new List<(string, string)>
                        { ("Termo", Path.Combine(cad.PastaTermos, t.Arquivo)) };
                    if (t.ArquivoVerso != null)
                        imgs.Add(("Verso", Path.Combine(cad.PastaTermos, t.ArquivoVerso)));
                    imgs.Add(("Página inteira", Path.Combine(cad.PastaPaginas, p.ArquivoPagina)));
                    _imagensDoItem.Add(imgs);
                }
            }
        }

        // rotulos and _imagensDoItem are filled in lockstep, so a list index is also a valid index
        // into _imagensDoItem.
        _lista.ItemsSource = rotulos;
        _lista.SelectionChanged += (_, _) => Mostrar(_lista.SelectedIndex);

        // cabeçalho da lista
        var info = Ui.Coluna(
            2,
            Ui.Texto(cad.Origem == OrigemCadastro.PdfUnico ? $"{cad.TotalPaginas} página(s)"
                : $"{cad.TotalTermos} termo(s) em {cad.TotalPaginas} página(s)",
                13, FontWeight.SemiBold),
            Ui.Secundario("Numeração e folhas como ficarão no Vênus.", 11));
        info.Margin = new Avalonia.Thickness(12, 12, 12, 8);

        var painelEsq = new DockPanel();
        DockPanel.SetDock(info, Dock.Top);
        painelEsq.Children.Add(info);
        painelEsq.Children.Add(_lista);
        var bordaEsq = new Border { Child = painelEsq, BorderThickness = new Avalonia.Thickness(0, 0, 1, 0) };
        bordaEsq.Recurso(Border.BackgroundProperty, "Painel");
        bordaEsq.Recurso(Border.BorderBrushProperty, "Borda");

        // rodapé com fechar
        var fechar = Ui.Botao("Fechar", Close, "primario");
        fechar.HorizontalAlignment = HorizontalAlignment.Right;
        fechar.Margin = new Avalonia.Thickness(12);
        var direita = new DockPanel();
        DockPanel.SetDock(fechar, Dock.Bottom);
        direita.Children.Add(fechar);
        direita.Children.Add(_imagem);

        // The list starts at 300 px wide. The SizeChanged handler below switches it to 220 px
        // whenever the window is narrower than 760 px and back otherwise.
        var grade = Ui.Grade("300,*", "*");
        grade.Children.Add(bordaEsq.Em(0));
        grade.Children.Add(direita.Em(1));
        Content = grade;

        // painel de lista mais estreito em janelas pequenas
        SizeChanged += (_, _) => grade.ColumnDefinitions =
            new ColumnDefinitions(Bounds.Width < 760 ? "220,*" : "300,*");

        // Escape is handled before the viewer sees the key, and the return stops it from also
        // being forwarded to Teclar.
        KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape) { Close(); return; }
            _imagem.Teclar(e);
        };

        // Setting SelectedIndex raises SelectionChanged, so the first item is displayed as soon as
        // the window opens. With no items the viewer shows a placeholder message instead.
        if (rotulos.Count > 0) _lista.SelectedIndex = 0;
        else _imagem.Limpar("Nada preparado ainda.");
    }

    private void Mostrar(int i)
    {
        // A cleared selection reports -1, which this guard ignores along with any out-of-range
        // index.
        if (i < 0 || i >= _imagensDoItem.Count) return;
        // Missing files are dropped before display. If none remain, a message replaces the image
        // rather than passing an empty list to the viewer.
        var imgs = _imagensDoItem[i].Where(x => File.Exists(x.Caminho)).ToList();
        if (imgs.Count == 0) { _imagem.Limpar("Imagem não encontrada neste computador."); return; }
        _imagem.Mostrar(imgs, 0);
    }
}
