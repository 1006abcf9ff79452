/*
 * Keeps a local copy of the panel data fetched from the server for each account, plus a queue of
 * operator actions that are shown at once and sent later. Registrar adds each action to the queue,
 * applies it straight to the displayed EstadoPainel and wakes a background loop started by Abrir.
 * That loop sends the queued actions in order, refetches the data, and then pauses until its
 * interval ends or Acordar is called. Whenever the displayed state is rebuilt, it comes from the
 * stored server data parsed afresh, with every pending action replayed on top. Shared fields are
 * guarded by _trava. Data and queue are written to JSON files in a folder named after the usuario
 * and cartorio values, so Abrir must run before anything is saved or sent.
 */
namespace GalraRio.Nucleo;

using System.Globalization;
using System.Text.Json.Nodes;

/// <summary>Traz em segundo plano tudo o que o painel do robô exige do Vênus e o deixa guardado no computador, para todas as telas responderem na hora. O que a pessoa faz entra na fila e é <b>mostrado na hora</b>; este serviço trata de levar até ao Vênus.</summary>
public sealed class ServicoPainel {
   /// <summary>
   /// Pause used after a pass that sent at least one action, so the next queued actions follow
   /// quickly; Intervalo is the pause after any other pass.
   /// </summary>
   public TimeSpan EsperaAposEnviar { get; set; } = TimeSpan.FromSeconds(3);
   /// <summary>
   /// Sets the size of the semaphore in BuscarTudoAsync, which caps how many fetches run at once;
   /// with 0, no fetch would ever get a slot.
   /// </summary>
   public int MaxSimultaneos { get; set; } = 3;
   public TimeSpan Intervalo { get; set; } = TimeSpan.FromSeconds(90);
   public TimeSpan EsperaSemConexao { get; set; } = TimeSpan.FromSeconds(20);

   /// <summary>
   /// Both factories are called on each use, so the client and the account in force are taken at
   /// call time, not at construction.
   /// </summary>
   private readonly Func<ApiVenus> _api;
   private readonly Func<(int usuario, int cartorio, string nome)> _conta;
   /// <summary>
   /// Account whose files and loop are open; ArqDados and ArqFila are built from it, so Abrir sets
   /// it before reading either file.
   /// </summary>
   private (int usuario, int cartorio) _aberto;
   /// <summary>
   /// Source that cancels the running loop; a non-null value means a loop was started and not
   /// stopped, which is what Aberto reports.
   /// </summary>
   private CancellationTokenSource? _laco;

   /// <summary>
   /// Guards the shared data, queue, state and status fields; file writes and event calls are kept
   /// outside it.
   /// </summary>
   private readonly object _trava = new();
   /// <summary>
   /// Raw JSON last received for each part. Abrir replaces it with a new object, so background
   /// fetches can detect a switch of account by comparing references.
   /// </summary>
   private DadosPainelLocal _dados = new();
   private FilaPainelLocal _fila = new();
   /// <summary>
   /// Parsed state read by the screens; ReconstruirSobTrava swaps it whole, while Registrar edits
   /// the current one in place.
   /// </summary>
   private EstadoPainel _estado = new();
   private bool _sincronizando;
   private bool _semConexao;
   private string? _mensagem;
   /// <summary>
   /// Non-null after the server refused the token or the permission; SincronizarAgora then restarts
   /// the loop instead of only waking it.
   /// </summary>
   private string? _bloqueio;
   private volatile bool _visivel;
   /// <summary>
   /// Making the panel visible wakes the loop at once, so it skips the rest of its pause.
   /// </summary>
   public bool Visivel { get => _visivel; set { _visivel = value; if (value) Acordar(); } }
   private DateTime _ultimaBusca = DateTime.MinValue;
   private DateTime _buscarApos = DateTime.MinValue;
   private bool _buscarDados = true;
   /// <summary>
   /// Completed to cut the loop's pause short. Asynchronous continuations keep the loop from
   /// resuming inline inside Acordar's lock. The loop replaces this source after each wake-up, so
   /// calls made before then share one signal.
   /// </summary>
   private TaskCompletionSource _acordar = new(TaskCreationOptions.RunContinuationsAsynchronously);

   /// <summary>Algo mudou — a tela que estiver aberta deve redesenhar.</summary>
   public event Action? Mudou;
   /// <summary>O Vênus recusou uma ação que foi para a fila.</summary>
   public event Action<OperacaoPainel>? Recusada;

   public ServicoPainel(Func<ApiVenus> api, Func<(int usuario, int cartorio, string nome)> conta) { _api = api; _conta = conta; }

