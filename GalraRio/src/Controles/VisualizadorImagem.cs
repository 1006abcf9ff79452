/*
 * Shows one image of a term at a time inside a ScrollViewer, with zoom, fit-to-width, 90°
 * rotation, dragging to pan, and one tab button per image when there are several. Mostrar loads
 * the list and the rotation, MostrarIndice opens the chosen file through TrocarBitmap, and every
 * change of zoom or rotation ends in AplicarTransformacao, which rebuilds the scale-and-rotate
 * layout transform. The _ajustar flag records whether fit-to-width is active: Zoom clears it,
 * AjustarLargura and MostrarIndice set it, and while it is set a resize or rotation refits the
 * image. A text overlay stands in for the image when there is none, the file is missing or it
 * cannot be opened.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using GalraRio.Nucleo;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;

namespace GalraRio.Controles;

/// <summary>
/// Visualizador da imagem do termo: zoom, ajuste à largura, abas das imagens quando
/// há mais de uma, girar 90° para os dois lados e arrastar para navegar.
/// Ctrl + roda do mouse também dá zoom.
/// </summary>
public sealed class VisualizadorImagem : UserControl
{
    private readonly ScrollViewer _rolagem = new ScrollViewer
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };
    /// <summary>
    /// Fill stretches the bitmap to the explicit Width/Height set in TrocarBitmap, so the size
    /// comes only from the layout transform's scale.
    /// </summary>
    private readonly Image _imagem = new Image { Stretch = Stretch.Fill };
    /// <summary>
    /// A layout transform, unlike a render transform, changes the measured size, so the
    /// ScrollViewer's scroll range follows zoom and rotation.
    /// </summary>
    private readonly LayoutTransformControl _transformacao = new LayoutTransformControl();
    private readonly TextBlock _zoomTexto = Ui.Texto("100%", 12, null, null, TextWrapping.NoWrap);
    private readonly TextBlock _aviso = Ui.Secundario("", 13);
    private readonly StackPanel _abasImagens = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
    private double _zoom = 1;
    /// <summary>
    /// True while fit-to-width is active; while set, window resizes and rotations recompute the
    /// zoom.
    /// </summary>
    private bool _ajustar = true;
    private List<(string Rotulo, string Arquivo)> _imagens = new List<(string Rotulo, string Arquivo)>();

    public VisualizadorImagem()
    {
        // comprimento mínimo de 34 para o botão não truncar o texto em janelas estreitas.
        Button B(string t, Action a, string dica) { var b = Ui.Botao(t, a, null, dica); b.Padding = new Avalonia.Thickness(9, 4); b.MinWidth = 34;
            b.HorizontalContentAlignment = HorizontalAlignment.Center; return b; }
        // Placeholder size until a bitmap arrives.
        _imagem.Width = 10; _imagem.Height = 10;
        _transformacao.Child = _imagem;
        _transformacao.HorizontalAlignment = HorizontalAlignment.Center;
        _transformacao.VerticalAlignment = VerticalAlignment.Top;
        _rolagem.Content = _transformacao;
        _rolagem.Recurso(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, "FundoImagem");
        // O aviso fica numa grade POR CIMA da rolagem.
        _aviso.HorizontalAlignment = HorizontalAlignment.Center;
        _aviso.VerticalAlignment = VerticalAlignment.Center;
        _aviso.TextAlignment = TextAlignment.Center;
        _aviso.Margin = new Avalonia.Thickness(30);
        // Buttons step the zoom by a factor of 1.2: from 100% one "+" gives 120% and a second
        // gives 144%, and "−" divides back.
        var controles = Ui.Linha(4,
            B("−", () => Zoom(_zoom / 1.2), "Diminuir (Ctrl −)"), _zoomTexto, B("+", () => Zoom(_zoom * 1.2), "Aumentar (Ctrl +)"),
            B("Ajustar", AjustarLargura, "Ajustar à largura (Ctrl 0)"), B("100%", () => Zoom(1), "Tamanho real"),
            B("↺", () => Girar(-90), "Girar para a esquerda"), B("↻", () => Girar(90), "Girar para a direita"));
        _zoomTexto.MinWidth = 44;
        _zoomTexto.TextAlignment = TextAlignment.Center;
        var barra = Ui.Grade("*,Auto", "Auto");
        barra.Children.Add(Ui.Em(_abasImagens, 0, 0));
        barra.Children.Add(Ui.Em(controles, 1, 0));
        var topo = new Avalonia.Controls.Border { Child = barra, Padding = new Avalonia.Thickness(8, 6), BorderThickness = new Avalonia.Thickness(0, 0, 0, 1) };
        topo.Recurso(Border.BackgroundProperty, "Painel").Recurso(Border.BorderBrushProperty, "Borda");
        var area = new Grid();
        area.Children.Add(_rolagem);
        // Added after the ScrollViewer, so the message is drawn on top of it in the same cell.
        area.Children.Add(_aviso);
        var raiz = new DockPanel();
        DockPanel.SetDock(topo, Dock.Top);
        raiz.Children.Add(topo);
        raiz.Children.Add(area);
        // In the DockPanel the undocked last child, the image area, fills whatever the top bar
        // leaves.
        Content = raiz;

        // Ctrl + roda do mouse = zoom: tratado no tunelamento para o ScrollViewer não
        // rolar a imagem ao mesmo tempo.
        _rolagem.AddHandler(PointerWheelChangedEvent, (_, e) =>
        {
            // Control or Meta (Command on macOS); without either, the wheel scrolls normally.
            if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) == 0) return;
            // Wheel steps use a finer factor of 1.15, in the direction of the vertical delta.
            Zoom(e.Delta.Y > 0 ? _zoom * 1.15 : _zoom / 1.15);
            e.Handled = true;
        }, RoutingStrategies.Tunnel, false);
        // arrastar a imagem com o mouse navega nela.
        _rolagem.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(_rolagem).Properties.IsLeftButtonPressed) return;
            _arrasteInicio = e.GetPosition(_rolagem);
            _offsetInicio = _rolagem.Offset;
            _rolagem.Cursor = new Cursor(StandardCursorType.SizeAll);
            // Capturing keeps move and release events coming to the ScrollViewer even when the
            // pointer leaves it during the drag.
            e.Pointer.Capture(_rolagem);
        };
        _rolagem.PointerMoved += (_, e) =>
        {
            if (_arrasteInicio is null) return;
            var d = e.GetPosition(_rolagem) - _arrasteInicio.Value;
            // The offset moves opposite to the pointer so the content follows it: dragging 50
            // pixels right lowers the horizontal offset by 50, never below 0.
            _rolagem.Offset = new Vector(Math.Max(0, _offsetInicio.X - d.X), Math.Max(0, _offsetInicio.Y - d.Y));
        };
        _rolagem.PointerReleased += (_, e) => { _arrasteInicio = null; _rolagem.Cursor = Cursor.Default; e.Pointer.Capture(null); };
        // A new viewport size changes the fit zoom, but a zoom chosen by hand is left alone.
        _rolagem.SizeChanged += (_, _) => { if (_ajustar) AjustarLargura(); };
    }

    /// <summary>
    /// Raised only by Girar, not when Mostrar sets the rotation, so the listener sees only the
    /// user's rotations.
    /// </summary>
    public event Action<int>? RotacaoAlterada;
    public int Rotacao => _rotacao;

    public void Mostrar(List<(string Rotulo, string Arquivo)> imagens, int rotacao)
    {
        _imagens = imagens;
        // Brought into 0–359 even when negative: −90 becomes 270 and 450 becomes 90.
        _rotacao = ((rotacao % 360) + 360) % 360;
        _abasImagens.Children.Clear();
        if (imagens.Count > 1)   // abas só quando há mais de uma imagem no termo
            for (int i = 0; i < imagens.Count; i++)
            {
                // The copy idx gives each button its own index; the loop variable alone would be
                // shared by all the closures.
                int idx = i; var botao = Ui.Botao(imagens[i].Rotulo, () => MostrarIndice(idx));
                botao.Padding = new Avalonia.Thickness(10, 3);
                _abasImagens.Children.Add(botao);
            }
        // With an empty list this falls through to Limpar and shows the "no image" message.
        MostrarIndice(0);
    }

    public void Limpar(string aviso)
    {
        _imagens = new List<(string, string)>();
        _abasImagens.Children.Clear();
        // Releases the current bitmap; the overlay then replaces the image.
        TrocarBitmap(null);
        _aviso.Text = aviso; _aviso.IsVisible = true;
    }

    private Bitmap? _bitmap;
    private int _rotacao;
    private int _indice;
    private Point? _arrasteInicio;
    private Vector _offsetInicio;

    private void MostrarIndice(int i)
    {
        _indice = i;
        foreach (var filho in _abasImagens.Children)
            if (filho is Button b) { b.Classes.Remove("primario"); if (i == _abasImagens.Children.IndexOf(b)) b.Classes.Add("primario"); }
        if (i >= _imagens.Count) { Limpar("Este termo não tem imagem."); return; }
        var arquivo = _imagens[i].Arquivo;
        if (!File.Exists(arquivo))
        {
            TrocarBitmap(null);
            _aviso.Text = "A imagem deste termo ainda não foi baixada.\nUse \"Atualizar do Vênus\" com internet para completar o download.";
            _aviso.IsVisible = true;
            return;
        }
        try
        {
            using var s = File.OpenRead(arquivo);
            // The file is read into the Bitmap while the stream is open, and the stream is closed
            // when this block ends.
            TrocarBitmap(new Bitmap(s));
            _aviso.IsVisible = false;
        }
        catch (Exception ex)
        {
            TrocarBitmap(null);
            _aviso.Text = "Não foi possível abrir a imagem: " + ex.Message;
            _aviso.IsVisible = true;
            Log.Escrever("imagem", arquivo + ": " + ex.Message);
        }
        // Each newly shown image starts fitted to width and scrolled to the top-left; with no
        // bitmap AjustarLargura simply returns.
        _ajustar = true; AjustarLargura();
        _rolagem.Offset = new Vector(0, 0);
    }

    private void TrocarBitmap(Bitmap? novo)
    {
        var anterior = _bitmap;
        _bitmap = novo;
        // The new source is set before the old bitmap is disposed, so the Image never refers to a
        // disposed bitmap.
        _imagem.Source = novo;
        if (novo is not null)
        {
            // largura/altura atribuídas: sem elas o Image mede 0×0 dentro do
            // LayoutTransformControl e o zoom não produz efeito algum.
            _imagem.Width = novo.Size.Width; _imagem.Height = novo.Size.Height;
        }
        anterior?.Dispose();
        AplicarTransformacao();
    }

    public void Zoom(double z)
    {
        _ajustar = false;
        // Limited to 5%–800%.
        _zoom = Math.Clamp(z, 0.05, 8);
        AplicarTransformacao();
    }

    public void AjustarLargura()
    {
        if (_bitmap is null) return;
        // Viewport width minus 24, with at least 100: a 1024-wide viewport and a 2000-pixel-wide
        // bitmap give 1000 / 2000 = 50%.
        var largura = Math.Max(100, _rolagem.Bounds.Width - 24);
        // At 90° or 270° the on-screen width of the image is its height.
        var larguraImagem = (_rotacao == 90 || _rotacao == 270) ? _bitmap.Size.Height : _bitmap.Size.Width;
        _zoom = Math.Clamp(largura / larguraImagem, 0.05, 8);
        _ajustar = true;
        AplicarTransformacao();
    }

    public void Girar(int graus)
    {
        // Turning left from 0 gives (0 − 90) % 360 = −90, brought to 270.
        _rotacao = ((_rotacao + graus) % 360 + 360) % 360;
        if (_ajustar) AjustarLargura(); else AplicarTransformacao();
        RotacaoAlterada?.Invoke(_rotacao);
    }

    private void AplicarTransformacao()
    {
        var grupo = new TransformGroup();
        // Scale first, then rotation about the element; the rounded percentage shown (1/1.2 gives
        // 83%) is the only feedback of the zoom.
        grupo.Children.Add(new ScaleTransform(_zoom, _zoom));
        grupo.Children.Add(new RotateTransform(_rotacao));
        _transformacao.LayoutTransform = grupo;
        _zoomTexto.Text = Math.Round(_zoom * 100) + "%";
    }

    // Ctrl + = / Ctrl + - / Ctrl + 0 / Ctrl + R.
    public bool Teclar(KeyEventArgs e)
    {
        // Returns false without Control or Meta so the caller can let the key through; true means
        // the key was used.
        if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) == 0) return false;
        switch (e.Key)
        {
            // OemPlus is the =/+ key of the main row and Add is the numeric keypad's.
            case Key.OemPlus: case Key.Add: Zoom(_zoom * 1.2); return true;
            case Key.OemMinus: case Key.Subtract: Zoom(_zoom / 1.2); return true;
            case Key.D0: case Key.NumPad0: AjustarLargura(); return true;
            case Key.R: Girar(90); return true;
        }
        return false;
    }
}
