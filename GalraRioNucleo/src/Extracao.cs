using System.Threading.Channels;

namespace GalraRio.Nucleo;

/// <summary>Estado vivo de uma extração em andamento (evento a cada mudança, dentro da trava).</summary>
public sealed record ProgressoExtracao(
    int Total, int Feitos, int Extraidos, int Erros, int Ativos, string? UltimoErro);

/// <summary>
/// Extração paralela dos termos de um livro: os trabalhadores consomem
/// uma fila de IDs e processam cada termo pela <see cref="ApiExtracao"/>.
/// </summary>
public sealed partial class ExtratorTermos
{
    private readonly ApiExtracao _api;
    private readonly int _livroId;
    private readonly OpcoesExtracao _op;
    private readonly bool _incluirErros;
    private readonly Channel<int> _fila = Channel.CreateUnbounded<int>();
    private readonly HashSet<int> _vistos = [];
    private readonly object _trava = new();

    public int Tentativas { get; set; } = 4;
    public TimeSpan Espera { get; set; } = TimeSpan.FromSeconds(3);

    // Quantas falhas de CONFIGURAÇÃO já houve. Estas não melhoram
    // repetindo — a chave da IA errada falha igual na página 1 e na
    // página 5.000, e o provedor cobra por tentativa feita. Na segunda
    // a extração para. Cota e instabilidade NÃO entram aqui.
    private int _falhasConfig;

    /// <summary>
    /// Total counts every ID that entered the queue, minus those dropped after an abort; Feitos
    /// counts the ones actually processed, so Feitos reaches Total when the queue drains.
    /// </summary>
    private int _total, _feitos, _extraidos, _erros, _ativos;
    private string? _ultimoErro;

    /// <summary>IDs que já entraram na fila (cópia).</summary>
    public IReadOnlyCollection<int> Vistos
    {
        get { lock (_trava) return [.. _vistos]; }
    }

    /// <summary>Mudança do estado — pode vir de qualquer tarefa.</summary>
    public event Action<ProgressoExtracao>? Andamento;

    public ExtratorTermos(ApiExtracao api, int livroId, OpcoesExtracao op,
                          bool incluirErros = true)
    {
        _api = api;
        _livroId = livroId;
        _op = op;
        _incluirErros = incluirErros;
    }

    /// <summary>Aborto definitivo — o motivo (chave inválida, sistema reservado…).
    /// A extração para onde está; retry automático pioraria e consumiria mais
    /// requisições do provedor.</summary>
    public string? Abortado => _abortado;

    /// <summary>
    /// Once set, it never goes back to null; workers read it without the lock, and both Adicionar
    /// and the lock in Trabalhador only check it before writing.
    /// </summary>
    private string? _abortado;

    public ProgressoExtracao Situacao
    {
        get { lock (_trava) return new(_total, _feitos, _extraidos, _erros, _ativos, _ultimoErro); }
    }

    /// <summary>Acrescenta ids à fila; retorna quantos entraram de fato.</summary>
    public int Adicionar(IEnumerable<int> ids)
    {
        var novos = 0;
        lock (_trava)
        {
            // After an abort no new IDs go in, and the call returns 0 as if every one were a
            // duplicate.
            if (_abortado != null) return 0;
            foreach (var id in ids)
                if (id > 0 && _vistos.Add(id))
                {
                    // The channel is unbounded, so TryWrite only fails after Concluir; the ID
                    // still counts in Total and stays in Vistos.
                    _fila.Writer.TryWrite(id);
                    _total++;
                    novos++;
                }
        }
        // The event is raised outside the lock, so a handler that reads Situacao or Vistos does
        // not nest the lock.
        if (novos > 0) Avisar();
        return novos;
    }

    /// <summary>Sem mais entradas a acrescentar.</summary>
    public void Concluir() => _fila.Writer.TryComplete();

    private void Avisar() => Andamento?.Invoke(Situacao);

