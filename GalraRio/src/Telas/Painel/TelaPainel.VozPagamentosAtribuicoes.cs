/*
 * Builds the voice-notice tab and handles per-book payments, receipts, statements, batch deletion
 * and book-to-reviewer assignments for the panel. Each action shows a dialog, records the change
 * through Local, then refreshes the screen with Aplicado or AplicadoLivros. Records created here
 * can carry a local id until the queue is sent, so Local.IdReal translates ids; a result of zero
 * or less is shown as still queued. The methods share the cached _livros, _lotes, _saques and
 * _filtros of the partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalraRio.Nucleo;
using GalraRio.Nucleo.Pdf;

namespace GalraRio.Telas.Painel
{
    public sealed partial class TelaPainel : UserControl
    {
        /// <summary>
        /// Builds the voice tab: an on/off switch for reviewers' voice notices plus a card to queue
        /// a spoken message to everyone or one reviewer.
        /// </summary>
        Control AbaVoz()
        {
            StackPanel conteudo = Ui.Coluna(16);
            // A null _vozAtiva counts as off.
            CheckBox chave = new CheckBox { Content = "Avisos por voz ligados para os revisores", IsChecked = _vozAtiva == true };
            // Each toggle is written at once through Local.AtivarVoz and confirmed with a message
            // naming the new state.
            chave.IsCheckedChanged += async (_, _) =>
            {
                bool on = chave.IsChecked == true;
                Local.AtivarVoz(on);
                Aplicado(on ? "Avisos por voz ligados." : "Avisos por voz desligados.");
            };
            conteudo.Children.Add(Ui.Cartao(Ui.Coluna(6, Ui.Titulo("Avisos por voz"),
                Ui.Secundario("Quando ligados, os revisores com o Vênus aberto no navegador ouvem os avisos (livro atribuído, pagamento feito, mensagens suas).", 12.5), chave)));

            // The combo items are added in the same order as vozes, so SelectedIndex can index
            // vozes directly when the message is sent.
            List<(string Id, string Nome)> vozes = _vozes ?? new List<(string, string)>();
            ComboBox vozCombo = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach ((_, string nome) in vozes) vozCombo.Items.Add(nome);
            // With no voices, one "Voz padrão" item is shown and selected, and the send handler
            // then passes an empty voice id.
            if (vozes.Count > 0) vozCombo.SelectedIndex = 0;
            else vozCombo.Items.Add("Voz padrão");
            if (vozes.Count == 0) vozCombo.SelectedIndex = 0;

            List<RevisorPainel> pessoas = (_painel?.ListaRevisores.OrderBy(r => r.Nome).ToList()) ?? new List<RevisorPainel>();
            ComboBox para = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
            para.Items.Add("Todos os revisores");
            foreach (RevisorPainel p in pessoas) para.Items.Add(p.Nome);
            // A reviewer can be preselected through the "voz_user" filter. Example: id 42 third in
            // the sorted list gives FindIndex 2, so index 3; an unknown id gives -1 + 1 = 0, which
            // falls back to everyone.
            int preUser = int.TryParse(_filtros.GetValueOrDefault("voz_user", "0"), out int pu) ? pu : 0;
            para.SelectedIndex = preUser == 0 ? 0 : Math.Max(0, pessoas.FindIndex(r => r.Id == preUser) + 1);
            // The filter is consumed so the preselection applies only to this build of the tab.
            _filtros.Remove("voz_user");

            TextBox msg = new() { Watermark = "Ex.: Bom dia! Hoje o foco é terminar os livros de óbito.", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90 };
            StackPanel atalhos = Ui.Linha(6);
            foreach (string atalho in new[] { "Novos livros disponíveis para revisão.", "Pagamentos desta semana já foram feitos. Confira seu extrato.", "Lembrete: revise com atenção nomes e datas." })
            {
                // Labels longer than 34 characters are cut with an ellipsis; the tooltip and the
                // click both use the full text.
                Button chip = Ui.Botao(atalho.Length > 34 ? atalho.Substring(0, 34) + "…" : atalho, () => { msg.Text = atalho; }, "chip");
                ToolTip.SetTip(chip, atalho);
                atalhos.Children.Add(chip);
            }
            Button enviar = Ui.BotaoIcone(Icones.Enviar, "Enviar aviso", async () =>
            {
                string texto = (msg.Text ?? "").Trim();
                // Fewer than three characters after trimming only shows a warning and sends
                // nothing.
                if (texto.Length < 3) { await Dialogo.Mensagem(_janela, "Aviso por voz", "Escreva a mensagem.", "aviso"); return; }
                string voz = vozes.Count > 0 && vozCombo.SelectedIndex >= 0 ? vozes[vozCombo.SelectedIndex].Id : "";
                // A null userId means the message goes to all reviewers.
                int? userId = para.SelectedIndex > 0 ? pessoas[para.SelectedIndex - 1].Id : null;
                Local.EnviarVoz(texto, voz, userId);
                msg.Text = "";
                Aviso("Aviso na fila de envio.");
            }, "primario");
            enviar.HorizontalAlignment = HorizontalAlignment.Right;

            Grid para2col = Ui.Grade("*,*", "Auto");
            para2col.Children.Add(Ui.Em(Ui.Coluna(4, Ui.Secundario("Para"), para), 0));
            para2col.Children.Add(Ui.Em(Ui.Coluna(4, Ui.Secundario("Voz"), vozCombo), 1));
            Ui.Espacar(para2col, 12);

            conteudo.Children.Add(Ui.Cartao(Ui.Coluna(10, Ui.Titulo("Enviar mensagem falada"), para2col, Ui.Secundario("Mensagem"), msg, atalhos, enviar)));
            // Evaluated only when the tab is built, so the banner reflects the switch state at
            // that moment.
            if (!chave.IsChecked == true) conteudo.Children.Add(Ui.Faixa("Os avisos estão desligados: ligue acima para que os revisores ouçam as mensagens.", "aviso"));
            return conteudo;
        }

        /// <summary>
        /// Confirms and pays one book for one reviewer, then offers a receipt for the batch that
        /// was created.
        /// </summary>
        async Task PagarLivroAsync(RevisorPainel r, FinanceiroRevisor f, LivroDoRevisor l)
        {
            // Only the still-unpaid terms are charged. Example: 7 terms at 2.50 gives 17.50. For a
            // Complemento book this amount is a top-up over what was already paid.
            double valor = l.TermosAPagar * f.Preco;
            // The complement line appears only for Complemento books, and the partial-review note
            // only below 100% reviewed.
            Formulario form = new("Pagar " + l.Titulo + " — " + r.Nome,
                (l.Situacao == SituacaoPagamento.Complemento ? $"Complemento: já foram pagos {l.TermosPagos} termo(s) ({M(l.ValorPago)}). " : "")
                + $"Agora: {l.TermosAPagar} termo(s) × {M(f.Preco)} = {M(valor)}."
                + (l.PctRevisado < 100 ? $"\nO livro está {l.PctRevisado}% revisado: novos termos poderão ser pagos depois como complemento." : ""),
                500);
            TextBox obs = form.Texto("Observação (opcional)");
            // Cancelling returns with nothing recorded; the confirm button shows the amount.
            if (!await form.Mostrar(_janela, "Pagar " + M(valor), false, "Cancelar")) return;

            // The book is paid as a one-book batch; the returned id is passed on so the receipt
            // can be offered for it.
            int id = Local.PagarLote(r, new[] { l.Id }, false, (obs.Text ?? "").Trim());
            Aplicado(null);
            await OferecerComprovanteAsync(id, r.Nome);
        }

        async Task DesfazerLivroAsync(RevisorPainel r, LivroDoRevisor l)
        {
            // Only this book's payment goes back to pending; the batch and any issued receipt
            // stay.
            if (!await Dialogo.Confirmar(_janela, "Desfazer pagamento",
                $"{l.Titulo} de {r.Nome}: {l.TermosPagos} termo(s) pagos ({M(l.ValorPago)}) voltam a ficar pendentes.\n\nO lote e o comprovante já emitidos não são apagados.",
                "Desfazer", "Cancelar", true)) return;
            Local.DesfazerPagamento(l.Id, r.Id, l.Titulo);
            Aplicado("Pagamento desfeito.");
        }

        /// <summary>
        /// Tells the user the payment is registered and lets them generate its receipt.
        /// </summary>
        async Task OferecerComprovanteAsync(int loteId, string nome)
        {
            // Zero means no batch id came back, so no dialog is shown.
            if (loteId == 0) return;
            // Once the queue is sent and fetched again, the batch is held under its real id.
            LotePagamento lote = _lotes.FirstOrDefault(l => l.Id == loteId || l.Id == Local.IdReal(loteId));
            // The count and total line is added only when the batch is found in _lotes.
            int escolha = await Dialogo.Escolher(_janela, "Pagamento registrado", nome + (lote != null ? $"\n{N(lote.QtdTermos)} termo(s) em {N(lote.QtdLivros)} livro(s) · {M(lote.ValorTotal)}" : "") + "\nJá vale aqui; o envio ao Vênus segue pela fila em segundo plano.", "sucesso",
                ("Fechar", null), ("Gerar comprovante", "primario"));
            // Choice 1 is the second button, "Gerar comprovante".
            if (escolha == 1) await ComprovanteAsync(loteId);
        }

        /// <summary>
        /// Generates the batch receipt PDF, preferring the server copy by real id and falling back
        /// to the locally recorded batch when there is no connection.
        /// </summary>
        Task ComprovanteAsync(int loteId)
        {
            // A real id of zero or less skips the server request, and the file title uses 0.
            int real = Local.IdReal(loteId);
            LotePagamento lote = _lotes.FirstOrDefault(l => l.Id == loteId);
            CartorioRelatorio cartorio = new(CartorioNome, Ctx.Config.CartorioAtual?.Cns ?? "");
            return Arquivos.GerarAsync(_janela, $"Comprovante lote {(real > 0 ? real : 0)}", async () =>
            {
                if (real > 0)
                {
                    // Only no-connection errors with a local batch available are swallowed; any
                    // other error propagates to the generator.
                    try
                    {
                        return RelatoriosPainel.Comprovante(await Api.ComprovanteAsync(real, default), Emissor, Arquivos.Logo());
                    }
                    catch (ErroApi e) when (e.SemConexao && lote != null)
                    {
                        // sem conexão: usa o lote registrado aqui
                    }
                }
                // Without a local batch there is nothing to fall back on, so the generation fails
                // with this error.
                if (lote == null) throw new ErroApi("lote", "Lote não encontrado.", 0);
                return RelatoriosPainel.Comprovante(AplicadorPainel.ComprovanteLocal(lote, cartorio), Emissor, Arquivos.Logo());
            }, "pdf");
        }

        /// <summary>
        /// Builds a reviewer's statement PDF from that reviewer's batches and withdrawal requests.
        /// </summary>
        Task ExtratoAsync(RevisorPainel r)
        {
            // Prices and filtered lists are captured now, so the delegate works from these copies.
            PrecosPainel precos = Precos;
            List<LotePagamento> lotes = _lotes.Where(l => l.UserId == r.Id).ToList();
            List<SolicitacaoSaque> saques = _saques.Where(s => s.UserId == r.Id).ToList();
            return Arquivos.GerarAsync(_janela, "Extrato " + r.Nome,
                () => Task.FromResult(RelatoriosPainel.ExtratoRevisor(r, precos, lotes, saques, CartorioNome, Emissor, Arquivos.Logo())), "pdf");
        }

        /// <summary>
        /// Deletes only the batch record after confirmation; book payments remain in effect.
        /// </summary>
        async Task ExcluirLoteAsync(LotePagamento l)
        {
            if (!await Dialogo.Confirmar(_janela, $"Excluir o lote nº {l.Id}",
                l.UserNome + " · " + M(l.ValorTotal) + "\n\nApaga só o registro do lote (e o comprovante). Os pagamentos dos livros continuam valendo; para desfazê-los use \"Desfazer\" no livro, na aba Revisores.",
                "Excluir", "Cancelar", true)) return;
            Local.ExcluirLote(l.Id);
            Aplicado("Lote excluído.");
        }

        /// <summary>
        /// Returns the cached books and assignments, or, when they have not arrived yet, warns,
        /// requests a sync and returns null, which callers must treat as "stop".
        /// </summary>
        async Task<LivrosEAtribuicoes> Livros()
        {
            if (_livros != null) return _livros;
            await Dialogo.Mensagem(_janela, "Livros ainda não sincronizados", "A lista de livros ainda não veio do Vênus. Assim que a sincronização terminar, dá para distribuir (inclusive sem conexão).", "aviso");
            Local.SincronizarAgora();
            return null;
        }

        /// <summary>Marque os livros que a pessoa revisa (aba Revisores). O que é desmarcado perde só esta atribuição: se já foi revisado e pago, a informação fica.</summary>
        async Task LivrosDoRevisorAsync(int userId, string nome)
        {
            LivrosEAtribuicoes dados = await Livros();
            if (dados == null) return;
            // The reviewer's current books, used both to pre-mark items and to detect changes
            // afterwards.
            HashSet<int> meus = dados.LivrosDe(userId).ToHashSet();
            // Marcados ficam lá em cima.
            List<JanelaSelecao.Item> itens = dados.Livros.Select(l =>
            {
                // Other reviewers of the book by name; an id missing from Revisores shows as
                // "#id".
                List<string> outros = dados.RevisoresDo(l.Id).Where(u => u != userId)
                    .Select(u => dados.Revisores.FirstOrDefault(x => x.Id == u)?.Nome ?? $"#{u}").ToList();
                string texto = l.Titulo + (l.Ano.HasValue ? $" ({l.Ano})" : "");
                string detalhe = N(l.Revisados) + "/" + N(l.TotalTermos) + " revisados"
                    + (outros.Count > 0 ? " · também: " + string.Join(", ", outros) : " · sem outro revisor");
                return new JanelaSelecao.Item(l.Id, texto, detalhe, meus.Contains(l.Id));
            }).OrderByDescending(i => i.Marcado).ThenBy(i => i.Texto).ToList();

            List<int> escolhidos = await new JanelaSelecao("Livros de " + nome,
                "Marque os livros que esta pessoa revisa. Desmarcar tira a atribuição (o que já foi revisado e pago continua registrado).", itens, "Nada para escolher.").Escolher(_janela);
            // Null means the selection window was cancelled.
            if (escolhidos == null) return;
            HashSet<int> novos = escolhidos.ToHashSet();
            // Only books whose membership changed are written. Example: had {1, 2}, chose {2, 3},
            // so books 1 and 3 change.
            List<LivroCartorio> mudaram = dados.Livros.Where(l => meus.Contains(l.Id) != novos.Contains(l.Id)).ToList();
            if (mudaram.Count == 0) return;
            // Cada livro mantém os outros revisores: a pessoa só entra ou sai dele.
            foreach (LivroCartorio l in mudaram)
            {
                // The other reviewers are kept and this person is added back only if still chosen.
                List<int> outros = dados.RevisoresDo(l.Id).Where(u => u != userId).ToList();
                if (novos.Contains(l.Id)) outros.Add(userId);
                Local.AtribuirRevisores(l.Id, outros, l.Titulo);
            }
            Aplicado($"{mudaram.Count} livro(s) atualizados.");
        }

        /// <summary>
        /// Edits the full reviewer set of one book from the cached assignments.
        /// </summary>
        async Task RevisoresDoLivroAsync(LivroCartorio l)
        {
            LivrosEAtribuicoes dados = _livros;
            HashSet<int> atuais = dados.RevisoresDo(l.Id).ToHashSet();
            // Books per reviewer, shown in each option's detail line.
            Dictionary<int, int> carga = dados.Revisores.ToDictionary(u => u.Id, u => dados.LivrosDe(u.Id).Count);
            IEnumerable<JanelaSelecao.Item> itens = dados.Revisores.OrderBy(u => u.Nome)
                .Select(u => new JanelaSelecao.Item(u.Id, u.Nome, $"{Nucleo.Papeis.Nome(u.Role)} · {carga[u.Id]} livro(s) atribuídos · {u.Email}", atuais.Contains(u.Id)));

            List<int> escolhidos = await new JanelaSelecao("Revisores de " + l.Titulo, "Quem pode revisar este livro.", itens, "Nenhum revisor cadastrado no cartório.").Escolher(_janela);
            // An unchanged set writes nothing.
            if (escolhidos == null || escolhidos.ToHashSet().SetEquals(atuais)) return;
            Local.AtribuirRevisores(l.Id, escolhidos, l.Titulo);
            // Refreshes just this book's row when possible.
            AplicadoLivros(new[] { l.Id }, "Revisores atualizados.");
        }

        /// <summary>
        /// Adds or removes one chosen reviewer on every marked book, keeping the others.
        /// </summary>
        async Task AtribuirEmMassaAsync(List<int> livros, bool atribuir)
        {
            LivrosEAtribuicoes dados = _livros;
            // Nothing happens without synced data or marked books.
            if (dados == null || livros.Count == 0) return;
            List<UsuarioPainel> pessoas = dados.Revisores.OrderBy(p => p.Nome).ToList();
            if (pessoas.Count == 0)
            {
                await Dialogo.Mensagem(_janela, "Sem revisores", "Não há revisores cadastrados neste cartório.", "info");
                return;
            }
            Formulario form = new(atribuir ? "Atribuir livros" : "Remover revisor",
                $"{livros.Count} livro(s) marcado(s). " + (atribuir ? "Os revisores atuais continuam." : "Só tira a pessoa escolhida."), 440);
            // Options follow the pessoas order, so the selected index maps back to pessoas.
            ComboBox quem = form.Opcoes("Revisor", pessoas.Select(p => p.Nome + " (" + Nucleo.Papeis.Nome(p.Role) + ")"), 0);
            if (!await form.Mostrar(_janela, atribuir ? "Atribuir" : "Remover", !atribuir, "Cancelar")) return;

            // Math.Max turns a missing selection (-1) into the first person.
            int escolhido = pessoas[Math.Max(0, quem.SelectedIndex)].Id;
            List<int> mudaram = new();
            foreach (int id in livros)
            {
                List<int> atuais = dados.RevisoresDo(id);
                // Books already in the wanted state are skipped. Example: assigning someone
                // already on a book, or removing someone not on it, changes nothing.
                if (atribuir == atuais.Contains(escolhido)) continue;
                List<int> revisores = atuais.Where(x => x != escolhido).ToList();
                if (atribuir) revisores.Add(escolhido);
                // Falls back to "livro {id}" when the book is not in the cached list.
                Local.AtribuirRevisores(id, revisores, dados.Livros.FirstOrDefault(l => l.Id == id)?.Titulo ?? $"livro {id}");
                mudaram.Add(id);
            }
            // Only changed books are refreshed; the count can be zero.
            AplicadoLivros(mudaram, $"{mudaram.Count} livro(s) atualizados.");
        }

        /// <summary>
        /// When the books tab is open and every id has a row updater, refreshes those rows in
        /// place; otherwise falls back to the full Aplicado refresh.
        /// </summary>
        void AplicadoLivros(IReadOnlyCollection<int> ids, string aviso)
        {
            if (_aba != "livros" || !ids.All(_linhasLivros.ContainsKey))
            {
                Aplicado(aviso);
                return;
            }
            foreach (int id in ids) _linhasLivros[id]();
            MontarAbas();
            // Recomputed after the rows change, alongside the tabs and status.
            _assinatura = Assinatura();
            AtualizarSituacao();
            Aviso(aviso);
        }

        /// <summary>
        /// Builds the Pix payment payload for a charge from the configured receiving data.
        /// </summary>
        string PayloadPix(Cobranca c)
        {
            DadosRecebimento recebimento = Ctx.Config.Recebimento;
            int real = Local.IdReal(c.Id);
            // The amount is rounded to two decimals; the reference is "COB" plus the real id, e.g.
            // 15 gives "COB15", or "COBNOVA" while the charge is still queued.
            return Pix.Payload(recebimento.ChavePix, recebimento.RazaoSocial, recebimento.CidadePix, Math.Round(c.ValorTotal, 2), real > 0 ? "COB" + real : "COBNOVA");
        }

        void MostrarPix(Cobranca c)
        {
            // The window label uses Numero, so a queued charge reads "cobrança (na fila)".
            new JanelaPix(PayloadPix(c), c.ValorTotal, Ctx.Config.Recebimento, "cobrança " + Numero(c.Id)).ShowDialog(_janela);
        }

        /// <summary>
        /// Formats an id for display, e.g. real id 15 gives "nº 15".
        /// </summary>
        string Numero(int id)
        {
            int real = Local.IdReal(id);
            return real <= 0 ? "(na fila)" : $"nº {real}";
        }
    }
}
