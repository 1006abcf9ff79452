/*
 * Static helpers that build Avalonia controls with the app's look: text, buttons, status pills,
 * progress bars, stacks, cards, banners and badges. Colors that must follow the theme are applied
 * through Recurso with a resource key, while a few use fixed brushes from Tema or passed-in
 * colors. Most helpers return the configured control, so calls chain and can be placed directly
 * into panels. The extension methods Em and Espacar position children in a Grid and add gutters
 * after they have been added. Tamanho formats byte counts for display.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalraRio;

/// <summary>Fábrica de peças visuais da interface.</summary>
public static class Ui
{
    /// <summary>Texto com estilo padrão do app.</summary>
    public static TextBlock Texto(string texto, double tamanho = 13, FontWeight? peso = null, IBrush? cor = null,
        TextWrapping quebra = TextWrapping.Wrap)
    {
        // Every text is vertically centered so it lines up inside horizontal rows. Weight and
        // color are only set when given, otherwise the styled defaults apply.
        var t = new TextBlock { Text = texto, FontSize = tamanho, TextWrapping = quebra, VerticalAlignment = VerticalAlignment.Center };
        if (peso.HasValue) t.FontWeight = peso.Value;
        if (cor != null) t.Foreground = cor;
        return t;
    }

    public static TextBlock Titulo(string texto, double tamanho = 20) =>
        Texto(texto, tamanho, FontWeight.SemiBold);

    /// <summary>
    /// The color comes from the "TextoSecundario" resource rather than a fixed brush, so it follows
    /// the active theme.
    /// </summary>
    public static TextBlock Secundario(string texto, double tamanho = 12) =>
        Texto(texto, tamanho).Recurso(TextBlock.ForegroundProperty, "TextoSecundario");

    /// <summary>Botão padrão (com classe de estilo opcional: "primario" ou "perigo").</summary>
    public static Button Botao(string texto, Action aoClicar, string? classe = null, string? dica = null)
    {
        var b = new Button { Content = texto, VerticalAlignment = VerticalAlignment.Center };
        // The class string is added as a single class here, unlike BotaoIcone, which splits it on
        // spaces.
        if (classe != null) b.Classes.Add(classe);
        if (dica != null) ToolTip.SetTip(b, dica);
        b.Click += (_, _) => aoClicar();
        return b;
    }

    /// <summary>Botão com ícone + texto.</summary>
    public static Button BotaoIcone(string icone, string texto, Action aoClicar, string? classe = null,
        string? dica = null)
    {
        // The icon gets Tema.Branco when any space-separated class is a filled style. For example,
        // "primario grande" qualifies because of "primario"; otherwise null is passed to
        // Icones.Criar.
        bool escuro = classe != null && classe.Split(' ').Any(c => c is "primario" or "perigo" or "sucesso" or "ativo");
        var conteudo = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        conteudo.Children.Add(Icones.Criar(icone, 16, escuro ? Tema.Branco : null));
        // A null or empty text yields an icon-only button.
        if (!string.IsNullOrEmpty(texto))
            conteudo.Children.Add(new TextBlock { Text = texto, VerticalAlignment = VerticalAlignment.Center });
        var b = new Button { Content = conteudo, VerticalAlignment = VerticalAlignment.Center };
        if (classe != null) foreach (var c in classe.Split(' ')) b.Classes.Add(c);
        if (dica != null) ToolTip.SetTip(b, dica);
        b.Click += (_, _) => aoClicar();
        return b;
    }

    /// <summary>Etiqueta em pílula com cor (ex.: "Rodando", "Concluído").</summary>
    public static Border Pilula(string texto, Color cor, string? icone = null)
    {
        var painel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        var pincel = new SolidColorBrush(cor);
        // Without an icon, a 7 px round dot in the same color serves as the marker.
        if (icone != null)
            painel.Children.Add(Icones.Criar(icone, 13, pincel, 2.4));
        else
            painel.Children.Add(new Border
            {
                Width = 7, Height = 7, CornerRadius = new CornerRadius(4),
                Background = pincel, VerticalAlignment = VerticalAlignment.Center
            });
        painel.Children.Add(new TextBlock
        {
            Text = texto, FontSize = 11.5, FontWeight = FontWeight.SemiBold,
            Foreground = pincel, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        });
        // The background reuses the pill color at alpha 36 of 255, a faint tint behind the
        // full-color text.
        return new Border
        {
            Child = painel,
            Background = new SolidColorBrush(Color.FromArgb(36, cor.R, cor.G, cor.B)),
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(9, 3, 10, 3),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
    }

    /// <summary>Barra de progresso com cor (0 a 1).</summary>
    public static Control Progresso(double fracao, Color cor, double altura = 6)
    {
        var fundo = new Border { Height = altura, CornerRadius = new CornerRadius(altura / 2) };
        fundo.Recurso(Border.BackgroundProperty, "Trilho");
        // Two star columns split the width in proportion fracao to 1 − fracao, each clamped to at
        // least 0.0001. InvariantCulture keeps a dot as the decimal separator whatever the current
        // culture. For example, 0.25 yields "0.25*,0.75*", and 1 yields "1*,0.0001*".
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(
                $"{Math.Max(0.0001, fracao).ToString(System.Globalization.CultureInfo.InvariantCulture)}*," +
                $"{Math.Max(0.0001, 1 - fracao).ToString(System.Globalization.CultureInfo.InvariantCulture)}*")
        };
        // The track spans both columns while the colored bar sits only in column 0, so the bar's
        // width follows the fraction.
        grade.Children.Add(fundo.Em(0, 0, 2));
        // At zero or below, no bar is added and only the track shows.
        if (fracao > 0)
            grade.Children.Add(new Border
            {
                Height = altura, CornerRadius = new CornerRadius(altura / 2),
                Background = new SolidColorBrush(cor)
            }.Em(0, 0, 1));
        return grade;
    }

    public static StackPanel Linha(double espaco, params Control[] filhos)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = espaco };
        foreach (var f in filhos) p.Children.Add(f);
        return p;
    }

    public static StackPanel Coluna(double espaco, params Control[] filhos)
    {
        var p = new StackPanel { Orientation = Orientation.Vertical, Spacing = espaco };
        foreach (var f in filhos) p.Children.Add(f);
        return p;
    }

    /// <summary>Cartão (área com fundo de painel).</summary>
    public static Border Cartao(Control conteudo, double padding = 16) => new Border
    {
        Child = conteudo,
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(padding),
        BorderThickness = new Thickness(1)
    }.Recurso(Border.BackgroundProperty, "Painel").Recurso(Border.BorderBrushProperty, "Borda");

    /// <summary>Faixa de aviso/destaque. tipo: info, aviso, perigo.</summary>
    public static Border Faixa(string texto, string tipo = "info")
    {
        // Any tipo other than "aviso" or "perigo" falls back to the info colors.
        var (fundo, borda) = tipo switch
        {
            "aviso" => ("FundoAviso", Tema.Aviso),
            "perigo" => ("FundoPerigo", Tema.Perigo),
            _ => ("FundoInfo", Tema.Info)
        };
        var b = new Border
        {
            Child = Texto(texto, 12.5),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8),
            BorderThickness = new Thickness(1),
            BorderBrush = borda
        };
        // The background comes from a theme resource key, while the border uses a fixed Tema
        // brush.
        return b.Recurso(Border.BackgroundProperty, fundo);
    }

    /// <summary>Selo pequeno (ex.: tipo do lote).</summary>
    public static Border Selo(string texto, IBrush cor) => new Border
    {
        Child = Texto(texto, 11, FontWeight.SemiBold, Brushes.White, TextWrapping.NoWrap),
        Background = cor,
        CornerRadius = new CornerRadius(9),
        Padding = new Thickness(8, 2),
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>Grade simples de cabeçalho + linhas.</summary>
    public static Grid Grade(string colunas, string linhas = "Auto") =>
        new() { ColumnDefinitions = new ColumnDefinitions(colunas), RowDefinitions = new RowDefinitions(linhas) };

    /// <summary>Adiciona espaçamento entre linhas/colunas de uma grade (margem nas células > 0).</summary>
    public static Grid Espacar(this Grid g, double colunas, double linhas = 0)
    {
        // Only children in a column or row above 0 get extra left or top margin, so the first
        // column and row stay flush. The gutter is added to the existing margin, so calling this
        // twice doubles it.
        foreach (var c in g.Children)
        {
            var m = c.Margin;
            c.Margin = new Thickness(
                Grid.GetColumn(c) > 0 ? m.Left + colunas : m.Left,
                Grid.GetRow(c) > 0 ? m.Top + linhas : m.Top,
                m.Right, m.Bottom);
        }
        return g;
    }

    /// <summary>Posiciona um controle em uma célula da grade.</summary>
    public static T Em<T>(this T c, int coluna = 0, int linha = 0, int colSpan = 1) where T : Control
    {
        Grid.SetColumn(c, coluna);
        Grid.SetRow(c, linha);
        // Column span is only set when greater than 1, leaving the grid default otherwise.
        if (colSpan > 1) Grid.SetColumnSpan(c, colSpan);
        return c;
    }

    /// <summary>
    /// Thresholds are powers of 1024, and the result uses the current culture's number format. For
    /// example, 1536 bytes gives "2 KB" with no decimals, and 3,145,728 gives "3.0 MB".
    /// </summary>
    public static string Tamanho(long bytes)
    {
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0") + " KB";
        if (bytes < 1024L * 1024 * 1024) return (bytes / 1024.0 / 1024).ToString("0.0") + " MB";
        return (bytes / 1024.0 / 1024 / 1024).ToString("0.00") + " GB";
    }
}
