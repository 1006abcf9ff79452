/*
 * Lists the registry office's books of one type with their review status and builds an XML load
 * file from the reviewed terms of the books the user marks, through the Vênus API wrapped by
 * ApiCarga. The constructor lays out the screen, paints at once from the list ApiCarga keeps from
 * its last fetch, then fetches a fresh list each time the control enters the visual tree. Each
 * change of type, filter, search text or selection calls Mostrar, which rebuilds the header, the
 * chips, the indicators and the table from _lista, _tipo, _filtro and _selecionados. An export
 * goes through a confirmation form, a progress window and the API call, then offers to show or
 * copy the file and reloads the list. Exports stay disabled while the data is cached, failed or
 * still loading.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalraRio;
using GalraRio.Nucleo;
using GalraRio.Telas.Painel;

namespace GalraRio.Telas.Carga;

/// <summary>
/// Tela de carga XML: lista os livros do cartório com a situação da revisão e gera, pelo
/// Vênus, o arquivo de carga com os termos revisados dos livros marcados.
/// </summary>
public sealed class TelaCarga : UserControl
{
    private static readonly Color Roxo = Color.Parse("#8B5CF6");

    /// <summary>
    /// Nine columns shared by the header row and every book row so their cells line up: checkbox,
    /// book, review bar, reviewed, missing, to review, last load, status and the fixed-width export
    /// button.
    /// </summary>
    private const string Colunas = "Auto,2.2*,2.4*,*,*,*,2*,1.6*,Auto";

    private readonly JanelaPrincipal _janela;
    private readonly ApiCarga _api;

    /// <summary>
    /// Last list received, either the stored copy or a fresh fetch; null until one of them exists.
    /// </summary>
    private ListaCarga? _lista;
    /// <summary>
    /// True while _lista is only the stored copy from a previous run; PodeExportar refuses to
    /// export until a live fetch succeeds.
    /// </summary>
    private bool _doCache;
    /// <summary>
    /// Set while CarregarAsync runs; it blocks a second concurrent load and also disables
    /// exporting.
    /// </summary>
    private bool _carregando;
    /// <summary>
    /// Message of the last failed load, or null after a successful one; shown both in the subtitle
    /// and as a warning banner.
    /// </summary>
    private string? _erro;

    /// <summary>
    /// Static, so the chosen book type and filter carry over to the next instance of this screen,
    /// while the selection below starts empty each time.
    /// </summary>
    private static string _tipo = TiposLivro.Nascimento;
    private static string _filtro = "todos";
    /// <summary>
    /// Ids of the marked books; it may hold books of types other than the one on screen, which is
    /// why ExportarAsync checks for mixed types.
    /// </summary>
    private readonly HashSet<int> _selecionados = new();

    private readonly TextBlock _subtitulo = Ui.Secundario("", 12);
    private readonly TextBox _busca = new() { Watermark = "Buscar livro por número, ano ou descrição…", MinWidth = 260 };
    private readonly StackPanel _tipos = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    private readonly WrapPanel _filtros = new() { Orientation = Orientation.Horizontal };
    private readonly ContentControl _conteudo = new();
    private readonly ScrollViewer _rolagem;
    private readonly Button _atualizar;
    private readonly Button _exportar;
    private readonly TextBlock _exportarTexto = Ui.Texto("Exportar selecionados", 13, FontWeight.SemiBold, Brushes.White);
    private readonly Border _barraSelecao = new() { IsVisible = false };
    private readonly TextBlock _resumoSelecao = Ui.Texto("", 13, FontWeight.SemiBold);

    /// <summary>
    /// The ids here must match the cases of the switch in Visiveis; an id not handled there lets
    /// every book through.
    /// </summary>
    private static readonly (string Id, string Titulo, string Ajuda)[] Filtros =
    {
        ("todos", "Todos", "Todos os livros do tipo"),
        ("revisados", "Com revisados", "Livros com pelo menos um termo revisado (podem ir para a carga)"),
        ("completos", "Revisão completa", "Todos os termos revisados"),
        ("novidades", "Com novidades", "Revisados que ainda não foram para nenhuma carga"),
        ("nunca", "Nunca exportados", "Livros sem nenhuma carga exportada"),
    };

    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    private Contexto Ctx => _janela.Ctx;

    public TelaCarga(JanelaPrincipal janela)
    {
        _janela = janela;
        // The lambdas are read at each call, so ApiCarga always uses the current API client,
        // office and user from the window's context rather than the values present when this
        // screen was built.
        _api = new ApiCarga(() => Ctx.Api, () => Ctx.Config.CartorioId, () => Ctx.Config.UsuarioId);

        var voltar = Ui.BotaoIcone(Icones.Voltar, "Livros", () => _janela.MostrarLivros(), "fantasma",
            "Voltar à lista de livros");
        var titulo = Ui.Coluna(0, Ui.Titulo("Carga XML", 20), _subtitulo);
        titulo.Margin = new Thickness(6, 0, 0, 0);

        _atualizar = Ui.BotaoIcone(Icones.Atualizar, "Atualizar", async () => await CarregarAsync(), null,
            "Busca a situação atual dos livros no Vênus");
        var pastas = Ui.BotaoIcone(Icones.Pasta, "Cargas salvas",
            () => JanelaPrincipal.AbrirNoSistema(ApiCarga.Pasta), "fantasma",
            "Abre a pasta onde as cargas exportadas ficam guardadas neste computador");
        _exportar = new Button { Content = Ui.Linha(7, Icones.Criar(Icones.Baixar, 15, Brushes.White, 2), _exportarTexto), };
        _exportar.Classes.Add("primario");
        _exportar.Click += async (_, _) => await ExportarSelecionadosAsync();
        ToolTip.SetTip(_exportar, "Gera um único arquivo de carga com todos os livros marcados");

        var cabecalho = Ui.Grade("Auto,*,Auto", "Auto");
        cabecalho.Children.Add(Ui.Em(voltar, 0, 0));
        cabecalho.Children.Add(Ui.Em(titulo, 1, 0));
        cabecalho.Children.Add(Ui.Em(Ui.Linha(8, pastas, _atualizar, _exportar), 2, 0));
        var barraTopo = new Border
        {
            Child = cabecalho,
            Padding = new Thickness(20, 14),
            BorderThickness = new Thickness(0, 0, 0, 1),
        }
            .Recurso(Border.BackgroundProperty, "Lateral")
            .Recurso(Border.BorderBrushProperty, "Borda");

        _busca.InnerLeftContent = new Border
        {
            Padding = new Thickness(10, 0, 0, 0),
            Child = Icones.Criar(Icones.Busca, 16, null, 2),
        };
        // Every keystroke rebuilds the whole content without keeping the scroll position.
        _busca.TextChanged += (_, _) => Mostrar();
        var limpar = Ui.Botao("Limpar seleção", () =>
        {
            _selecionados.Clear();
            Mostrar(true);
        }, "fantasma");
        var exportar = Ui.BotaoIcone(Icones.Baixar, "Exportar carga", async () => await ExportarSelecionadosAsync(), "primario");
        var barraSelecao = Ui.Grade("Auto,*,Auto", "Auto");
        barraSelecao.Children.Add(Ui.Em(Icones.Criar(Icones.CheckCirculo, 18, new SolidColorBrush(Tema.CorMarca), 2), 0, 0));
        _resumoSelecao.Margin = new Thickness(10, 0, 0, 0);
        _resumoSelecao.VerticalAlignment = VerticalAlignment.Center;
        barraSelecao.Children.Add(Ui.Em(_resumoSelecao, 1, 0));
        barraSelecao.Children.Add(Ui.Em(Ui.Linha(8, limpar, exportar), 2, 0));
        _barraSelecao.Child = barraSelecao;
        _barraSelecao.Padding = new Thickness(20, 10);
        _barraSelecao.BorderThickness = new Thickness(0, 1, 0, 0);
        _barraSelecao.Recurso(Border.BackgroundProperty, "Realce").Recurso(Border.BorderBrushProperty, "Borda");

        var busca = Ui.Grade("*,Auto", "Auto");
        busca.Children.Add(Ui.Em(_filtros, 0, 0));
        _busca.VerticalAlignment = VerticalAlignment.Top;
        busca.Children.Add(Ui.Em(_busca, 1, 0));
        Ui.Espacar(busca, 12, 0);
        var controles = new Border
        {
            Child = Ui.Coluna(10, _tipos, busca),
            Padding = new Thickness(20, 12, 20, 4),
        };

        _conteudo.Margin = new Thickness(20, 8, 20, 24);
        // Horizontal scrolling is turned off so the star-sized table columns share the visible
        // width instead of growing past it.
        _rolagem = new ScrollViewer { Content = _conteudo, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

        var corpo = new DockPanel();
        DockPanel.SetDock(barraTopo, Dock.Top);
        DockPanel.SetDock(controles, Dock.Top);
        DockPanel.SetDock(_barraSelecao, Dock.Bottom);
        corpo.Children.Add(barraTopo);
        corpo.Children.Add(controles);
        corpo.Children.Add(_barraSelecao);
        // The scroll viewer is added last so it fills the space left by the docked top bars and
        // the bottom selection bar.
        corpo.Children.Add(_rolagem);
        Content = corpo;

        // Pinta na hora com o que ela trouxe da última vez.
        _lista = _api.Guardada();
        // A stored list counts as cache, so export stays disabled until the live fetch below
        // finishes.
        _doCache = _lista != null;
        Mostrar();
        // This fires on every attach, so returning to the screen refreshes it; overlapping calls
        // are dropped by the guard in CarregarAsync.
        AttachedToVisualTree += async (_, _) => await CarregarAsync();
    }

    // --- dados -------------------------------------------------------------------

    private async Task CarregarAsync()
    {
        // A second call while one is running returns at once instead of queueing another fetch.
        if (_carregando)
        {
            return;
        }
        _carregando = true;
        _atualizar.IsEnabled = false;
        // Shows "Atualizando…" (or the initial "Buscando…" message) and disables export before the
        // request starts.
        AtualizarCabecalho();
        try
        {
            _lista = await _api.ListarAsync();
            _doCache = false;
            _erro = null;

            // Marks left from before are kept only for books that still exist and still have
            // something to export.
            var exportaveis = _lista.Livros.Where(l => l.Exportavel).Select(l => l.Id).ToHashSet();
            _selecionados.IntersectWith(exportaveis);
        }
        catch (ErroApi ex) when (ex.Codigo == "token_invalido")
        {
            // An expired session leaves this screen for the login; the finally block still
            // re-enables the button, but no repaint happens here.
            await Dialogo.Mensagem(_janela, "Entre novamente", ex.Message, "aviso");
            _janela.MostrarLogin(false);
            return;
        }
        catch (ErroApi ex)
        {
            // On any other API error the previous list, cached or live, stays on screen; _doCache
            // is left as it was, and the non-null _erro keeps exports disabled.
            _erro = ex.SemConexao
                ? "Sem conexão com o Vênus — mostrando a última situação guardada. Para exportar é preciso estar conectado."
                : ex.Message;
        }
        finally
        {
            _carregando = false;
            _atualizar.IsEnabled = true;
        }
        Mostrar(true);
    }

    /// <summary>
    /// Empty when nothing has been loaded yet, so callers never deal with null.
    /// </summary>
    private List<LivroCarga> DoTipo() =>
        _lista?.Livros.Where(l => l.TipoLivro == _tipo).ToList() ?? new List<LivroCarga>();

    /// <summary>
    /// Narrows the current type's books by the search text and then by the active filter; for
    /// example, with filter "nunca" only books with no previous load remain.
    /// </summary>
    private List<LivroCarga> Visiveis()
    {
        var busca = _busca.Text ?? "";
        return DoTipo()
            .Where(l => l.Combina(busca))
            .Where(l => _filtro switch
            {
                "revisados" => l.Revisados > 0,
                "completos" => l.Situacao == SituacaoCarga.Completo,
                "novidades" => l.TemNovidade,
                "nunca" => l.UltimaCarga == null,
                _ => true,
            })
            .ToList();
    }

    /// <summary>
    /// Covers every type in the list, not only the one on screen.
    /// </summary>
    private List<LivroCarga> Selecionados() =>
        _lista?.Livros.Where(l => _selecionados.Contains(l.Id)).ToList() ?? new List<LivroCarga>();

    private bool PodeExportar => _lista != null && !_doCache && _erro == null && !_carregando;

    // --- renderização ------------------------------------------------------------

    private void AtualizarCabecalho()
    {
        var dados = _lista;
        // Subtitle precedence: first load in progress, then error (with the time of the data still
        // shown, if any), then refresh in progress, then no data, then the summary, tagged
        // "(guardado)" while it is the stored copy.
        _subtitulo.Text = _carregando && dados == null
            ? "Buscando os livros no Vênus…"
            : _erro != null
                ? _erro + (dados?.GeradoEm is { } de ? $" (de {D(de, hora: true)})" : "")
                : _carregando
                    ? "Atualizando…"
                    : dados == null
                        ? ""
                        : $"{N(dados.Livros.Count)} livro(s) · CNS {dados.Cns} · atualizado às {dados.GeradoEm:HH:mm}"
                          + (_doCache ? " (guardado)" : "");

        var marcados = Selecionados();
        _exportarTexto.Text = marcados.Count == 0 ? "Exportar selecionados" : $"Exportar {marcados.Count} livro(s)";
        // Export needs at least one mark and a live, error-free list that is not loading.
        _exportar.IsEnabled = marcados.Count > 0 && PodeExportar;
        _barraSelecao.IsVisible = marcados.Count > 0;
        // The type named here is the one on screen, even if some marked books belong to another
        // type.
        _resumoSelecao.Text = marcados.Count == 0
            ? ""
            : $"{marcados.Count} livro(s) de {TiposLivro.Nome(_tipo).ToLowerInvariant()} selecionado(s) · {N(marcados.Sum(s => s.Revisados))} registro(s) revisado(s) vão para um único arquivo";
    }

    private void Mostrar(bool manterRolagem = false)
    {
        // Read before the content is replaced, so it can be restored when the caller asks for it.
        var rolagem = _rolagem.Offset;

        AtualizarCabecalho();
        MontarTipos();
        MontarFiltros();

        var conteudo = Ui.Coluna(16);
        if (_erro != null)
        {
            conteudo.Children.Add(Ui.Faixa(_erro, "aviso"));
        }

        // Without any list only a placeholder is shown: a connection message after an error, a
        // waiting message otherwise; indicators and table are skipped.
        if (_lista == null)
        {
            conteudo.Children.Add(_erro != null
                ? PainelUi.Vazio("Não foi possível buscar os livros. Tente de novo quando estiver conectado.", Icones.SemConexao)
                : PainelUi.Vazio("Buscando os livros e a situação da revisão…", Icones.Relogio));
            _conteudo.Content = conteudo;
            return;
        }

        var doTipo = DoTipo();
        var completos = doTipo.Count(l => l.Situacao == SituacaoCarga.Completo);
        var comRevisados = doTipo.Count(l => l.Revisados > 0);
        var comNovidade = doTipo.Where(l => l.TemNovidade).ToList();

        var indicadores = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var indicador in new[]
        {
            PainelUi.Indicador("Livros prontos", N(completos), Tema.CorSucesso, "de " + N(doTipo.Count) + " com a revisão completa",
                Icones.CheckCirculo, () => Filtrar("completos")),
            PainelUi.Indicador("Podem ir para a carga", N(comRevisados), Tema.CorMarca,
                N(doTipo.Sum(l => l.Revisados)) + " termo(s) revisado(s)",
                Icones.Arquivo, () => Filtrar("revisados")),
            PainelUi.Indicador("Com novidades", N(comNovidade.Count), Tema.CorAviso,
                N(comNovidade.Sum(l => l.UltimaCarga?.Novos ?? l.Revisados)) + " revisado(s) fora de carga",
                Icones.Relogio, () => Filtrar("novidades")),
            PainelUi.Indicador("A revisar", N(doTipo.Sum(l => l.ARevisar)), Tema.CorNeutra,
                "termo(s) ainda não revisados",
                Icones.Livro, null),
        })
        {
            indicador.Width = 250;
            indicadores.Children.Add(indicador);
        }
        conteudo.Children.Add(indicadores);

        var visiveis = Visiveis();
        // An empty type and an empty filter result get different messages; the table appears only
        // when some book survives the search and filter.
        if (doTipo.Count == 0)
        {
            conteudo.Children.Add(PainelUi.Vazio("Nenhum livro de " + TiposLivro.Nome(_tipo).ToLowerInvariant() + " neste cartório.", Tema.IconeTipo(_tipo)));
        }
        else if (visiveis.Count == 0)
        {
            conteudo.Children.Add(PainelUi.Vazio("Nenhum livro com esse filtro.", Icones.Filtro));
        }
        else
        {
            conteudo.Children.Add(Tabela(visiveis));
            conteudo.Children.Add(Ui.Secundario("A carga leva somente os termos REVISADOS de cada livro (os faltantes revisados entram como registros faltantes). Livros marcados vão juntos num único arquivo, no padrão da carga da CRC.", 11.5));
        }
        _conteudo.Content = conteudo;

        if (manterRolagem)
        {
            // The old offset is restored through the UI dispatcher so it applies after the new
            // content has replaced the old one, not to the content being discarded.
            Dispatcher.UIThread.Post(() => _rolagem.Offset = rolagem);
        }
    }

    private void Filtrar(string f)
    {
        _filtro = _filtro == f ? "todos" : f;
        Mostrar();
    }

    private void MontarTipos()
    {
        _tipos.Children.Clear();
        foreach (var tipo in TiposLivro.Todos)
        {
            // Counts come from the whole list, so each chip shows its type's total and marks even
            // when another type is on screen.
            var total = _lista?.Livros.Count(l => l.TipoLivro == tipo) ?? 0;
            var marcados = _lista?.Livros.Count(l => l.TipoLivro == tipo && _selecionados.Contains(l.Id)) ?? 0;
            var chip = Ui.BotaoIcone(Tema.IconeTipo(tipo), $"{TiposLivro.Nome(tipo)} ({total})" + (marcados > 0 ? $" · {marcados} marcado(s)" : ""),
                () =>
                {
                    // Clicking the chip of the type already shown does nothing, avoiding a
                    // needless rebuild.
                    if (_tipo == tipo)
                    {
                        return;
                    }
                    _tipo = tipo;
                    Mostrar();
                }, tipo == _tipo ? "chip ativo" : "chip");
            _tipos.Children.Add(chip);
        }
    }

    private void MontarFiltros()
    {
        _filtros.Children.Clear();
        foreach (var (id, titulo, ajuda) in Filtros)
        {
            var botao = Ui.Botao(titulo, () =>
            {
                _filtro = id;
                Mostrar();
            }, "chip", ajuda);
            if (id == _filtro)
            {
                botao.Classes.Add("ativo");
            }
            botao.Margin = new Thickness(0, 0, 6, 6);
            _filtros.Children.Add(botao);
        }
    }

    private Control Tabela(List<LivroCarga> livros)
    {
        var exportaveis = livros.Where(l => l.Exportavel).ToList();
        // Three states: checked when every listed exportable book is marked, indeterminate when
        // only some are, unchecked when none; for example, 3 exportable books with 1 marked give
        // the indeterminate state. It is disabled when nothing listed can be exported.
        var cabecalho = new CheckBox { IsChecked = exportaveis.Count > 0 && exportaveis.All(l => _selecionados.Contains(l.Id)) ? true : exportaveis.Any(l => _selecionados.Contains(l.Id)) ? null : false, IsThreeState = true, IsEnabled = exportaveis.Count > 0 };
        ToolTip.SetTip(cabecalho, "Marcar ou desmarcar todos os livros listados que têm termos revisados");
        cabecalho.Click += (_, _) =>
        {
            // If any listed exportable book is unmarked, the click marks them all; only when all
            // are marked does it unmark them. Books hidden by the search or filter keep their
            // marks.
            var marcar = !exportaveis.All(l => _selecionados.Contains(l.Id));
            foreach (var l in exportaveis)
            {
                if (marcar)
                {
                    _selecionados.Add(l.Id);
                }
                else
                {
                    _selecionados.Remove(l.Id);
                }
            }
            Mostrar(manterRolagem: true);
        };

        var tabela = Ui.Coluna(6);
        var cab = PainelUi.Linha(Colunas,
            cabecalho,
            PainelUi.CabecalhoCelula("Livro"),
            PainelUi.CabecalhoCelula("Revisão"),
            PainelUi.CabecalhoCelula("Revisados", direita: true),
            PainelUi.CabecalhoCelula("Faltantes", direita: true),
            PainelUi.CabecalhoCelula("A revisar", direita: true),
            PainelUi.CabecalhoCelula("Última carga"),
            PainelUi.CabecalhoCelula("Situação"),
            new Border { Width = 96 });
        cab.Margin = new Thickness(13, 0, 13, 0);
        tabela.Children.Add(cab);
        foreach (var livro in livros)
        {
            tabela.Children.Add(Linha(livro));
        }
        return tabela;
    }

    /// <summary>
    /// Books without terms or without reviewed terms are settled first; then a previous load
    /// decides between "up to date" (no new reviewed terms, e.g. Novos 0) and a count of new ones
    /// (Novos 5 gives "5 novo(s) p/ carga"); books never exported are ready when completely
    /// reviewed and partial otherwise.
    /// </summary>
    private (string Texto, Color Cor) Situacao(LivroCarga l)
    {
        switch (l.Situacao)
        {
            case SituacaoCarga.SemTermos:
                return ("Sem termos", Tema.CorNeutra);
            case SituacaoCarga.SemRevisados:
                return ("Sem revisados", Tema.CorNeutra);
        }

        if (l.UltimaCarga != null && l.UltimaCarga.Novos == 0)
        {
            return ("Carga em dia", Tema.CorInfo);
        }
        if (l.UltimaCarga != null)
        {
            return (N(l.UltimaCarga.Novos) + " novo(s) p/ carga", Tema.CorAviso);
        }
        return l.Situacao == SituacaoCarga.Completo
            ? ("Pronto para carga", Tema.CorSucesso)
            : ("Revisão parcial", Tema.CorAviso);
    }

    private Control Linha(LivroCarga l)
    {
        var marcado = new CheckBox { IsChecked = _selecionados.Contains(l.Id), IsEnabled = l.Exportavel };
        ToolTip.SetTip(marcado, l.Exportavel ? "Incluir este livro na carga" : "Sem termos revisados: não há o que exportar");
        // Updates the mark, the selection bar and the type chips without rebuilding the table, so
        // the scroll position and the checkbox being clicked stay in place.
        marcado.IsCheckedChanged += (_, _) =>
        {
            if (marcado.IsChecked == true)
            {
                _selecionados.Add(l.Id);
            }
            else
            {
                _selecionados.Remove(l.Id);
            }
            AtualizarCabecalho();
            MontarTipos();
        };

        // Year, description and status joined with dots, skipping whichever is missing or empty.
        var titulo = Ui.Coluna(1,
            PainelUi.Celula(l.Titulo, false, true, null, 13.5),
            Ui.Secundario(string.Join(" · ", new[] { l.Ano?.ToString(), l.Descricao.Length > 0 ? l.Descricao : null, l.Status.Length > 0 ? l.Status : null }.Where(s => !string.IsNullOrEmpty(s))), 11));

        // Green for a completely reviewed book, brand colour when some terms are reviewed, neutral
        // when none are.
        var cor = l.Situacao == SituacaoCarga.Completo
            ? Tema.CorSucesso
            : l.Revisados > 0
                ? Tema.CorMarca
                : Tema.CorNeutra;
        // The fraction is shown as a whole percentage, e.g. 0.456 becomes "46%".
        var barra = PainelUi.Barra(l.Fracao, cor, $"{l.Fracao * 100:0}%");
        // Only the total is always shown; extracted, pending and error counts appear only when
        // above zero.
        var detalhe = Ui.Coluna(3,
            barra,
            Ui.Secundario(
                string.Join(" · ", new[]
                {
                    N(l.Termos) + " termo(s)",
                    l.Extraidos > 0 ? N(l.Extraidos) + " extraído(s)" : null,
                    l.Pendentes > 0 ? N(l.Pendentes) + " na IA" : null,
                    l.Erros > 0 ? N(l.Erros) + " com erro" : null,
                }.Where(s => s != null)!),
                10.5));

        // Shows when, how many records, whether the last load came from the app or the web, and
        // who made it when a user is known.
        Control historico = l.UltimaCarga is { } u
            ? Ui.Coluna(1,
                PainelUi.Celula(D(u.Em, hora: true), false, false, null, 12.5),
                Ui.Secundario(N(u.Registros) + " reg. · " + (u.Origem == "app" ? "app" : "web") + (u.Usuario != null ? " · " + u.Usuario : ""), 10.5))
            : Ui.Secundario("Nunca exportada", 11.5);

        var (rotuloSit, corSit) = Situacao(l);
        var exportar = Ui.BotaoIcone(Icones.Baixar, "Exportar", async () =>
            await ExportarAsync(new List<LivroCarga> { l }), null,
            l.Exportavel ? $"Gera a carga só deste livro ({N(l.Revisados)} registro(s))" : "Sem termos revisados");
        // The per-row button follows the same rule as the main export button, but for this book
        // alone.
        exportar.IsEnabled = l.Exportavel && PodeExportar;
        exportar.Width = 96;

        var linha = PainelUi.Linha(Colunas,
            marcado,
            titulo,
            detalhe,
            PainelUi.Celula(N(l.Revisados), true, true, l.Revisados > 0 ? Tema.CorSucesso : null, 12.5),
            PainelUi.Celula(l.Faltantes > 0 ? N(l.FaltantesRevisados) + "/" + N(l.Faltantes) : "—", true, false, null, 12.5),
            PainelUi.Celula(N(l.ARevisar), true, false, l.ARevisar > 0 ? Tema.CorAviso : null, 12.5),
            historico,
            Ui.Pilula(rotuloSit, corSit),
            exportar);

        if (l.Faltantes > 0)
        {
            // The fifth cell passed to the row is the missing-records column, whose "a/b" text
            // needs explaining.
            ToolTip.SetTip(linha.Children[4], "Faltantes revisados / faltantes do livro");
        }

        // Marked rows are tinted with the brand colour.
        return PainelUi.ItemLista(linha, _selecionados.Contains(l.Id) ? Tema.CorMarca : null);
    }

    // --- exportação --------------------------------------------------------------

    private Task ExportarSelecionadosAsync() => ExportarAsync(Selecionados());

    private async Task ExportarAsync(List<LivroCarga> livros)
    {
        // Books with nothing reviewed are dropped; if none remain the call ends silently.
        livros = livros.Where(l => l.Exportavel).ToList();
        if (livros.Count == 0)
        {
            return;
        }
        // Blocks exports from cached, failed or still-loading data, telling the user to refresh
        // first.
        if (!PodeExportar)
        {
            await Dialogo.Mensagem(_janela, "Sem conexão", "Para gerar a carga é preciso estar conectado ao Vênus. Clique em Atualizar e tente de novo.", "aviso");
            return;
        }

        // Uma carga reúne livros de UM tipo.
        if (livros.Select(l => l.TipoLivro).Distinct().Count() > 1)
        {
            await Dialogo.Mensagem(_janela, "Tipos diferentes", "Uma carga reúne livros de um único tipo. Exporte os livros de nascimento, casamento e óbito em cargas separadas.", "aviso");
            return;
        }
        // Books are sorted by number with LivroCarga.CompararNumero, so the form and the request
        // list them in that order.
        livros = livros.OrderBy(l => l.NumeroLivro, Comparer<string>.Create(LivroCarga.CompararNumero)).ToList();
        // Safe to take the first book's type because the check above allows only one type.
        var tipo = TiposLivro.Nome(livros[0].TipoLivro).ToLowerInvariant();

        var formulario = new Formulario(
            livros.Count == 1 ? "Carga XML — livro " + livros[0].Titulo : $"Carga XML — {livros.Count} livros de {tipo}",
            livros.Count == 1
                ? "Gera o arquivo de carga com os termos revisados do livro."
                : "Gera UM único arquivo de carga com os termos revisados de todos os livros abaixo.",
            560);

        var lista = Ui.Coluna(4);
        foreach (var l in livros)
        {
            var linhaLivro = Ui.Grade("*,Auto", "Auto");
            linhaLivro.Children.Add(Ui.Em(Ui.Texto(l.Titulo + (l.Ano != null ? $" ({l.Ano})" : ""), 13, FontWeight.SemiBold, null, TextWrapping.Wrap), 0, 0));
            linhaLivro.Children.Add(Ui.Em(Ui.Texto(
                N(l.Revisados) + " de " + N(l.Termos) + " revisado(s)", 12.5,
                null, l.ARevisar > 0 ? Tema.Aviso : Tema.Sucesso, TextWrapping.Wrap), 1, 0));
            lista.Children.Add(linhaLivro);
        }
        formulario.Adicionar(new ScrollViewer { Content = lista, MaxHeight = 220 });

        var total = livros.Sum(l => l.Revisados);
        formulario.Adicionar(Ui.Cartao(Ui.Coluna(2,
            Ui.Secundario("Registros na carga", 12),
            Ui.Texto(N(total), 20, FontWeight.Bold, Tema.Marca, TextWrapping.Wrap)), 12));

        // Books still holding unreviewed terms are listed in a warning, since those terms stay out
        // of the file.
        var incompletos = livros.Where(l => l.ARevisar > 0).ToList();
        if (incompletos.Count > 0)
        {
            formulario.Adicionar(Ui.Faixa(livros.Count == 1 && incompletos.Count == 1
                ? "A revisão deste livro não terminou: " + N(incompletos[0].ARevisar) + " termo(s) ainda não revisado(s) ficam fora da carga."
                : $"{incompletos.Count} livro(s) com revisão incompleta: {N(incompletos.Sum(l => l.ARevisar))} termo(s) não revisado(s) ficam fora da carga.", "aviso"));
        }

        // Books that already had a load are noted, since the new file repeats all their reviewed
        // terms, not only the new ones.
        var jaExportados = livros.Where(l => l.UltimaCarga != null).ToList();
        if (jaExportados.Count > 0)
        {
            formulario.Adicionar(Ui.Secundario($"{jaExportados.Count} livro(s) já tiveram carga exportada; a nova carga traz de novo todos os revisados deles.", 11.5));
        }

        // The "only missing records" option is offered but disabled when no missing record has
        // been reviewed in these books.
        var faltantes = livros.Sum(l => l.FaltantesRevisados);
        var soFaltantes = formulario.Marcar("Somente os registros faltantes", false, faltantes > 0
            ? "Exporta apenas os " + N(faltantes) + " faltante(s) revisado(s)."
            : "Nenhum faltante revisado nestes livros.");
        soFaltantes.IsEnabled = faltantes > 0;

        // Cancelling the form ends the export without touching the selection.
        if (!await formulario.Mostrar(_janela, "Gerar carga", false, "Cancelar"))
        {
            return;
        }

        // The progress window is shown without awaiting it, so the export below runs while it is
        // open; its cancellation token is handed to the API call.
        var espera = new JanelaProgresso("Gerando a carga XML", true);
        // The announced count depends on the option: reviewed missing records only, or every
        // reviewed term.
        espera.Etapa("O Vênus está montando o arquivo (" + N(soFaltantes.IsChecked == true ? faltantes : total) + " registro(s))…");
        espera.ShowDialog(_janela);

        ResultadoCarga resultado;
        try
        {
            // Reports the bytes downloaded so far; the zero passed as the last argument stands in
            // place of a known total.
            var progresso = new Progress<long>(b => espera.Bytes("Baixando a carga…", b, 0));
            resultado = await _api.ExportarAsync(livros, soFaltantes.IsChecked == true, null, progresso, espera.Cancelamento.Token);
            espera.Close();
        }
        catch (OperationCanceledException)
        {
            espera.Close();
            return;
        }
        catch (Exception ex)
        {
            espera.Close();
            await Dialogo.Erro(_janela, ex);
            return;
        }

        // Only after a successful export are the exported books unmarked, so a failure keeps the
        // selection for another try.
        foreach (var l in livros)
        {
            _selecionados.Remove(l.Id);
        }

        await EntregarAsync(resultado);
        // Reloading afterwards brings the new last-load data into the table and indicators.
        await CarregarAsync();
    }

    private async Task EntregarAsync(ResultadoCarga resultado)
    {
        // The choices are answered by position: 0 closes, 1 opens the folder, 2 saves a copy; any
        // other value does nothing.
        var escolha = await Dialogo.Escolher(_janela, "Carga XML pronta",
            $"{resultado.Nome}\n{N(resultado.Registros)} registro(s) de {N(resultado.Livros)} livro(s) · {Ui.Tamanho(resultado.Bytes)}" +
            $"\n\nGuardada em: {Path.GetDirectoryName(resultado.Caminho)}",
            "sucesso",
            ("Fechar", null), ("Mostrar pasta", null), ("Salvar como…", "primario"));

        switch (escolha)
        {
            case 1:
                JanelaPrincipal.AbrirNoSistema(Path.GetDirectoryName(resultado.Caminho)!);
                break;
            case 2:
                var provedor = _janela.StorageProvider;
                var destino = await provedor.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Salvar a carga XML",
                    SuggestedFileName = resultado.Nome,
                    DefaultExtension = "xml",
                    FileTypeChoices = new List<FilePickerFileType>
                    {
                        new("Carga XML") { Patterns = new[] { "*.xml" } },
                    },
                });
                // Nothing happens when the picker is cancelled or the chosen location has no local
                // path.
                var caminho = destino?.TryGetLocalPath();
                if (caminho != null)
                {
                    try
                    {
                        // Copies over any existing file at the destination; the original stays in
                        // the application's load folder.
                        File.Copy(resultado.Caminho, caminho, true);
                        await Dialogo.Mensagem(_janela, "Carga salva", caminho, "sucesso");
                    }
                    catch (Exception ex)
                    {
                        await Dialogo.Erro(_janela, ex);
                    }
                }
                break;
        }
    }

    /// <summary>Número como pt-BR, como o app mostra nas contagens.</summary>
    private static string N(long v) => Moeda.Inteiro(v);

    /// <summary>
    /// Dates are formatted for pt-BR, with the time when asked; a missing date shows as a dash.
    /// </summary>
    private static string D(DateTime? d, bool hora = false) =>
        d?.ToString(hora ? "dd/MM/yyyy HH:mm" : "dd/MM/yyyy", Br) ?? "—";
}