   /// <summary>
   /// A new wrapper is built on each access, around the client factory and a lambda that reads the
   /// current cartorio.
   /// </summary>
   public ApiPainel Api => new(_api, () => _conta().cartorio);
   /// <summary>
   /// The reference returned is replaced by the next rebuild, while Registrar edits the current one
   /// in place.
   /// </summary>
   public EstadoPainel Estado { get { lock (_trava) return _estado; } }
   /// <summary>
   /// Snapshot taken under a single lock, so the counts, flags and messages agree with one another.
   /// </summary>
   public SituacaoPainel Situacao { get { lock (_trava) return new(_sincronizando, _dados.SincronizadoEm, _fila.Pendentes.Count, _fila.Recusadas.Count, _semConexao, _mensagem, _bloqueio); } }
   /// <summary>
   /// Returns copies, so callers can enumerate while the loop changes the queue.
   /// </summary>
   public IReadOnlyList<OperacaoPainel> Pendentes { get { lock (_trava) return _fila.Pendentes.ToList(); } }
   public IReadOnlyList<OperacaoPainel> Recusadas { get { lock (_trava) return _fila.Recusadas.ToList(); } }

   /// <summary>Apaga o aviso do que o Vênus não aceitou — o operador já o viu.</summary>
   public void LimparRecusadas() { lock (_trava) _fila.Recusadas.Clear(); GravarFila(); Avisar(); }

   /// <summary>O número do Vênus que corresponde a um número provisório — para quem precisa do que se criou depois de a fila ter sido enviada (por exemplo o prazo de assinatura, que o servidor só conta na abertura da atribuição).</summary>
   public int IdReal(int id) { lock (_trava) return id < 0 && _fila.Mapa.TryGetValue(id, out var r) ? r : id; }

   /// <summary>
   /// Each usuario and cartorio pair gets its own folder under painel; for example, user 7 of
   /// cartorio 2 uses painel/7_2.
   /// </summary>
   string Pasta(int usuario, int cartorio) => Pastas.Criar(Path.Combine(Pastas.Raiz, "painel", $"{usuario}_{cartorio}"));
   string ArqDados => Path.Combine(Pasta(_aberto.usuario, _aberto.cartorio), "dados.json");
   string ArqFila => Path.Combine(Pasta(_aberto.usuario, _aberto.cartorio), "fila.json");

   /// <summary>
   /// The data is serialized under the lock, as the fetches change it in parallel. Only the file
   /// write happens outside the lock.
   /// </summary>
   void GravarDados() { string? txt; lock (_trava) txt = System.Text.Json.JsonSerializer.Serialize(_dados, ArquivoSeguro.Json); try { ArquivoSeguro.GravarTexto(ArqDados, txt!); } catch (Exception ex) { Log.Escrever("painel", "gravar dados: " + ex.Message); } }
   /// <summary>
   /// Follows the same pattern as GravarDados, for the queue. A failed write is logged and the
   /// queue in memory is kept, so it is saved again on the next change.
   /// </summary>
   void GravarFila() { string? txt;lock (_trava) txt = System.Text.Json.JsonSerializer.Serialize(_fila, ArquivoSeguro.Json); try { ArquivoSeguro.GravarTexto(ArqFila, txt!); } catch (Exception ex) { Log.Escrever("painel", "gravar fila: " + ex.Message); } }

   /// <summary>
   /// Opens the panel for the account given by _conta, and does nothing while either id is zero or
   /// negative.
   /// </summary>
   public void Abrir() {
      var (usuario, cartorio, _) = _conta();
      if (usuario <= 0 || cartorio <= 0) return;
      // Same account with a live loop: only a fresh sync is triggered, and the loaded data and
      // queue are kept.
      if (_laco is not null && (_aberto.usuario == usuario && _aberto.cartorio == cartorio)) { SincronizarAgora(); return; }
      // Stops the previous loop first, so its late results are dropped by the token and _dados
      // reference checks.
      Parar();
      lock (_trava) {
         _aberto = (usuario, cartorio);
         // A null from LerJson gives empty data and an empty queue, so the account starts from
         // nothing.
         _dados = ArquivoSeguro.LerJson<DadosPainelLocal>(ArqDados) ?? new();
         _fila = ArquivoSeguro.LerJson<FilaPainelLocal>(ArqFila) ?? new();
         _semConexao = false; _mensagem = null; _bloqueio = null;
      }
      // Builds the displayed state from the loaded data with the saved queue replayed, before the
      // loop fetches anything.
      Reconstruir();
      _buscarDados = true;
      _laco = new CancellationTokenSource();
      var ct = _laco.Token;
      // The token is captured, so this loop ends on its own cancellation even after _laco points
      // to a newer source.
      _ = Task.Run(() => Laco(ct));
      Avisar();
   }

   /// <summary>
   /// Cancelling ends the loop's delay, and Acordar also completes its wake-up signal, so the loop
   /// returns without waiting.
   /// </summary>
   public void Parar() { _laco?.Cancel(); _laco = null; Acordar(); }
   public bool Aberto => _laco is not null;

   /// <summary>Traz do Vênus de novo, sem esperar pelo intervalo.</summary>
   public void SincronizarAgora() { _buscarDados = true; _buscarApos = DateTime.MinValue; bool travado; lock (_trava) { _semConexao = false; travado = _bloqueio is not null; } if (travado) { Parar(); Abrir(); return; } Acordar(); }

