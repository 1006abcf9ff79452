/*
 * Starts the desktop app and defines its look. Main first registers handlers that send unhandled
 * and unobserved task exceptions to Log, then calls Atualizador.LimparRestos, and only then builds
 * and runs the Avalonia app. Tema keeps the brand and status colours both as Color and as shared
 * brushes, and maps a record type to a colour and an Icones path. Aplicar installs a light and a
 * dark resource dictionary with the same keys, plus Button and TextBox styles chosen by class
 * names. Recurso binds a control property to one of those keys, so the value follows the active
 * theme variant.
 */
using System;
using System.Threading.Tasks;
using SkiaSharp;
using GalraRio.Nucleo;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace GalraRio
{
    internal static class Program
    {
        /// <summary>
        /// A single-threaded apartment is what Windows desktop UI threads expect for COM-based
        /// features such as the clipboard and dialogs.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // These handlers are registered before any other work, so failures during cleanup or
            // startup are logged too. A null exception object is logged with a fixed text.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                Log.Escrever("fatal", e.ExceptionObject?.ToString() ?? "erro desconhecido");
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                Log.Escrever("tarefa", e.Exception.ToString());
                // After logging, the exception is marked as observed, so the runtime does not
                // treat it as unobserved.
                e.SetObserved();
            };
            // This runs synchronously before the UI starts.
            Atualizador.LimparRestos();
            // This call blocks until the app closes. Main only returns after the last window's
            // lifetime ends.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }

        /// <summary>
        /// This builder is public and separate from Main, so the same configuration can be built
        /// without starting the app.
        /// </summary>
        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace();
    }

    /// <summary>
    /// Paleta (claro/escuro), cores e ícones por tipo de registro e estilos de botão.
    /// </summary>
    public static class Tema
    {
        // marca + semáforo + neutros
        public static readonly Color CorMarca      = Color.Parse("#6366F1");
        /// <summary>
        /// Each status colour is kept as a Color, because Icones.Selo needs the raw channels to
        /// build its translucent background.
        /// </summary>
        public static readonly Color CorMarcaEscura= Color.Parse("#4F46E5");
        public static readonly Color CorSucesso    = Color.Parse("#10B981");
        public static readonly Color CorAviso      = Color.Parse("#F59E0B");
        public static readonly Color CorPerigo     = Color.Parse("#EF4444");
        public static readonly Color CorInfo       = Color.Parse("#0EA5E9");
        public static readonly Color CorNeutra     = Color.Parse("#8B90A7");

        /// <summary>
        /// The brushes are created once and shared by every style and control that uses them.
        /// </summary>
        public static readonly IBrush Marca        = new SolidColorBrush(CorMarca);
        public static readonly IBrush MarcaEscura  = new SolidColorBrush(CorMarcaEscura);
        public static readonly IBrush Sucesso      = new SolidColorBrush(CorSucesso);
        public static readonly IBrush Aviso        = new SolidColorBrush(CorAviso);
        public static readonly IBrush Perigo       = new SolidColorBrush(CorPerigo);
        public static readonly IBrush Info         = new SolidColorBrush(CorInfo);
        public static readonly IBrush Branco       = Brushes.White;

        /// <summary>
        /// Only Casamento and Obito have their own colour. Any other type string falls back to the
        /// brand colour.
        /// </summary>
        public static Color CorTipo(string tipo) => tipo switch
        {
            TiposLivro.Casamento => Color.Parse("#EC4899"),
            TiposLivro.Obito     => Color.Parse("#64748B"),
            _                    => CorMarca,
        };

        /// <summary>
        /// This has the same fallback as CorTipo, so an unknown type gets the brand colour and the
        /// book icon together.
        /// </summary>
        public static string IconeTipo(string tipo) => tipo switch
        {
            TiposLivro.Casamento => Icones.Aliancas,
            TiposLivro.Obito     => Icones.Cruz,
            _                    => Icones.Livro,
        };

        /// <summary>
        /// These are static brushes, not theme resources, so they look the same in light and dark.
        /// </summary>
        public static void Aplicar(Application app)
        {
            // theme variants (claro/escuro)
            var claro = new ResourceDictionary
            {
                ["Fundo"] = new SolidColorBrush(Color.Parse("#F4F5FB")),
                ["Painel"] = new SolidColorBrush(Color.Parse("#FFFFFF")),
                ["PainelAlt"] = new SolidColorBrush(Color.Parse("#F8F9FD")),
                ["Borda"] = new SolidColorBrush(Color.Parse("#E3E5F0")),
                ["TextoSecundario"] = new SolidColorBrush(Color.Parse("#6B7085")),
                ["Realce"] = new SolidColorBrush(Color.Parse("#EEF0FF")),
                ["FundoAviso"] = new SolidColorBrush(Color.Parse("#FFF7E6")),
                ["FundoPerigo"] = new SolidColorBrush(Color.Parse("#FEECEC")),
                ["FundoInfo"] = new SolidColorBrush(Color.Parse("#E8F6FD")),
                ["FundoImagem"] = new SolidColorBrush(Color.Parse("#E7E9F2")),
                ["Texto"] = new SolidColorBrush(Color.Parse("#1E2235")),
                ["Hover"] = new SolidColorBrush(Color.Parse("#F1F2FA")),
                ["Trilho"] = new SolidColorBrush(Color.Parse("#E6E8F2")),
                ["Lateral"] = new SolidColorBrush(Color.Parse("#FBFBFE")),
            };
            // This holds the same 14 keys as the light dictionary. A key added to only one of them
            // would resolve only in that variant.
            var escuro = new ResourceDictionary
            {
                ["Fundo"] = new SolidColorBrush(Color.Parse("#0F1222")),
                ["Painel"] = new SolidColorBrush(Color.Parse("#171B2E")),
                ["PainelAlt"] = new SolidColorBrush(Color.Parse("#1C2136")),
                ["Borda"] = new SolidColorBrush(Color.Parse("#2A3050")),
                ["TextoSecundario"] = new SolidColorBrush(Color.Parse("#9AA0B8")),
                ["Realce"] = new SolidColorBrush(Color.Parse("#262B52")),
                ["FundoAviso"] = new SolidColorBrush(Color.Parse("#3A2E12")),
                ["FundoPerigo"] = new SolidColorBrush(Color.Parse("#3B1A1F")),
                ["FundoInfo"] = new SolidColorBrush(Color.Parse("#12303F")),
                ["FundoImagem"] = new SolidColorBrush(Color.Parse("#0B0D18")),
                ["Texto"] = new SolidColorBrush(Color.Parse("#E8EAF6")),
                ["Hover"] = new SolidColorBrush(Color.Parse("#1F2440")),
                ["Trilho"] = new SolidColorBrush(Color.Parse("#262B45")),
                ["Lateral"] = new SolidColorBrush(Color.Parse("#131729")),
            };
            // Resources are looked up in the dictionary for the active variant, so switching the
            // variant swaps every keyed brush at once.
            app.Resources.ThemeDictionaries[ThemeVariant.Light] = claro;
            app.Resources.ThemeDictionaries[ThemeVariant.Dark] = escuro;

            // cores de botão
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("primario"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, Marca),
                            new Setter(TemplatedControl.ForegroundProperty, Branco),
                            new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold) },
            });
            // hover: marca escurecida com texto branco
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("primario").Class(":pointerover")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            { Setters = { new Setter(ContentPresenter.BackgroundProperty, MarcaEscura),
                          new Setter(ContentPresenter.ForegroundProperty, Branco) } });
            // These classes only set the colours and have no hover override.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("perigo"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, Perigo),
                            new Setter(TemplatedControl.ForegroundProperty, Branco) },
            });
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("sucesso"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, Sucesso),
                            new Setter(TemplatedControl.ForegroundProperty, Branco),
                            new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold) },
            });
            // This base style for every Button is added after the colour classes and before chip.
            // Later styles win for the same property, so chip's corner radius and padding replace
            // the values here.
            app.Styles.Add(new Style(x => x.OfType<Button>())
            {
                Setters = { new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                            new Setter(TemplatedControl.PaddingProperty, new Avalonia.Thickness(12, 6)) },
            });
            // fantasma: face flat, sem fundo e sem borda
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("fantasma"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                            new Setter(TemplatedControl.BorderThicknessProperty, new Avalonia.Thickness(0)) },
            });

            // chip: pílula; chip.ativo preenche em Marca, texto Branco
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("chip"))
            {
                Setters = { new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(16)),
                            new Setter(TemplatedControl.PaddingProperty, new Avalonia.Thickness(14,5)),
                            new Setter(TemplatedControl.FontSizeProperty, 12.5) },
            });
            // This matches only buttons that have both classes. It is added after chip, so its
            // background and foreground take effect.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("chip").Class("ativo"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, Marca),
                            new Setter(TemplatedControl.ForegroundProperty, Branco) },
            });
            // The theme's pointer-over style paints the template's content presenter directly.
            // This selector therefore targets PART_ContentPresenter, since setting
            // Button.Background alone would not show while hovered.
            app.Styles.Add(new Style(x => x.OfType<Button>().Class("chip").Class("ativo").Class(":pointerover")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            { Setters = { new Setter(ContentPresenter.BackgroundProperty, MarcaEscura),
                          new Setter(ContentPresenter.ForegroundProperty, Branco) } });

            // Only the corner radius changes. The theme keeps padding and colours for TextBox.
            app.Styles.Add(new Style(x => x.OfType<TextBox>())
            {
                Setters = { new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)) },
            });
        }

        /// <summary>
        /// This is an extension method that returns the same control, typed as T, so it can be
        /// chained inside object setup, as Icones.Criar does for the stroke.
        /// </summary>
        public static T Recurso<T>(this T controle, AvaloniaProperty propriedade, string chave)
            where T : Control
        {
            // The resource observable gives the current value and again whenever the resource or
            // the theme variant changes. The binding keeps the property in step with those
            // changes.
            controle.Bind(propriedade, controle.GetResourceObservable(chave));
            return controle;
        }
    }
}
