/*
 * Builds the reviewer-assignment screen. It has a status filter row, a search box, a
 * bulk-selection bar and one row per book sorted by title. Each row's checkbox adds or removes the
 * book's id in a shared set that the Atribuir and Tirar buttons read. The chosen filter and the
 * search text are kept in _filtros under "livros" and "livros_busca", so rebuilding through
 * Mostrar(true) restores them. A single aplicar closure hides rows that fail the filter or search,
 * and hidden rows keep their checked state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalraRio.Nucleo;
using static GalraRio.Telas.Painel.PainelUi;

namespace GalraRio.Telas.Painel;

public sealed partial class TelaPainel : UserControl
{
    private Control Atribuicao()
    {
        var dados = _livros;
        var corpo = new StackPanel { Spacing = 10, Margin = new Thickness(14, 16, 14, 20) };
        var todos = dados.Livros.OrderBy(l => l.Titulo).ToList();
        var nomes = dados.Revisores.ToDictionary(u => u.Id);
        var selecionados = new HashSet<int>();
        // A missing key or a non-string value falls back to "tudo", which shows every book.
        string filtro = _filtros.TryGetValue("livros", out var f) && f is string s ? s : "tudo";

        // ── Filtros por situação do livro ───────────────────────────
        var filtros = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var (k, rotulo) in new[] { ("tudo", "Todos"), ("sem", "Sem revisor"),
                     ("andamento", "Em andamento"), ("concluidos", "Concluídos") })
        {
            // Clicking stores the key and rebuilds the whole screen, because filtro is captured
            // once per build and aplicar keeps reading that captured value.
            filtros.Children.Add(Ui.Botao(rotulo, () =>
            {
                _filtros["livros"] = k;
                Mostrar(true);
            }, k == filtro ? "primario" : "fantasma"));
        }

        var contagem = new TextBlock { FontSize = 11, Opacity = 0.5,
            VerticalAlignment = VerticalAlignment.Center };
        // AtualizarSel toggles the first two children with Take(2), so the Atribuir and Tirar
        // buttons must stay first. Each button passes a snapshot list of the selected ids, with
        // true to assign and false to remove.
        var barraSelecao = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children =
        {
            Ui.Botao("Atribuir", async () => await AtribuirEmMassaAsync(selecionados.ToList(), true), "fantasma"),
            Ui.Botao("Tirar", async () => await AtribuirEmMassaAsync(selecionados.ToList(), false), "fantasma"),
            contagem,
        } };
        void AtualizarSel()
        {
            contagem.Text = selecionados.Count == 0 ? "Marque livros para atribuir vários de uma vez."
                : $"{selecionados.Count} livro(s) marcado(s)";
            // Both bulk buttons are enabled only while at least one book is marked.
            foreach (var c in barraSelecao.Children.Take(2))
                c.IsEnabled = selecionados.Count > 0;
        }

        // Busca: filtra por nº do livro, título ou revisor dono, sem tocar
        // nas seleções.
        string buscaInicial = _filtros.TryGetValue("livros_busca", out var b0) && b0 is string sb ? sb : "";
        var busca = new TextBox { Watermark = "Achar livro, número ou nome de revisor…", Text = buscaInicial, Width = 280 };
        var linhas = new List<(LivroCartorio l, Control linha, CheckBox marca)>();
        Action aplicar = () =>
        {
            string t = (busca.Text ?? "").Trim();
            _filtros["livros_busca"] = t;
            foreach (var (l, linha, m) in linhas)
            {
                var revs = dados.RevisoresDo(l.Id);
                // "sem" means no reviewers, "andamento" means Progresso below 1 and "concluidos"
                // means 1 or more. For example, a book at 0.5 appears only under "andamento" and
                // "tudo".
                bool ok = filtro switch { "sem" => revs.Count == 0,
                    "andamento" => l.Progresso < 1, "concluidos" => l.Progresso >= 1, _ => true };
                // An empty search skips text matching. The book number must match exactly, while
                // title, description and reviewer names use a case-insensitive contains in the
                // current culture.
                if (ok && t.Length > 0)
                    ok = l.Titulo.Contains(t, StringComparison.CurrentCultureIgnoreCase)
                      || l.NumeroLivro == t
                      || l.Descricao.Contains(t, StringComparison.CurrentCultureIgnoreCase)
                      || revs.Any(u => nomes.TryGetValue(u, out var nm)
                          && nm.Nome.Contains(t, StringComparison.CurrentCultureIgnoreCase));
                linha.IsVisible = ok;
            }
        };
        // Filtering reruns on every text change and also saves the trimmed text for the next
        // rebuild.
        busca.TextChanged += (a, b) => aplicar();

        // This only checks boxes and never unchecks hidden rows. Each check fires
        // IsCheckedChanged, which adds the id and refreshes the bar.
        void MarcarVisiveis()
        {
            foreach (var (_, linha, marca) in linhas.Where(x => x.linha.IsVisible))
                marca.IsChecked = true;
        }

        var lista = new StackPanel { Spacing = 4 };
        foreach (var l in todos)
        {
            var marca = new CheckBox { IsChecked = false, Margin = new Thickness(0, 1, 0, 0) };
            // The id is copied into a local so the closures below capture this book's id.
            int id = l.Id;
            marca.IsCheckedChanged += (a, b) =>
            {
                if (marca.IsChecked == true) selecionados.Add(id); else selecionados.Remove(id);
                AtualizarSel();
            };
            var pessoas = new WrapPanel { Orientation = Orientation.Horizontal };
            void AtualizarRotulo(List<int> quem)
            {
                pessoas.Children.Clear();
                foreach (int uid in quem)
                {
                    // An id missing from the reviewer dictionary shows as "Usuário {id}" in a
                    // neutral colour. The pill shows only the first word of the name, and the
                    // tooltip holds the full name.
                    string nm = nomes.TryGetValue(uid, out var n) ? n.Nome : $"Usuário {uid}";
                    var pil = Ui.Pilula(nm.Split(' ')[0],
                        nomes.TryGetValue(uid, out var u) ? CorPapel(u.Role) : Tema.CorNeutra);
                    pil.Margin = new Thickness(0, 0, 4, 4);
                    ToolTip.SetTip(pil, nm);
                    pessoas.Children.Add(pil);
                }
                // With no reviewers, a single warning pill replaces the name list.
                if (quem.Count == 0)
                    pessoas.Children.Add(Ui.Pilula("Sem revisor", Tema.CorAviso,
                        Icones.Alerta));
            }
            var item = new Border { Padding = new Thickness(8, 6), CornerRadius = new CornerRadius(6),
                Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
                {
                    marca,
                    new StackPanel { Spacing = 4, Children =
                    {
                        new SelectableTextBlock
                        {
                            Text = $"{l.NumeroLivro}  {(string.IsNullOrEmpty(l.TipoLivro) ? "" : l.TipoLivro + " • ")}{l.Titulo}",
                            FontSize = 12, FontWeight = FontWeight.Bold
                        },
                        pessoas,
                    } },
                    Ui.Botao("Revisores", async () => await RevisoresDoLivroAsync(l), "fantasma"),
                } } };
            // Reads the reviewers from _livros at call time, using an empty list if _livros is
            // null. A row without reviewers gets a thick left border in the warning colour.
            // Otherwise the border goes back to the theme's "Borda" resource.
            void Vaga()
            {
                var revs = _livros?.RevisoresDo(id) ?? new List<int>();
                AtualizarRotulo(revs);
                if (revs.Count == 0)
                {
                    item.BorderThickness = new Thickness(3, 1, 1, 1);
                    item.BorderBrush = new SolidColorBrush(Tema.CorAviso);
                    return;
                }
                item.BorderThickness = new Thickness(1);
                item.Recurso(Border.BorderBrushProperty, "Borda");
            }
            Vaga();
            lista.Children.Add(item);
            linhas.Add((l, item, marca));
        }

        // This count is taken once at build time and changes only when the screen is rebuilt.
        int vagas = todos.Count(l => dados.RevisoresDo(l.Id).Count == 0);
        var faixa = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
        {
            busca,
            Ui.Botao("Marcar os da busca", MarcarVisiveis, "fantasma"),
        } };

        // Sets the initial state before display: bulk buttons disabled with the hint text, and the
        // saved search and filter applied to the rows.
        AtualizarSel();
        aplicar();

        corpo.Children.Add(new StackPanel { Spacing = 3, Children =
        {
            new SelectableTextBlock { Text = "Atribuir tarefas", FontSize = 22, FontWeight = FontWeight.Bold },
            Ui.Secundario("Distribua os livros e cartórios entre os revisores."),
        } });
        corpo.Children.Add(filtros);
        corpo.Children.Add(faixa);
        corpo.Children.Add(barraSelecao);
        corpo.Children.Add(Ui.Secundario($"{vagas} de {todos.Count} livro(s) sem revisor"));
        corpo.Children.Add(lista);

        // Horizontal scrolling is disabled so rows wrap to the width, and vertical scrolling
        // appears only when needed.
        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = corpo
        };
    }
}