   /// <summary>
   /// Completing a source that is already completed does nothing, so repeated calls made before the
   /// loop resets it count as one.
   /// </summary>
   void Acordar() { lock (_trava) _acordar.TrySetResult(); }

   /// <summary>
   /// Exceptions from handlers are logged, so an error in a screen does not interrupt sending or
   /// fetching.
   /// </summary>
   void Avisar() { try { Mudou?.Invoke(); } catch (Exception ex) { Log.Escrever("painel", ex.ToString()); } }

   /// <summary>
   /// Runs until cancelled: each pass sends the queue, fetches the data when asked, and then
   /// pauses. An exception that escapes a pass, such as a refused token or a cancellation, ends the
   /// loop silently, and only Abrir starts a new one.
   /// </summary>
   async Task Laco(CancellationToken ct)
   {
      try
      {
         while (!ct.IsCancellationRequested)
         {
            bool foiLote = await EnviarFilaAsync(ct).ConfigureAwait(false);

            if (_buscarDados) await BuscarTudoAsync(ct).ConfigureAwait(false);

            // For example, a pass that sent one action waits 3 s, and a pass that sent nothing
            // waits 90 s, unless woken earlier.
            var espera = foiLote ? EsperaAposEnviar : Intervalo;
            // Read before waiting, so a wake-up during the wait completes the exact source being
            // awaited.
            var acordou = _acordar;

            // Cancelling completes the delay task as cancelled. WhenAny returns that task without
            // throwing, and the while condition then ends the loop.
            var desperta = await Task.WhenAny(Task.Delay(espera, ct), acordou.Task).ConfigureAwait(false);
            // Woken by the timer: the signal is still pending and is reused as it is.
            if (desperta != acordou.Task) continue;

            // Replaced only after it fired, so the next Acordar interrupts the next pause again.
            _acordar = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
         }
      } catch { }
   }

   /// <summary>Manda cada ação guardada ao Vênus, na ordem em que foi feita. Se não há conexão, para sem apagar nada.</summary>
   async Task<bool> EnviarFilaAsync(CancellationToken ct) {
      bool enviou = false;
      // Works from the head of the queue: each action stays first until it succeeds or is refused,
      // which keeps the actions in the order they were made.
      while (!ct.IsCancellationRequested) {
         OperacaoPainel? op;
         // Peeked rather than removed, so a lost connection mid-send leaves the action queued and
         // saved.
         lock (_trava) op = _fila.Pendentes.FirstOrDefault();
         if (op is null) break;
         Definir(true, "Enviando: " + op.Descricao);
         try {
            var novoId = await ExecutarAsync(op, ct).ConfigureAwait(false);
            // A creation's provisional id is mapped to the server's new id, for example -1 to 57,
            // so later actions naming -1 reach 57 through Resolver.
            lock (_trava) { if (op.IdProvisorio is int prov && novoId > 0) _fila.Mapa[prov] = novoId; _fila.Pendentes.Remove(op); _semConexao = false; }
            enviou = true;
            GravarFila();
            Avisar();
         } catch (ErroApi ex) when (ex.SemConexao) {
            // Counts the failed attempt and leaves the action at the head; the rest of the queue
            // waits for the next pass.
            lock (_trava) { _semConexao = true; op.Tentativas++; }
            Definir(false, "Sem conexão com o Vênus — as ações ficam guardadas e vão depois.");
            GravarFila();
            return enviou;
         } catch (ErroApi ex) when (ex.Codigo == "token_invalido") {
            // The loop ends here; the block makes the next sync or opening start it again.
            lock (_trava) _bloqueio = ex.Codigo;
            Definir(false, ex.Message);
            // Rethrown so the loop's catch ends the loop; _bloqueio stays set until
            // SincronizarAgora or Abrir reopens the panel.
            throw;
         } catch (Exception ex) when (ex is not OperationCanceledException) {
            lock (_trava) {
               _fila.Pendentes.Remove(op);
               op.Erro = ex.Message; op.FalhouEm = DateTime.Now;
               _fila.Recusadas.Add(op);
               // Keeps the 50 most recent refusals and drops the oldest.
               if (_fila.Recusadas.Count > 50) _fila.Recusadas.RemoveAt(0);
               // Queued actions whose id is the refused creation's provisional id can never be
               // resolved, so they are refused along with it. For example, refusing payment -2
               // also refuses excluir_lote -2.
               if (op.IdProvisorio is int id) foreach (var d in _fila.Pendentes.Where(o => Refere(o, id)).ToList()) { _fila.Pendentes.Remove(d); d.Erro = "Dependia de: " + op.Descricao; _fila.Recusadas.Add(d); }
            }
            GravarFila();
            // The refused action was already shown on screen, so the state is rebuilt without it.
            Reconstruir();
            // Triggers a refetch, so the screens show what the server actually holds.
            _buscarDados = true;
            // Errors from Recusada handlers are ignored, so the queue keeps moving.
            try { Recusada?.Invoke(op); } catch { }
            Avisar();
         }
      }
      // Clears the sending message once the queue is empty or the loop is cancelled.
      Definir(false, null);
      return enviou;
   }