    /// <summary>Roda até a fila secar; os Simultaneos trabalhadores se
    /// alimentam ao mesmo tempo.</summary>
    public async Task<ResumoExtracao> RodarAsync(CancellationToken ct)
    {
        // Simultaneos is clamped to 1..60; zero or negative still yields one worker, and a value
        // of 200 yields 60.
        var n = Math.Clamp(_op.Simultaneos, 1, 60);

        // Solta as travas deixadas por uma execução anterior.
        try { await _api.ResetarTravadosAsync(_livroId, ct).ConfigureAwait(false); }
        catch (ErroApi) { }   // melhor tentar do que abortar com o trabalho inteiro de pé

        // Task.Run receives the token: if it is already cancelled, the worker never starts and
        // WhenAll throws OperationCanceledException.
        var workers = Enumerable.Range(0, n)
            .Select(_ => Task.Run(() => Trabalhador(ct), ct))
            .ToArray();
        try
        {
            await Task.WhenAll(workers).ConfigureAwait(false);
        }
        finally
        {
            // Roda mesmo com cancelamento: a contagem agregada que o cliente mostra.
            try { await _api.AtualizarContadoresAsync(_livroId, CancellationToken.None).ConfigureAwait(false); }
            catch { }
            // E soltar as próprias claims ao sair por qualquer caminho: abortar
            // no meio ou cair a tarefa não pode deixar IDs presos na marcação.
            try { await _api.ResetarTravadosAsync(_livroId, CancellationToken.None).ConfigureAwait(false); }
            catch { }
        }

        // Situacao is read after the finally block, so the summary reflects every worker that has
        // finished.
        var c = Situacao;
        return new ResumoExtracao(c.Total, c.Extraidos, c.Erros, _abortado, null);
    }

