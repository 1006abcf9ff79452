/*
 * Shows and drives an AI extraction for one book, run either inside the app through the shared
 * extraction service or as a job on the server through its API. On opening, the window loads the
 * book's counts from the server and picks one of four screens: the start form, live progress of a
 * local run, the summary of a finished local run, or progress of a server job. The `_tela` field
 * records which screen is showing, and the service's change event, the two-second timer and the
 * decision logic all check it before redrawing. The chosen provider, model and concurrency values
 * are written back to the saved configuration just before a run starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using GalraRio.Nucleo;

namespace GalraRio.Telas.Extracao
{
    /// Extração pela IA de um livro do repertório. Duas formas de rodar, e só uma de cada vez:
    ///
    ///   * APP: o processamento fica na máquina, em paralelo (até o número escolhido), com o andamento
    ///     aqui. Pode fechar esta janela; o cartão do livro mostra quantos faltam e o processamento
    ///     continua em segundo plano enquanto o app estiver aberto.
    ///
    ///   * SERVIDOR (administradores): o próprio Vênus roda, usa o Gemini com a chave do cartório;
    ///     continua com o app fechado.
    ///
    /// Fluxo:
    ///
    ///   * nada no servidor e nada local em andamento: o formulário (modo, provedor, modelo,
    ///     paralelismo e onde processar);
    ///   * local em andamento: o andamento e o botão parar;
    ///   * servidor em andamento: a barra e a contagem de quantos faltam.
    public sealed class JanelaExtracao : Window
    {
        /// <summary>
        /// Accent colour for the header badge and for the "processando" counter.
        /// </summary>
        static readonly Color Roxo = Color.Parse("#8B5CF6");

        /// true quando alguma coisa mudou (a extração iniciada no app ou no servidor, ou um
        /// processamento no servidor terminou) e a prateleira precisa ser relida.
        public bool Alterou { get; private set; }

        readonly Contexto _ctx;
        readonly LivroServidor _livro;
        readonly string _titulo;
        readonly ContentControl _area = new();
        readonly StackPanel _botoes = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        /// <summary>
        /// Polls the server every two seconds. `MostrarServidor` starts it only while a server job
        /// is active, and it is stopped when the job ends, when the form opens or when the window
        /// closes.
        /// </summary>
        readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Working copy of the saved defaults. The form edits this copy, and the saved
        /// configuration changes only through `GuardarPadrao`.
        /// </summary>
        readonly OpcoesExtracao _op;

        /// <summary>
        /// Server snapshot of the book: counters, models, providers, permissions and the current or
        /// last job. It stays null until the first load succeeds, and the screens that read it with
        /// `!` run only after that.
        /// </summary>
        InfoExtracao? _info;
        bool _noServidor;
        /// <summary>
        /// Last chosen selection mode. The form replaces it when the book has nothing in that
        /// situation.
        /// </summary>
        ModoExtracao _modo = ModoExtracao.PendentesErros;
        /// <summary>
        /// Current screen: "form", "app", "fim" or "servidor", or empty before the first decision.
        /// The event handler, the timer and `Decidir` read it so that each one redraws only the
        /// screen it owns.
        /// </summary>
        string _tela = "";

        public JanelaExtracao(Contexto ctx, LivroServidor livro)
        {
            _ctx = ctx;
            _livro = livro;
            // For example, book number 12 from 1950 gives "Livro X-12 (1950)", where X is the
            // letter from `TiposLivro.Letra`. When `Ano` has no value, the year part is left out.
            _titulo = "Livro " + TiposLivro.Letra(livro.TipoLivro, livro.TipoCasamento) + "-" + livro.NumeroLivro + (livro.Ano.HasValue ? $" ({livro.Ano})" : "");
            _op = ctx.Config.ExtracaoPadrao.Copia();
            // The initial place (server or app) comes from the saved default. The form forces it
            // back to the app when the user may not start server jobs.
            _noServidor = _op.Quando == ExtracaoNoCadastro.NoServidor;

            Title = "Extração com IA — " + _titulo;
            Width = 620;
            SizeToContent = SizeToContent.Height;
            MinHeight = 300;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            this.Recurso(BackgroundProperty, "Painel");

            var titulo = Ui.Linha(12,
                Icones.Selo(Icones.Computador, Roxo, 44),
                Ui.Coluna(2,
                    Ui.Titulo("Extração com IA", 18),
                    Ui.Secundario(_titulo + " · a IA roda no Vênus, com a chave do cartório", 12)));

            var raiz = Ui.Coluna(16, titulo, _area, _botoes);
            raiz.Margin = new Thickness(22);
            Content = raiz;
            // Placeholder shown until `CarregarAsync` replaces the area with the first real
            // screen.
            _area.Content = Ui.Coluna(10, new ProgressBar { IsIndeterminate = true }, Ui.Secundario("Consultando o livro no Vênus…", 12));

            Action<int> aoMudar = id =>
            {
                // The service raises this event for every book, so changes to other books are
                // ignored.
                if (id != _livro.Id) return;
                // Pode vir de outra thread: tudo o que mexe na tela passa para a thread da interface.
                Dispatcher.UIThread.Post(() => { if (_tela == "app") MostrarApp(); });
            };
            _ctx.Extracao.Mudou += aoMudar;
            // Unsubscribing on close keeps the long-lived service from calling into a closed
            // window. The timer is stopped so polling does not outlive the window.
            Closed += (_, _) => { _ctx.Extracao.Mudou -= aoMudar; _timer.Stop(); };
            _timer.Tick += async (_, _) => await AtualizarServidorAsync();
            // Loading waits until the window is open, so error dialogs and the first screen have a
            // visible owner.
            Opened += async (_, _) => await CarregarAsync();
        }

        // ---------------------------------------------------------- navegação

        async Task CarregarAsync()
        {
            try
            {
                // Every screen reads `_info`, so a failed load leaves only the error strip and a
                // close button, and `Decidir` is never reached.
                _info = await _ctx.Extracao.Api.InfoAsync(_livro.Id);
            }
            catch (Exception ex)
            {
                _area.Content = Ui.Faixa(ex.Message, "perigo");
                Botoes(Ui.Botao("Fechar", Close, "primario"));
                return;
            }
            Decidir();
        }

        /// <summary>
        /// Screens are chosen in priority order: a local run still going, then an active server
        /// job, then a finished local run, and only then the form.
        /// </summary>
        void Decidir()
        {
            var local = _ctx.Extracao.Da(_livro.Id);
            if (local != null && !local.Terminou) { MostrarApp(); return; }

            var t = _info?.Trabalho;
            if (t is { Ativo: true }) { MostrarServidor(); return; }

            // A finished local run is summarised only if the window was already showing its
            // progress. "Processar de novo…" sets `_tela` to "form" first, so a reload after it
            // skips the old summary and opens the form.
            if (local is { Terminou: true } && local.Resumo != null && _tela == "app")
            {
                MostrarFimApp(local);
                return;
            }
            MostrarFormulario();
        }

        // ---------------------------------------------------------- pedaços de tela

        void Botoes(params Control[] b)
        {
            _botoes.Children.Clear();
            foreach (var x in b) _botoes.Children.Add(x);
        }

        static Border Contador(string rotulo, int n, Color cor)
        {
            var b = new Border
            {
                Padding = new Thickness(12, 8),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 8, 8),
                MinWidth = 96,
                Child = Ui.Coluna(0,
                    Ui.Texto(n.ToString("N0"), 20, FontWeight.Bold, new SolidColorBrush(cor), TextWrapping.NoWrap),
                    Ui.Secundario(rotulo, 11))
            };
            b.Recurso(Border.BackgroundProperty, "PainelAlt");
            return b;
        }

        Control Contadores()
        {
            var i = _info!;
            var p = new WrapPanel { Orientation = Orientation.Horizontal };
            p.Children.Add(Contador("pendentes", i.Pendentes, Tema.CorAviso));
            p.Children.Add(Contador("com erro", i.Erros, Tema.CorPerigo));
            p.Children.Add(Contador("extraídos", i.Extraidos, Tema.CorInfo));
            p.Children.Add(Contador("revisados", i.Revisados, Tema.CorSucesso));
            // The "processando" counter appears only while some terms are being processed.
            if (i.Processando > 0) p.Children.Add(Contador("processando", i.Processando, Roxo));
            return p;
        }

        // ---------------------------------------------------------- formulário

        void MostrarFormulario()
        {
            _tela = "form";
            // The form does no polling, so any server refresh left running from a previous screen
            // is stopped.
            _timer.Stop();
            var i = _info!;

            var coluna = Ui.Coluna(14);
            coluna.Children.Add(Contadores());

            // PDF único ainda sem termos: o servidor mapeia os termos com a IA e, se marcado,
            // extrai os dados em seguida.
            if (i.PdfUnico && i.Total == 0)
            {
                coluna.Children.Add(Ui.Texto(i.TotalPaginas > 0
                    ? $"PDF com {i.TotalPaginas} página(s) e nenhum termo ainda. O servidor mapeia os termos com a IA e, em seguida, extrai os dados."
                    : "Este livro ainda não tem o PDF no Vênus. Envie o conteúdo primeiro.", 13, null, null, TextWrapping.Wrap));
                if (!i.PodeServidor) coluna.Children.Add(Ui.Faixa("O mapeamento roda no servidor e só administradores podem iniciá-lo.", "aviso"));

                var extrairJunto = new CheckBox { Content = "Extrair os termos logo depois de mapear", IsChecked = true };
                var modelo = ModeloCombo(i);
                var simult = new TextBox { Text = _op.SimultaneosServidor.ToString(), Width = 70 };
                coluna.Children.Add(Ui.Linha(12, Rotulo("Modelo", modelo), Rotulo("Ao mesmo tempo", simult)));
                coluna.Children.Add(extrairJunto);
                _area.Content = coluna;

                var mapear = Ui.BotaoIcone(Icones.Grade, "Mapear no servidor",
                    async () =>
                    {
                        // Text that is not a number falls back to 60. Any number is clamped to the
                        // range 1 to 60, so "0" becomes 1 and "200" becomes 60.
                        var n = LerSimult(simult, 60);
                        _op.SimultaneosServidor = n;
                        _op.Modelo = modelo.SelectedIndex >= 0 ? i.Modelos[modelo.SelectedIndex].Valor : null;
                        await Executar(async () =>
                        {
                            await _ctx.Extracao.Api.MapearServidorAsync(_livro.Id, _op.Modelo, n, extrairJunto.IsChecked == true);
                            Alterou = true;
                            // Reloading makes `Decidir` show the server job that mapping has just
                            // started.
                            await CarregarAsync();
                        });
                    }, "primario");
                // Mapping needs an administrator and a PDF that has pages on the server.
                mapear.IsEnabled = i.PodeServidor && i.TotalPaginas > 0;
                Botoes(Ui.Botao("Fechar", Close), mapear);
                return;
            }

            // O que processar.
            var modos = new List<(ModoExtracao modo, string rotulo)>
            {
                (ModoExtracao.Pendentes, $"Só os pendentes ({i.Pendentes})"),
                (ModoExtracao.PendentesErros, $"Pendentes e os com erro ({i.Pendentes + i.Erros})"),
                (ModoExtracao.Erros, $"Só os com erro ({i.Erros})")
            };
            // Full reprocessing is offered only when the server allows it for this book and user.
            if (i.PodeReprocessarTudo)
                modos.Add((ModoExtracao.Tudo, $"Reprocessar tudo o que não foi revisado ({i.Quantos(ModoExtracao.Tudo)})"));

            var modo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (var m in modos) modo.Items.Add(m.rotulo);
            // Moves the selection to a mode that has work. For example, with 0 pending and 3
            // errors, `_modo` becomes Erros. With nothing in either, it falls back to the combined
            // mode.
            if (i.Quantos(_modo) == 0)
                _modo = i.Pendentes > 0 ? ModoExtracao.Pendentes : i.Erros > 0 ? ModoExtracao.Erros : ModoExtracao.PendentesErros;
            // If the remembered mode is not in the list (Tudo without permission), `FindIndex`
            // returns -1 and the first entry is selected.
            modo.SelectedIndex = Math.Max(0, modos.FindIndex(m => m.modo == _modo));
            coluna.Children.Add(Rotulo("O que processar", modo));

            // Onde processar: no app (vários termos ao mesmo tempo, com o andamento aqui) ou no
            // servidor (rápido e sai do app; só para administradores). A saved server choice that
            // this user may not start falls back to the app.
            if (!i.PodeServidor) _noServidor = false;
            var radioApp = new RadioButton
            {
                GroupName = "onde_extracao",
                IsChecked = !_noServidor,
                Content = Ui.Coluna(1,
                    Ui.Texto("Pelo app", 13, FontWeight.SemiBold, null, TextWrapping.Wrap),
                    Ui.Secundario("Vários termos ao mesmo tempo, com o andamento aqui. Pode fechar esta janela; " +
                                  "não feche o app até terminar.", 11.5))
            };
            var radioServidor = new RadioButton
            {
                GroupName = "onde_extracao",
                IsChecked = _noServidor,
                IsEnabled = i.PodeServidor,
                Content = Ui.Coluna(1,
                    Ui.Texto("No servidor", 13, FontWeight.SemiBold, null, TextWrapping.Wrap),
                    Ui.Secundario(i.PodeServidor
                        ? "Até 60 termos ao mesmo tempo e continua mesmo com o app fechado (usa o Gemini)."
                        : "Só administradores podem processar no servidor.", 11.5))
            };
            coluna.Children.Add(Rotulo("Onde processar", Ui.Coluna(8, radioApp, radioServidor)));

            // Provedor e modelo (só o Gemini roda no servidor).
            var provs = i.Provedores.ToList();
            // Gemini is always offered, and put first when the server did not list it, because it
            // is the provider named for server runs.
            if (!provs.Contains("gemini")) provs.Insert(0, "gemini");
            var provedor = new ComboBox { MinWidth = 170 };
            foreach (var p in provs) provedor.Items.Add(ConfigExtracaoServidor.NomeProvedor(p));
            // The saved provider is preselected. One not in the list gives index -1, which becomes
            // the first entry.
            provedor.SelectedIndex = Math.Max(0, provs.IndexOf(_op.Provedor));

            var modeloCb = ModeloCombo(i);
            var simultaneos = new TextBox { Width = 70 };
            var dica = Ui.Secundario("", 11);

            // Brings the dependent fields in line with the selected place. The concurrency box is
            // refilled from the value saved for that place, so switching place replaces whatever
            // number had been typed.
            void aplicarOnde()
            {
                _noServidor = radioServidor.IsChecked == true;
                // No servidor só roda o Gemini.
                provedor.IsEnabled = !_noServidor && provs.Count > 1;
                if (_noServidor) provedor.SelectedIndex = 0;
                // The model list is enabled only for Gemini or when no provider is selected.
                modeloCb.IsEnabled = provedor.SelectedIndex < 0 || provs[provedor.SelectedIndex] == "gemini";
                simultaneos.Text = (_noServidor ? _op.SimultaneosServidor : _op.Simultaneos).ToString();
                dica.Text = _noServidor
                    ? "Até 60. Se o provedor recusar por excesso de pedidos, a janela diminui sozinha e volta a crescer."
                    : "Até 60 (sem o limite de 6 conexões do navegador). Com cota estourada, o app espera e tenta de novo.";
            }
            // Both radios share one group, so one click changes two of them and this runs twice.
            // The last run sees the final state.
            radioApp.IsCheckedChanged += (_, _) => aplicarOnde();
            radioServidor.IsCheckedChanged += (_, _) => aplicarOnde();
            provedor.SelectionChanged += (_, _) =>
            {
                if (provedor.SelectedIndex >= 0) modeloCb.IsEnabled = provs[provedor.SelectedIndex] == "gemini";
            };
            // Runs once so the fields match the initial place before the user touches anything.
            aplicarOnde();

            var grade = Ui.Grade("Auto,Auto,Auto", "Auto");
            grade.Children.Add(Ui.Em(Rotulo("Provedor", provedor), 0));
            grade.Children.Add(Ui.Em(Rotulo("Modelo", modeloCb), 1));
            grade.Children.Add(Ui.Em(Rotulo("Ao mesmo tempo", simultaneos), 2));
            Ui.Espacar(grade, 12, 0);
            coluna.Children.Add(grade);
            coluna.Children.Add(dica);

            // The check uses the server's own provider list, not `provs`, which always includes
            // Gemini.
            if (i.Provedores.Count == 0)
                coluna.Children.Add(Ui.Faixa("O Vênus não tem chave de IA cadastrada para este cartório (Administração > Config IA). A extração vai dar erro.", "aviso"));

            // Matches only a finished job that had terms. For example: "… concluído · 118 de 120 ·
            // 2 erro(s)".
            if (i.Trabalho is { Ativo: false, Total: > 0 } ult)
                coluna.Children.Add(Ui.Secundario($"Último processamento no servidor: {ult.NomeTipo} {ult.Status.ToLowerInvariant()} · {ult.Processados} de {ult.Total}" +
                                                   (ult.Erros > 0 ? $" · {ult.Erros} erro(s)" : ""), 11.5));

            _area.Content = coluna;

            var iniciar = Ui.BotaoIcone(Icones.Seta, "Iniciar",
                async () =>
                {
                    // If nothing is selected, the first mode is used.
                    var sel = modos[Math.Max(0, modo.SelectedIndex)].modo;
                    _modo = sel;
                    var qtd = i.Quantos(sel);
                    // Counts come from the snapshot loaded on opening, so this check reflects the
                    // server as it was at that moment.
                    if (qtd == 0)
                    {
                        await Dialogo.Mensagem(this, "Nada para processar", "Não há termos nessa situação.", "info");
                        return;
                    }
                    if (sel == ModoExtracao.Tudo && !await Dialogo.Confirmar(this, "Reprocessar tudo",
                            $"{qtd} termo(s) serão processados de novo. Os dados extraídos antes serão sobrescritos; os termos já revisados são mantidos.",
                            "Reprocessar", "Cancelar", perigo: true)) return;

                    // Server runs always use Gemini, whatever the provider box shows.
                    _op.Provedor = _noServidor ? "gemini" : provs[Math.Max(0, provedor.SelectedIndex)];
                    _op.Modelo = modeloCb.SelectedIndex >= 0 ? i.Modelos[modeloCb.SelectedIndex].Valor : null;
                    // The fallback for non-numeric text is 60 on the server and 20 in the app. The
                    // clamp to 1 to 60 applies in both cases, for example "abc" in the app gives
                    // 20.
                    var n = LerSimult(simultaneos, _noServidor ? 60 : 20);
                    if (_noServidor) _op.SimultaneosServidor = n;
                    else _op.Simultaneos = n;
                    // The defaults are saved before the run starts, so they are kept even if
                    // starting fails. Only the provider, the model and the two concurrency values
                    // are saved.
                    GuardarPadrao();

                    if (_noServidor)
                        await IniciarServidorAsync();
                    else
                        await IniciarAppAsync();
                }, "primario");
            // Start is enabled when there are pending terms or terms with errors, or when a
            // permitted full reprocess has something to do.
            iniciar.IsEnabled = i.Quantos(ModoExtracao.PendentesErros) > 0 || (i.PodeReprocessarTudo && i.Quantos(ModoExtracao.Tudo) > 0);

            Botoes(Ui.Botao("Fechar", Close), iniciar);
        }

        static ComboBox ModeloCombo(InfoExtracao i)
        {
            var c = new ComboBox { MinWidth = 220 };
            foreach (var m in i.Modelos) c.Items.Add(m.Nome);
            // The server's default model is preselected. When it is not found in the list, the
            // first model is used.
            c.SelectedIndex = Math.Max(0, i.Modelos.FindIndex(m => m.Valor == i.ModeloPadrao));
            return c;
        }

        static Control Rotulo(string texto, Control c) => Ui.Coluna(4, Ui.Secundario(texto, 11.5), c);

        static int LerSimult(TextBox t, int padrao) => int.TryParse(t.Text, out var n) ? Math.Clamp(n, 1, 60) : padrao;

        void GuardarPadrao()
        {
            var p = _ctx.Config.ExtracaoPadrao;
            p.Provedor = _op.Provedor;
            p.Modelo = _op.Modelo;
            p.Simultaneos = _op.Simultaneos;
            p.SimultaneosServidor = _op.SimultaneosServidor;
            _ctx.Config.Salvar();
        }

        /// <summary>
        /// Any exception from the action becomes an error dialog and is not thrown further, so
        /// callers keep running after the dialog closes.
        /// </summary>
        async Task Executar(Func<Task> acao)
        {
            try { await acao(); }
            catch (Exception ex) { await Dialogo.Erro(this, ex); }
        }

        // ---------------------------------------------------------- no app (em paralelo)

        async Task IniciarAppAsync()
        {
            await Executar(async () =>
            {
                // The service returns how many terms it queued, and zero means nothing matched the
                // mode. It receives its own result of `Copia` rather than `_op` itself.
                if (await _ctx.Extracao.IniciarAsync(_livro.Id, _titulo, _modo, _op.Copia()) == 0)
                {
                    await Dialogo.Mensagem(this, "Nada para processar", "Não há termos nessa situação.", "info");
                    return;
                }
                Alterou = true;
                // `_tela` is set before `MostrarApp`, so that change events raised by the service
                // from now on redraw this screen.
                _tela = "app";
                MostrarApp();
            });
        }

        /// <summary>
        /// Progress controls are created once and reused. Each change event only updates their text
        /// and values, so the layout is not rebuilt on every update.
        /// </summary>
        readonly ProgressBar _barraApp = new() { Minimum = 0, Maximum = 1, Height = 10 };
        readonly TextBlock _textoApp = Ui.Texto("", 15, FontWeight.SemiBold, null, TextWrapping.Wrap);
        readonly TextBlock _detalheApp = Ui.Secundario("", 12);
        readonly TextBlock _erroApp = Ui.Secundario("", 11.5);

        void MostrarApp()
        {
            var ex = _ctx.Extracao.Da(_livro.Id);
            // When the service has no run for this book, the form is shown.
            if (ex == null) { MostrarFormulario(); return; }
            if (ex.Terminou)
            {
                MostrarFimApp(ex);
                return;
            }

            var prog = ex.Extrator.Situacao;
            // The layout is rebuilt only when this screen is not already in place, recognised by
            // the "app" tag on the column. Otherwise only the texts below are refreshed.
            if (_tela != "app" || _area.Content is not StackPanel { Tag: "app" })
            {
                _tela = "app";
                // Reused controls leave the column of an earlier run before joining the new one.
                (_textoApp.Parent as Panel)?.Children.Clear();
                var coluna = Ui.Coluna(10, _textoApp, _barraApp, _detalheApp, _erroApp,
                    Ui.Faixa("Pode fechar esta janela: a extração continua em segundo plano e o cartão do livro mostra o andamento. " +
                             "Não feche o app até terminar.", "info"));
                coluna.Tag = "app";
                _area.Content = coluna;
                Botoes(Ui.Botao("Fechar", Close),
                    Ui.BotaoIcone(Icones.Fechar, "Parar", () => _ctx.Extracao.Parar(_livro.Id), "perigo", "O que já foi extraído fica no Vênus"));
            }

            _textoApp.Text = $"Extraindo pelo app: {prog.Feitos} de {prog.Total} termo(s)";
            // The bar runs from 0 to 1. For example, 30 done out of 120 gives 0.25. A total of
            // zero shows an empty bar instead of dividing.
            _barraApp.Value = prog.Total > 0 ? (double)prog.Feitos / prog.Total : 0;
            _detalheApp.Text = $"{prog.Extraidos} extraído(s) · {prog.Erros} com erro · {prog.Ativos} em andamento agora";
            _erroApp.Text = prog.UltimoErro != null ? "Último erro: " + prog.UltimoErro : "";
            _erroApp.Foreground = Tema.Perigo;
        }

        /// <summary>
        /// Summary of a finished local run. The result counts as clean only when no terms failed
        /// and the run itself reported no error. An error in the run is shown as "interrompida",
        /// and term errors alone as "concluída com erros".
        /// </summary>
        void MostrarFimApp(ServicoExtracao.Execucao ex)
        {
            _tela = "fim";
            var r = ex.Resumo!;
            var ok = r.Erros == 0 && ex.Erro == null;
            var coluna = Ui.Coluna(12,
                Ui.Linha(10,
                    Icones.Selo(ok ? Icones.CheckCirculo
                                   : Icones.Alerta, ok ? Tema.CorSucesso : Tema.CorAviso, 40),
                    Ui.Texto(ok ? "Extração concluída" : ex.Erro != null ? "Extração interrompida" : "Extração concluída com erros",
                        16, FontWeight.Bold, null, TextWrapping.Wrap)),
                Ui.Texto($"{r.Extraidos} de {r.Total} termo(s) extraído(s)" + (r.Erros > 0 ? $"; {r.Erros} com erro." : "."), 13, null, null, TextWrapping.Wrap));
            if (r.Aviso != null) coluna.Children.Add(Ui.Faixa(r.Aviso, "aviso"));
            if (r.Erros > 0) coluna.Children.Add(Ui.Secundario("Os termos com erro podem ser processados de novo (\"Só os com erro\").", 11.5));
            _area.Content = coluna;
            Botoes(Ui.Botao("Fechar", Close),
                Ui.BotaoIcone(Icones.Atualizar, "Processar de novo…",
                    async () => { _tela = "form"; await CarregarAsync(); }, "primario"));
        }

        // ---------------------------------------------------------- no servidor

        async Task IniciarServidorAsync()
        {
            await Executar(async () =>
            {
                await _ctx.Extracao.Api.IniciarServidorAsync(_livro.Id, _modo, _op.Modelo, _op.SimultaneosServidor);
                Alterou = true;
                // Mostra a barra do processamento que começou.
                _info = await _ctx.Extracao.Api.InfoAsync(_livro.Id);
                MostrarServidor();
            });
        }

        /// <summary>
        /// Rebuilds the whole server screen from `_info` on every call, including each timer tick.
        /// When there is no job at all, the form is shown.
        /// </summary>
        void MostrarServidor()
        {
            _tela = "servidor";
            var t = _info?.Trabalho;
            if (t == null) { MostrarFormulario(); return; }

            // With a total of zero the job size is not known yet, so the bar runs as
            // indeterminate. The percentage is `Fracao` × 100 rounded, for example 0.374 gives
            // 37%.
            var barra = new ProgressBar { Minimum = 0, Maximum = 1, Height = 10, Value = t.Fracao, IsIndeterminate = t.Total == 0 };
            var coluna = Ui.Coluna(10,
                Ui.Texto($"{t.NomeTipo} no servidor: {t.Processados} de {t.Total} ({t.Fracao * 100:0}%)", 15, FontWeight.SemiBold, null, TextWrapping.Wrap),
                barra,
                Ui.Secundario($"Situação: {t.Status}" + (t.Erros > 0 ? $" · {t.Erros} erro(s)" : ""), 12));
            if (!string.IsNullOrEmpty(t.UltimoLog)) coluna.Children.Add(Ui.Secundario(t.UltimoLog, 11));
            coluna.Children.Add(Ui.Faixa("Roda no próprio servidor: pode fechar esta janela e até o app. O cartão do livro mostra o andamento.", "info"));

            // When the job has ended, this screen shows the final counters and stops polling.
            // "Processar de novo…" opens the form from the snapshot just loaded, without
            // reloading.
            if (!t.Ativo)
            {
                coluna.Children.Add(Contadores());
                _area.Content = coluna;
                Botoes(Ui.Botao("Fechar", Close),
                    Ui.BotaoIcone(Icones.Atualizar, "Processar de novo…",
                        MostrarFormulario, "primario"));
                _timer.Stop();
                return;
            }

            _area.Content = coluna;
            // The job id is captured now, so cancelling targets this job even after later ticks
            // replace `_info`.
            var job = t.Id;
            Botoes(Ui.Botao("Fechar", Close),
                Ui.BotaoIcone(Icones.Fechar, "Cancelar no servidor",
                    async () =>
                    {
                        if (!await Dialogo.Confirmar(this, "Cancelar o processamento", "O que já foi processado fica no Vênus.",
                            "Cancelar processamento", "Voltar", perigo: true)) return;
                        // The screen is not changed here. The next poll sees the job inactive and
                        // switches to the final view.
                        await Executar(async () => await _ctx.Extracao.Api.CancelarTrabalhoAsync(job));
                    }, "perigo"));
            // Starting an already running timer has no effect, so calling this on every tick keeps
            // a single polling loop.
            _timer.Start();
        }

        async Task AtualizarServidorAsync()
        {
            // Ticks that arrive after leaving the server screen are ignored.
            if (_tela != "servidor") return;
            try
            {
                _info = await _ctx.Extracao.Api.InfoAsync(_livro.Id);
                // A finished job means the book's counts changed, so the shelf must be reloaded.
                if (_info.Trabalho is { Ativo: false }) Alterou = true;
                MostrarServidor();
            }
            catch (Exception ex)
            {
                // A internet caiu no meio do processamento: segue tentando.
                Log.Escrever("extracao", ex.Message);
            }
        }
    }
}