   /// <summary>
   /// Matches queued actions by their id field only.
   /// </summary>
   static bool Refere(OperacaoPainel o, int id) => Json.Int(o.Dados, "id", 0) == id;

   void Definir(bool sincronizando, string? mensagem) { lock (_trava) { _sincronizando = sincronizando; _mensagem = mensagem; } Avisar(); }

   /// <summary>O id que vale no Vênus: se foi criado na fila, é o da criação.</summary>
   int Resolver(JsonObject d, string chave = "id") => IdReal(Json.Int(d, chave, 0));

   /// <summary>
   /// Maps each action type to one server call. Creations return the new server id and other
   /// actions return 0; EnviarFilaAsync records a mapping only for ids above 0.
   /// </summary>
   async Task<int> ExecutarAsync(OperacaoPainel op, CancellationToken ct) {
      var api = Api; var d = op.Dados;
      switch (op.Tipo) {
         case "revisores_livro":
            await api.SalvarRevisoresDoLivroAsync(Json.Int(d, "livro_id", 0), Ids(d["user_ids"]), ct).ConfigureAwait(false);
            return 0;
         case "pagar_lote":
            return await api.PagarLoteAsync(Json.Int(d, "user_id", 0), Ids(d["livros"]).Select(l => (l, (int?)null)), JsonPainel.Bool(d, "incluir_ri"), Json.Str(d, "observacao", ""), ct).ConfigureAwait(false);
         case "desfazer_pagamento":
            await api.DesfazerPagamentoAsync(Json.Int(d, "livro_id", 0), Json.Int(d, "user_id", 0), ct).ConfigureAwait(false);
            return 0;
         case "excluir_lote":
            // A target whose id is still negative after resolving was never created on the server,
            // so this deletion succeeds without a call.
            if (Resolver(d) < 0) return 0;
            await api.ExcluirLoteAsync(Resolver(d), ct).ConfigureAwait(false);
            return 0;
         case "precos":
            await api.SalvarPrecosAsync(PrecosPainel.De(d["precos"]), ct).ConfigureAwait(false);
            return 0;
         case "despesa_criar":
            return await api.CriarDespesaAsync(Json.Str(d, "categoria", ""), Json.Str(d, "descricao", ""), JsonPainel.Dec(d, "valor"), ct).ConfigureAwait(false);
         case "despesa_excluir":
            if (Resolver(d) < 0) return 0;
            await api.ExcluirDespesaAsync(Resolver(d), ct).ConfigureAwait(false);
            return 0;
         case "cobranca_criar":
            return await api.CriarCobrancaAsync(Json.Int(d, "termos", 0), JsonPainel.Dec(d, "valor_por_termo"), Json.Int(d, "ri_matriculas", 0), JsonPainel.Dec(d, "ri_valor"), Json.Str(d, "forma", "pix"), JsonPainel.Dec(d, "despesas"), Json.Str(d, "observacao", ""), ct).ConfigureAwait(false);
         case "cobranca_acao":
            // Unlike the deletions, an action on a cobrança not yet created throws, so it moves to
            // the refused list.
            if (Resolver(d) < 0) throw new ErroApi("dependencia", "A cobrança ainda não foi criada no Vênus.", 0);
            await api.CobrancaAcaoAsync(Resolver(d), Json.Str(d, "acao", ""), Json.Str(d, "observacao", ""), ct).ConfigureAwait(false);
            return 0;
         case "cobranca_despesas":
            if (Resolver(d) < 0) throw new ErroApi("dependencia", "A cobrança ainda não foi criada no Vênus.", 0);
            await api.AtualizarDespesasCobrancaAsync(Resolver(d), JsonPainel.Dec(d, "valor"), ct).ConfigureAwait(false);
            return 0;
         case "saque_aprovar":
            return await api.AprovarSaqueAsync(Json.Int(d, "id", 0), Json.Str(d, "observacao", ""), ct).ConfigureAwait(false);
         case "saque_rejeitar":
            await api.RejeitarSaqueAsync(Json.Int(d, "id", 0), Json.Str(d, "motivo", ""), ct).ConfigureAwait(false);
            return 0;
         case "voz_ativar":
            await api.AtivarVozAsync(JsonPainel.Bool(d, "ativo"), ct).ConfigureAwait(false);
            return 0;
         case "voz_enviar":
            await api.EnviarMensagemVozAsync(Json.Str(d, "mensagem", ""), Json.Str(d, "voz", ""), Json.IntOuNull(d, "user_id"), ct).ConfigureAwait(false);
            return 0;
         default:
            // An unknown type is not a connection error, so the action is refused instead of
            // retried.
            throw new ErroApi("acao_desconhecida", "Ação desconhecida: " + op.Tipo, 0);
      }
   }