    private async Task Trabalhador(CancellationToken ct)
    {
        while (await _fila.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
        {
            // WaitToReadAsync can return true to several workers for the same item; whichever
            // loses the TryRead goes back to waiting.
            if (!_fila.Reader.TryRead(out var termoId)) continue;

            // Abortou: o que resta na fila sai do total.
            if (_abortado != null)
            {
                // After an abort, items still in the queue are drained and removed from Total
                // instead of being processed, so Feitos and Total converge and the run ends.
                lock (_trava) _total--;
                Avisar();

                continue;
            }

            lock (_trava) _ativos++;
            Avisar();
            ResultadoTermo res;
            // _ativos is decremented in finally so an exception or cancellation does not leave the
            // active count inflated; in that case Contar is not called and the exception ends the
            // worker.
            try { res = await ProcessarComTentativas(termoId, ct).ConfigureAwait(false); }
            finally { lock (_trava) _ativos--; }

            // The message only counts as the last error when the term fails; a success does not
            // clear an earlier error.
            Contar(res.Ok, res.Ok ? null : res.Mensagem);

            // FALHA DE CONFIGURAÇÃO ABORTA. Erro de infraestrutura não
            // é conteúdo: repetir não passa e cada repetição custa (o
            // provedor cobra por tentativa feita, mesmo as que falham).
            if (!res.Ok && ExtratorTermos.EhFalhaDeConfiguracao(res.Mensagem))
                lock (_trava)
                    if (++_falhasConfig >= 2 && _abortado == null)
                        _abortado = res.Mensagem;
        }
    }

    private void Contar(bool ok, string? erro)
    {
        lock (_trava)
        {
            _feitos++;
            if (ok) _extraidos++;
            else { _erros++; _ultimoErro = erro; }
        }
        Avisar();
    }

    /// <summary>Cota ou sobrecarga do provedor — passa sozinha.</summary>
    public static bool EhCota(string m) =>
        m.Contains("429")
        || m.Contains("RESOURCE_EXHAUSTED", StringComparison.OrdinalIgnoreCase)
        || m.Contains("quota", StringComparison.OrdinalIgnoreCase)
        || m.Contains("Too Many", StringComparison.OrdinalIgnoreCase)
        || m.Contains("rate limit", StringComparison.OrdinalIgnoreCase)
        || m.Contains("overloaded", StringComparison.OrdinalIgnoreCase)
        || m.Contains("503");

    /// <summary>Falha de configuração — repetir não adianta.</summary>
    public static bool EhFalhaDeConfiguracao(string m) =>
        m.Contains("não configurada", StringComparison.OrdinalIgnoreCase)
        || m.Contains("API key not valid", StringComparison.OrdinalIgnoreCase)
        || m.Contains("API_KEY_INVALID", StringComparison.OrdinalIgnoreCase)
        || m.Contains("reservado", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Extrações rodando no app — uma por livro.</summary>
public sealed class ServicoExtracao
{
    private readonly Func<ApiVenus> _api;
    private readonly Func<int> _cartorio;
    private readonly object _trava = new();
    private readonly Dictionary<int, Execucao> _execucoes = [];
    /// <summary>Livros cujo início está buscando os termos e ainda não registrou a execução.</summary>
    private readonly HashSet<int> _iniciando = [];

    /// <summary>Algo mudou no livro indicado.</summary>
    public event Action<int>? Mudou;

    /// <summary>Uma execução chegou ao fim.</summary>
    public event Action<Execucao>? Terminou;

    public ServicoExtracao(Func<ApiVenus> api, Func<int> cartorio)
    {
        _api = api;
        _cartorio = cartorio;
    }

    public ApiExtracao Api => new(_api, _cartorio);

    public Execucao? Da(int livroId)
    {
        lock (_trava) return _execucoes.TryGetValue(livroId, out var ex) ? ex : null;
    }

    public bool Ativa(int livroId)
    {
        var ex = Da(livroId);
        return ex != null && !ex.Terminou;
    }

    public int Ativas
    {
        get { lock (_trava) return _execucoes.Values.Count(e => !e.Terminou); }
    }

    /// <summary>Busca os termos do livro e dispara a extração em segundo plano;
    /// retorna quantos termos entraram (0 quando não há nada a fazer).</summary>
    public async Task<int> IniciarAsync(int livroId, string titulo, ModoExtracao modo,
        OpcoesExtracao op, CancellationToken ct = default)
    {
        // The book is held in _iniciando from this check until its run is in _execucoes, so a second
        // call for the same book arriving across the await below is refused too.
        lock (_trava)
            if (Ativa(livroId) || !_iniciando.Add(livroId))
                throw new ErroApi("em_andamento", "Este livro já está sendo extraído pelo app.", 0);

        var api = Api;
        List<int> ids;
        try { ids = await api.TermosAsync(livroId, modo, ct).ConfigureAwait(false); }
        catch { lock (_trava) _iniciando.Remove(livroId); throw; }
        if (ids.Count == 0) { lock (_trava) _iniciando.Remove(livroId); return 0; }

        var ex = new Execucao
        {
            LivroId = livroId,
            Titulo = titulo,
            Extrator = new ExtratorTermos(api, livroId, op, modo != default),
        };
        ex.Extrator.Andamento += _ => Mudou?.Invoke(livroId);
        ex.Extrator.Adicionar(ids);
        // The queue is closed before the run starts, so the workers end when these IDs run out.
        ex.Extrator.Concluir();

        // A finished run for the same book is replaced here; Da always returns the latest one.
        lock (_trava) { _execucoes[livroId] = ex; _iniciando.Remove(livroId); }

        ex.Tarefa = Task.Run(async () =>
        {
            try
            {
                var resumo = await ex.Extrator.RodarAsync(ex.Cancelar.Token).ConfigureAwait(false);
                ex.Resumo = resumo;
                return resumo;
            }
            catch (OperationCanceledException)
            {
                ex.Erro = "Parado.";
                var s = ex.Extrator.Situacao;
                var resumo = new ResumoExtracao(s.Total, s.Extraidos, s.Erros, "Parado antes do fim.", null);
                ex.Resumo = resumo;
                return resumo;
            }
            catch (Exception erro)
            {
                ex.Erro = erro.Message;
                var s = ex.Extrator.Situacao;
                var resumo = new ResumoExtracao(s.Total, s.Extraidos, s.Erros, erro.Message, null);
                ex.Resumo = resumo;
                return resumo;
            }
        });
        // The continuation runs even when the task fails or is cancelled, so Terminou always fires
        // once per run.
        _ = ex.Tarefa.ContinueWith(_ =>
        {
            Mudou?.Invoke(livroId);
            Terminou?.Invoke(ex);
        }, TaskScheduler.Default);

        Mudou?.Invoke(livroId);
        return ids.Count;
    }

    public void Parar(int livroId) => Da(livroId)?.Cancelar.Cancel();

    public void PararTodas()
    {
        lock (_trava)
        {
            foreach (var ex in _execucoes.Values)
                ex.Cancelar.Cancel();
            // Runs are removed from the dictionary right away, without waiting for them to end;
            // their tasks still run until cancellation takes effect and still fire Terminou.
            _execucoes.Clear();
        }
    }

    /// <summary>Uma extração de livro disparada pelo app.</summary>
    public sealed class Execucao
    {
        public int LivroId { get; init; }
        public ExtratorTermos Extrator { get; init; } = null!;
        public Task<ResumoExtracao>? Tarefa { get; set; }
        public ResumoExtracao? Resumo { get; set; }
        public string? Erro { get; set; }
        /// <summary>
        /// Stays false while Tarefa is null, which happens in the short window between registering
        /// the run and Task.Run.
        /// </summary>
        public bool Terminou => Tarefa?.IsCompleted ?? false;
        public string Titulo { get; init; } = "";
        public CancellationTokenSource Cancelar { get; } = new();
    }
}
