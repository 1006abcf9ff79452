/*
 * Draws the app's stroke icons: each constant is path markup in a 24 by 24 coordinate space, and
 * Criar parses it into a Path that is stroked rather than filled. Criar wraps the path in a
 * Viewbox so one shape renders at any square size. The stroke uses the given brush, or otherwise
 * follows the theme's "Texto" resource. Selo puts an icon on a rounded square tinted with the same
 * colour at alpha 46 of 255, about 18 percent. With the default side of 42, the corner radius is
 * 42 × 0.28 = 11.76 and the icon is 21 pixels.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace GalraRio;

/// <summary>Ícones vetoriais em traço, desenhados com <see cref="Path"/>.</summary>
public static class Icones
{
    //  Viewbox 24x24: traço de 2px, cantos e pontas arredondados.
    public const string Livro = "M5,4.5 C5,3.7 5.7,3 6.5,3 L19,3 L19,17 L6.5,17 C5.7,17 5,17.7 5,18.5 Z M5,18.5 C5,19.3 5.7,20 6.5,20 L19,20 L19,17 M9,7 L15,7";
    /// <summary>
    /// Two arcs with the same radius, going from one point to another and back, make a full circle.
    /// Here x runs 3→13→3 with radius 5, so the first ring is centred at (8,14) and the second at
    /// (16,10).
    /// </summary>
    public const string Aliancas = "M3,14 A5,5 0 1,0 13,14 A5,5 0 1,0 3,14 M11,10 A5,5 0 1,0 21,10 A5,5 0 1,0 11,10";
    public const string Cruz = "M12,3 L12,21 M7,8 L17,8";
    public const string Baixar = "M12,3 L12,15 M7,10 L12,15 L17,10 M5,20 L19,20";
    public const string Enviar = "M12,20 L12,8 M7,13 L12,8 L17,13 M5,4 L19,4";
    public const string Seta = "M5,12 L19,12 M13,6 L19,12 L13,18";
    public const string Voltar = "M19,12 L5,12 M11,6 L5,12 L11,18";
    public const string Busca = "M4,11 A7,7 0 1,0 18,11 A7,7 0 1,0 4,11 M16,16 L21,21";
    /// <summary>
    /// The arc is left open, and the short L segments from (20,4) draw the corner that ends it at
    /// (20,11).
    /// </summary>
    public const string Atualizar = "M20,11 A8,8 0 1,0 18,17 M20,4 L20,11 L13,11";
    public const string Computador = "M4,5 L20,5 L20,15 L4,15 Z M2,19 L22,19";
    public const string Alerta = "M12,3 L22,20 L2,20 Z M12,9 L12,13 M12,16.5 L12,17";
    public const string Check = "M5,12.5 L10,17.5 L19,7";
    public const string CheckCirculo = "M3,12 A9,9 0 1,0 21,12 A9,9 0 1,0 3,12 M8,12.5 L11,15.5 L16,9";
    public const string Relogio = "M3,12 A9,9 0 1,0 21,12 A9,9 0 1,0 3,12 M12,7 L12,12 L15,14";
    public const string Cadeado = "M5,11 L19,11 L19,21 L5,21 Z M8,11 L8,7 A4,4 0 0,1 16,7 L16,11";
    /// <summary>
    /// This is the same markup as Conexao with one more segment from (3,3) to (21,21), so the two
    /// icons line up when they are swapped.
    /// </summary>
    public const string SemConexao = "M2,8.5 A15,15 0 0,1 22,8.5 M5,12 A10,10 0 0,1 19,12 M8.5,15.5 A5,5 0 0,1 15.5,15.5 M12,19 L12,19.5 M3,3 L21,21";
    public const string Conexao = "M2,8.5 A15,15 0 0,1 22,8.5 M5,12 A10,10 0 0,1 19,12 M8.5,15.5 A5,5 0 0,1 15.5,15.5 M12,19 L12,19.5";
    public const string Menu = "M4,6 L20,6 M4,12 L20,12 M4,18 L20,18";
    /// <summary>
    /// Each near-zero-length segment renders as a dot only because Criar uses round line caps; the
    /// dot's diameter equals the stroke thickness, 2 by default.
    /// </summary>
    public const string Pontos = "M5,12 L5,12.01 M12,12 L12,12.01 M19,12 L19,12.01";
    public const string Lixeira = "M4,7 L20,7 M9,7 L9,4 L15,4 L15,7 M6,7 L7,20 L17,20 L18,7";
    public const string Devolver = "M9,14 L4,9 L9,4 M4,9 L14,9 A6,6 0 0,1 14,21 L11,21";
    public const string Pasta = "M3,6 L3,19 L21,19 L21,8 L11,8 L9,6 Z";
    public const string Grade = "M4,4 L10,4 L10,10 L4,10 Z M14,4 L20,4 L20,10 L14,10 Z M4,14 L10,14 L10,20 L4,20 Z M14,14 L20,14 L20,20 L14,20 Z";
    public const string Painel = "M4,4 L20,4 L20,20 L4,20 Z M9,4 L9,20";
    public const string Salvar = "M5,4 L16,4 L20,8 L20,20 L5,20 Z M8,4 L8,9 L15,9 M8,20 L8,14 L16,14 L16,20";
    public const string Desfazer = "M9,14 L4,9 L9,4 M4,9 L15,9 A5,5 0 0,1 15,19 L9,19";
    public const string Anterior = "M15,6 L9,12 L15,18";
    public const string Proximo = "M9,6 L15,12 L9,18";
    public const string Baixo = "M6,9 L12,15 L18,9";
    public const string Mais = "M12,5 L12,19 M5,12 L19,12";
    public const string Arquivo = "M6,3 L14,3 L19,8 L19,21 L6,21 Z M14,3 L14,8 L19,8 M9,13 L16,13 M9,17 L14,17";
    /// <summary>
    /// The last segment is also a round-capped dot, as in Pontos.
    /// </summary>
    public const string Imagem = "M4,5 L20,5 L20,19 L4,19 Z M4,16 L9,11 L13,15 L16,12 L20,16 M15,8.5 L15,8.51";
    public const string Externo = "M14,4 L20,4 L20,10 M20,4 L11,13 M18,14 L18,20 L4,20 L4,6 L10,6";
    public const string Cima = "M6,15 L12,9 L18,15";
    public const string Fechar = "M6,6 L18,18 M18,6 L6,18";
    public const string Filtro = "M4,5 L20,5 L14,12 L14,19 L10,17 L10,12 Z";
    public const string Carteira = "M3,7 L19,7 L19,20 L3,20 Z M3,7 L15,3 L16,7 M14,12 L19,12 L19,16 L14,16 Z";

    /// <summary>Um ícone de traço. <paramref name="tamanho"/> é o lado do quadrado em pixels.</summary>
    public static Control Criar(string dados, double tamanho = 18, IBrush? cor = null, double espessura = 2)
    {
        // The Path is fixed at the 24 by 24 space the markup uses. Only the outer Viewbox size
        // changes, so the markup never needs rescaling.
        var caminho = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(dados),
            Width = 24, Height = 24,                       // viewbox de referência, dimensionado pela caixa externa
            StrokeThickness = espessura,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
        };
        // An explicit brush wins. Without one, the stroke is bound to the "Texto" resource through
        // Tema.Recurso, so it changes when the light or dark dictionary changes.
        if (cor != null) caminho.Stroke = cor;
        else caminho.Recurso(Shape.StrokeProperty, "Texto");
        // The Viewbox scales the whole path, stroke included. With tamanho 18 the factor is 18/24
        // = 0.75, so a stroke of 2 shows as 1.5 pixels.
        return new Viewbox { Width = tamanho, Height = tamanho, Child = caminho };
    }

    /// <summary>Um ícone dentro de um bloco colorido quadrado.</summary>
    public static Border Selo(string dados, Color cor, double tamanho = 42) => new()
    {
        Width = tamanho, Height = tamanho, CornerRadius = new CornerRadius(tamanho * 0.28),
        Background = new SolidColorBrush(Color.FromArgb(46, cor.R, cor.G, cor.B)),
        Child = Criar(dados, tamanho * 0.5, new SolidColorBrush(cor)),
    };
}