   /// <summary>
   /// Drops entries that are null, not integers, or 0; for example, [3, "x", null, 0, 5] gives [3,
   /// 5]. A missing or non-array node gives an empty list.
   /// </summary>
   static List<int> Ids(JsonNode? n) => (n as JsonArray)?.Select(x => int.TryParse(x?.ToString(), out var v) ? v : 0).Where(v => v != 0).ToList() ?? new List<int>();

   /// <summary>
   /// Fetches all parts in parallel, at most MaxSimultaneos at a time, and sums up the failures in
   /// one status message.
   /// </summary>
   async Task BuscarTudoAsync(CancellationToken ct) {
      Definir(true, "Buscando os dados do Vênus…");
      var a = Api;
      var erros = new List<string>();
      var semConexao = false;
      string? semPermissao = null;
      // Disposed after WhenAll, once every part has released its slot.
      using var vagas = new SemaphoreSlim(MaxSimultaneos);

      // Wraps one fetch. Failures are sorted into no connection, no permission, or other, under a
      // lock because the parts run in parallel. Only cancellation escapes, so one failed part does
      // not stop the others.
      async Task Parte(string nome, Func<Task> buscar) {
         await vagas.WaitAsync(ct).ConfigureAwait(false);
         try { await buscar().ConfigureAwait(false); }
         catch (ErroApi ex) when (ex.SemConexao) { lock (erros) { semConexao = true; erros.Add(nome); } }
         catch (ErroApi ex) when (ex.Codigo == "sem_permissao") { lock (erros) { semPermissao = ex.Message; erros.Add(nome); } }
         catch (Exception ex) when (ex is not OperationCanceledException) { lock (erros) erros.Add(nome + ": " + ex.Message); }
         finally { vagas.Release(); }
      }

      // Each part is stored and shown as soon as it arrives, without waiting for the slower ones.
      // A part arriving after the loop was stopped (another account opened) is dropped.
      void Guardar(Action<DadosPainelLocal> f) { lock (_trava) { if (ct.IsCancellationRequested) return; f(_dados); } Reconstruir(); Avisar(); }

      // Seven fixed parts; the cobranças part with empty dates is stored under key "", the
      // financial data for the whole range.
      var tarefas = new List<Task> {
         Parte("painel", async () => { var v = await a.BrutoAsync("painel", "", ct).ConfigureAwait(false); Guardar(d => d.Painel = v); }),
         Parte("livros", async () => { var v = await a.BrutoAsync("app", "acao=livros", ct).ConfigureAwait(false); Guardar(d => d.Livros = v); }),
         Parte("cobranças", async () => { var v = await a.BrutoAsync("cobrancas", "data_ini=&data_fim=", ct).ConfigureAwait(false); Guardar(d => d.Financeiro[""] = v); }),
         Parte("pagamentos", async () => { var v = await a.BrutoAsync("lotes", "", ct).ConfigureAwait(false); Guardar(d => d.Lotes = v); }),
         Parte("saques", async () => { var v = await a.BrutoAsync("saques", "", ct).ConfigureAwait(false); Guardar(d => d.Saques = v); }),
         Parte("despesas", async () => { var v = await a.BrutoAsync("despesas", "", ct).ConfigureAwait(false); Guardar(d => d.Despesas = v); }),
         Parte("avisos por voz", async () => {
            var ativa = await a.VozAtivadaAsync(ct).ConfigureAwait(false);
            List<(string, string)> vozes;
            // If listing the voices fails, the part continues with an empty list; if reading
            // whether voice is active fails, the whole part fails.
            try { vozes = await a.VozesAsync(ct).ConfigureAwait(false); } catch (ErroApi) { vozes = new(); }
            Guardar(d => { d.Voz = ativa; d.Vozes = vozes.Select(v => new[] { v.Item1, v.Item2 }).ToList(); });
         }),
      };
      List<string> periodos;
      // Every cached period is refreshed too; the keys are copied first because Guardar writes to
      // the same dictionary.
      lock (_trava) periodos = _dados.Financeiro.Keys.Where(k => k.Length > 0).ToList();
      foreach (var p in periodos) {
         var (ini, fim) = Periodo(p);
         tarefas.Add(Parte("cobranças do período", async () => { var v = await a.BrutoAsync("cobrancas", $"data_ini={ini:yyyy-MM-dd}&data_fim={fim:yyyy-MM-dd}", ct).ConfigureAwait(false); Guardar(d => d.Financeiro[p] = v); }));
      }
      // Parts throw only on cancellation, which ends this pass and, through the loop's catch, the
      // loop itself.
      await Task.WhenAll(tarefas).ConfigureAwait(false);
      lock (_trava) {
         // The sync time advances only when every part arrived, so the screen keeps showing the
         // time of the last complete sync.
         if (erros.Count == 0) _dados.SincronizadoEm = DateTime.Now;
         _semConexao = semConexao;
         // A refusal for lack of permission blocks the panel (the screen shows "Acesso restrito").
         _bloqueio = semPermissao is null ? null : "sem_permissao";
      }
      _ultimaBusca = DateTime.Now;
      GravarDados();
      // Message priority is the permission refusal first, then no connection, then the list of
      // failed parts; for example, two parts failing with other errors show both, joined by "; ".
      Definir(false, semPermissao ?? (erros.Count == 0 ? null : semConexao ? "Sem conexão com o Vênus — mostrando os dados guardados." : "Parte dos dados não veio: " + string.Join("; ", erros)));
   }

   /// <summary>
   /// Key for a period: both dates as yyyy-MM-dd joined by an underscore, or "" for the whole range
   /// when either date is missing. Periodo reads the key back.
   /// </summary>
   public static string ChavePeriodo(DateTime? ini, DateTime? fim) => ini is null || fim is null ? "" : $"{ini:yyyy-MM-dd}_{fim:yyyy-MM-dd}";

   /// <summary>
   /// Expects a key made by ChavePeriodo with both dates; callers filter out the "" key before
   /// calling this.
   /// </summary>
   static (DateTime ini, DateTime fim) Periodo(string chave) {
      var partes = chave.Split('_');
      return (DateTime.ParseExact(partes[0], "yyyy-MM-dd", CultureInfo.InvariantCulture), DateTime.ParseExact(partes[1], "yyyy-MM-dd", CultureInfo.InvariantCulture));
   }

   /// <summary>
   /// Answers at once from what is stored: the exact period if cached, otherwise the general data
   /// narrowed to the period, otherwise null.
   /// </summary>
   public DadosFinanceiro? Financeiro(DateTime? ini, DateTime? fim) {
      var chave = ChavePeriodo(ini, fim);
      DadosFinanceiro? f;
      bool guardado;
      lock (_trava) {
         guardado = _estado.FinanceiroPorPeriodo.TryGetValue(chave, out f);
         if (!guardado && _estado.Financeiro is not null) f = _estado.Financeiro.Periodo(ini, fim);
      }
      // A period not yet cached is fetched in the background, but only while the loop runs. The
      // result arrives through Mudou, and later syncs keep it current, because BuscarTudoAsync
      // refreshes every cached period.
      if (!guardado && chave.Length > 0 && _laco is not null)
         _ = Task.Run(async () => {
            try {
               DadosPainelLocal dados; lock (_trava) dados = _dados;
               // Uses no cancellation token, so Parar does not stop this request; only the
               // reference check below keeps it out of another account's data.
               var v = await Api.BrutoAsync("cobrancas", $"data_ini={ini:yyyy-MM-dd}&data_fim={fim:yyyy-MM-dd}", CancellationToken.None).ConfigureAwait(false);
               // Dropped when another account's data was opened meanwhile.
               lock (_trava) { if (dados != _dados) return; _dados.Financeiro[chave] = v; }
               Reconstruir();
               GravarDados();
               Avisar();
            } catch (Exception ex) { Log.Escrever("painel", "financeiro do período: " + ex.Message); }
         });
      return f;
   }

   /// <summary>
   /// Reads only the cache and makes no request; returns null when ProdutividadeAsync never fetched
   /// the period.
   /// </summary>
   public DadosProdutividade? ProdutividadeGuardada(DateTime ini, DateTime fim) {
      lock (_trava) return _dados.Produtividade.TryGetValue(ChavePeriodo(ini, fim), out var j) ? DadosProdutividade.De(j) : null;
   }

   /// <summary>
   /// Always asks the server, then caches the raw answer under the period key.
   /// </summary>
   public async Task<DadosProdutividade> ProdutividadeAsync(DateTime ini, DateTime fim, CancellationToken ct = default) {
      DadosPainelLocal dados; lock (_trava) dados = _dados;
      var v = await Api.BrutoAsync("app", $"acao=produtividade&data_ini={ini:yyyy-MM-dd}&data_fim={fim:yyyy-MM-dd}", ct).ConfigureAwait(false);
      lock (_trava) {
         // Kept only in the data it was asked for, not in another account's opened meanwhile.
         if (dados != _dados) return DadosProdutividade.De(v);
         // When a seventh period is added, the first keys in enumeration order are removed until
         // six remain.
         _dados.Produtividade[ChavePeriodo(ini, fim)] = v;
         while (_dados.Produtividade.Count > 6) _dados.Produtividade.Remove(_dados.Produtividade.Keys.First());
      }
      GravarDados();
      return DadosProdutividade.De(v);
   }

   /// <summary>
   /// Reads the account name that AplicadorPainel receives, then rebuilds under the lock.
   /// </summary>
   void Reconstruir() { var nome = _conta().nome; lock (_trava) ReconstruirSobTrava(nome); }

   /// <summary>
   /// Builds a fresh state from the stored JSON and replaces _estado only at the end; the caller
   /// must hold _trava.
   /// </summary>
   void ReconstruirSobTrava(string nome) {
      var dados = _dados;
      var pendentes = _fila.Pendentes.ToList();
      var e = new EstadoPainel();
      try {
         // Parsers receive deep clones, so the stored JSON written by GravarDados shares no nodes
         // with the objects built here.
         if (dados.Painel is not null) e.Painel = DadosPainel.De((JsonObject)dados.Painel.DeepClone());
         // Key "" becomes the general financial data, and every other key becomes a period entry.
         if (dados.Financeiro.TryGetValue("", out var geral)) e.Financeiro = DadosFinanceiro.De((JsonObject)geral.DeepClone());
         foreach (var (chave, valor) in dados.Financeiro.Where(x => x.Key.Length > 0)) e.FinanceiroPorPeriodo[chave] = DadosFinanceiro.De((JsonObject)valor.DeepClone());
         if (dados.Lotes is not null) e.Lotes = JsonPainel.Lista(dados.Lotes, "lotes").Select(LotePagamento.De).ToList();
         if (dados.Saques is not null) e.Saques = JsonPainel.Lista(dados.Saques, "solicitacoes").Select(SolicitacaoSaque.De).ToList();
         if (dados.Livros is not null) e.Livros = LivrosEAtribuicoes.De((JsonObject)dados.Livros.DeepClone());
         if (dados.Despesas is not null) e.Despesas = DadosDespesas.De((JsonObject)dados.Despesas.DeepClone());
         e.Voz = dados.Voz;
         // Voices are stored as pairs; entries of any other length are skipped.
         e.Vozes = dados.Vozes.Where(v => v.Length == 2).Select(v => (v[0], v[1])).ToList();
      } catch (Exception ex) { Log.Escrever("painel", "dados guardados: " + ex.Message); }
      // A parse error above leaves the later parts empty, but queued actions are still replayed.
      // Each replay failure is logged and skipped, so one action does not hide the others.
      foreach (var op in pendentes) {
         try { AplicadorPainel.Aplicar(e, op, nome); }
         catch (Exception ex) { Log.Escrever("painel", "aplicar " + op.Tipo + ": " + ex.Message); }
      }
      _estado = e;
   }

   /// <summary>
   /// Queues an action, shows it at once and wakes the loop. With criaAlgo set, the action gets a
   /// negative provisional id that stands for the item until the server returns the real one.
   /// </summary>
   public OperacaoPainel Registrar(string tipo, string descricao, JsonObject dados, bool criaAlgo = false) {
      var op = new OperacaoPainel { Tipo = tipo, Descricao = descricao, Dados = dados };
      lock (_trava) {
         // Takes the counter's value and then lowers it, so each creation gets a distinct id.
         if (criaAlgo) op.IdProvisorio = _fila.ProximoProvisorio--;
         if (op.IdProvisorio is int prov) dados["id_provisorio"] = prov;
         // The head may be in flight in EnviarFilaAsync, so the steps below never remove it.
         var emEnvio = _fila.Pendentes.FirstOrDefault();
         // A newer reviewer list for the same book replaces the older queued ones; for example,
         // three quick edits of book 12 leave one call.
         if (tipo == "revisores_livro")
            _fila.Pendentes.RemoveAll(o => o.Tipo == "revisores_livro" && Json.Int(o.Dados, "livro_id", 0) == Json.Int(dados, "livro_id", 0) && !ReferenceEquals(o, emEnvio));
         // Actions that delete: excluir_lote, despesa_excluir, and cobranca_acao when its acao is
         // excluir.
         var exclui = tipo is "excluir_lote" or "despesa_excluir" or "cobranca_acao";
         // Applies only to an item created in the queue whose creation has not been mapped to a
         // server id.
         if (exclui && Json.Int(dados, "id", 0) < 0 && !_fila.Mapa.ContainsKey(Json.Int(dados, "id", 0))) {
            if (tipo != "cobranca_acao" || Json.Str(dados, "acao", "") == "excluir") {
               var id = Json.Int(dados, "id", 0);
               var criacao = _fila.Pendentes.FirstOrDefault(o => o.IdProvisorio == id && !ReferenceEquals(o, emEnvio));
               // The creation has not reached the server, so dropping it together with every
               // action on its id cancels the item entirely, and nothing is sent.
               if (criacao is not null) {
                  _fila.Pendentes.Remove(criacao);
                  _fila.Pendentes.RemoveAll(o => Refere(o, id));
                  // Marks this deletion as not to be queued.
                  op = new OperacaoPainel { Tipo = "nada" };
               }
            }
         }
         if (op.Tipo != "nada") {
            _fila.Pendentes.Add(op);
            // Applied to the current state directly, avoiding a full rebuild in the usual case.
            AplicadorPainel.Aplicar(_estado, op, _conta().nome);
         }
      }
      // The cancelled creation was already applied to the state, so the state is rebuilt from the
      // data and the remaining queue.
      if (op.Tipo == "nada") Reconstruir();
      GravarFila();
      Avisar();
      Acordar();
      return op;
   }

   /// <summary>
   /// Duplicate reviewer ids are removed before queuing.
   /// </summary>
   public void AtribuirRevisores(int livroId, IEnumerable<int> userIds, string titulo) =>
      Registrar("revisores_livro", "revisores do " + titulo, new JsonObject { ["livro_id"] = livroId, ["user_ids"] = new JsonArray(userIds.Distinct().Select(u => (JsonNode?)u).ToArray()) });

   /// <summary>
   /// Returns the provisional id, negative until the action is sent; after the send, IdReal turns
   /// it into the server id.
   /// </summary>
   public int PagarLote(RevisorPainel r, IEnumerable<int> livros, bool incluirRi, string observacao) =>
      Registrar("pagar_lote", "pagamento de " + r.Nome, new JsonObject { ["user_id"] = r.Id, ["livros"] = new JsonArray(livros.Select(l => (JsonNode?)l).ToArray()), ["incluir_ri"] = incluirRi, ["observacao"] = observacao }, true).IdProvisorio!.Value;

   public void DesfazerPagamento(int livroId, int userId, string titulo) =>
      Registrar("desfazer_pagamento", "desfazer pagamento do " + titulo, new JsonObject { ["livro_id"] = livroId, ["user_id"] = userId });

   public void ExcluirLote(int id) => Registrar("excluir_lote", $"excluir o lote {id}", new JsonObject { ["id"] = id });

   public void SalvarPrecos(PrecosPainel p) => Registrar("precos", "valores por termo", new JsonObject { ["precos"] = p.ParaJson() });

   /// <summary>
   /// Gets a provisional id like the other creations, but does not return it.
   /// </summary>
   public void CriarDespesa(string categoria, string descricao, double valor) =>
      Registrar("despesa_criar", "despesa " + descricao, new JsonObject { ["categoria"] = categoria, ["descricao"] = descricao, ["valor"] = valor }, true);

   public void ExcluirDespesa(int id) => Registrar("despesa_excluir", "excluir despesa", new JsonObject { ["id"] = id });

   /// <summary>
   /// Returns the provisional id for later cobranca_acao or cobranca_despesas calls, which resolve
   /// it when sent.
   /// </summary>
   public int CriarCobranca(int termos, double valorPorTermo, int riMatriculas, double riValor, double riValorTotal, string forma, double despesas, string observacao) =>
      Registrar("cobranca_criar", $"cobrança de {termos} termo(s)", new JsonObject {
         ["termos"] = termos, ["valor_por_termo"] = valorPorTermo, ["ri_matriculas"] = riMatriculas, ["ri_valor"] = riValor,
         ["ri_valor_total"] = riValorTotal, ["forma"] = forma, ["despesas"] = despesas, ["observacao"] = observacao,
      }, true).IdProvisorio!.Value;

   public void CobrancaAcao(int id, string acao, string observacao = "") {
      // Any acao other than pagar or excluir is described as undoing a receipt.
      var descricao = acao switch { "pagar" => "recebimento da cobrança", "excluir" => "excluir cobrança", _ => "desfazer recebimento" };
      Registrar("cobranca_acao", descricao, new JsonObject { ["id"] = id, ["acao"] = acao, ["observacao"] = observacao });
   }

   public void CobrancaDespesas(int id, double valor) => Registrar("cobranca_despesas", "despesas da cobrança", new JsonObject { ["id"] = id, ["valor"] = valor });

   public void AprovarSaque(SolicitacaoSaque s, string observacao) => Registrar("saque_aprovar", "saque de " + s.UserNome, new JsonObject { ["id"] = s.Id, ["observacao"] = observacao });

   public void RejeitarSaque(SolicitacaoSaque s, string motivo) => Registrar("saque_rejeitar", "rejeitar saque de " + s.UserNome, new JsonObject { ["id"] = s.Id, ["motivo"] = motivo });

   public void AtivarVoz(bool ativo) => Registrar("voz_ativar", ativo ? "ligar avisos por voz" : "desligar avisos por voz", new JsonObject { ["ativo"] = ativo });

   public void EnviarVoz(string mensagem, string voz, int? userId) =>
      Registrar("voz_enviar", "aviso por voz", new JsonObject { ["mensagem"] = mensagem, ["voz"] = voz, ["user_id"] = userId });

   /// <summary>
   /// Polls every 100 ms and wakes the loop each time. Returns true once nothing is pending
   /// (refused actions do not count) and false when the limit passes; a 2 s limit gives about 20
   /// checks.
   /// </summary>
   public async Task<bool> AguardarFilaAsync(TimeSpan limite) {
      var fim = DateTime.Now + limite;
      while (DateTime.Now < fim) {
         if (Situacao.Pendentes == 0) return true;
         Acordar();
         await Task.Delay(100).ConfigureAwait(false);
      }
      return false;
   }
}
