namespace GalraRio.Nucleo;

using System.Text.Json.Nodes;

/// <summary>
/// Leva ao servidor o que foi digitado offline.
/// Com conflito, os dois lados ficam guardados para a pessoa resolver quando quiser — o app
/// nunca é travado por um conflito.
/// </summary>
public sealed class ServicoSincronizacao : IDisposable
{
    public const int TamanhoLote = 50;

    private readonly Func<ApiVenus> _api;
    private readonly RepositorioLocal _repo;
    private readonly Func<(int usuario, int cartorio)> _contexto;

    private CancellationTokenSource? _cts;
    private Task? _laco;
    private readonly SemaphoreSlim _sinal = new(0, int.MaxValue);
    private readonly SemaphoreSlim _umPorVez = new(1, 1);

    private bool _online = true;
    private bool _enviando;
    private DateTime? _ultimoEnvio;
    private string _mensagem = "";
    private int _falhasSeguidas;

    /// <summary>Avisado sempre que a situação muda — a tela usa este aviso para se redesenhar.</summary>
    public event Action<SituacaoSync>? SituacaoMudou;

    /// <summary>O servidor recusou o acesso: a sessão acabou.</summary>
    public event Action<string>? SessaoExpirada;

    /// <summary>A autorização do livro passou para outra pessoa.</summary>
    public event Action<LivroLocal, string>? ReservaPerdida;

    /// <summary>Desliga o envio automático.</summary>
    public bool Automatico { get; set; } = true;

    public ServicoSincronizacao(
        Func<ApiVenus> api, RepositorioLocal repo, Func<(int usuario, int cartorio)> contexto)
    {
        _api = api;
        _repo = repo;
        _contexto = contexto;
    }

    public void Iniciar()
    {
        if (_laco != null) return;
        _cts = new CancellationTokenSource();
        _laco = Task.Run(() => LacoAsync(_cts.Token));
        Solicitar();
    }

    public void Parar()
    {
        _cts?.Cancel();
        _laco = null;
    }

    public void Dispose() => Parar();

    /// <summary>Pede um envio — chamado a cada alteração.</summary>
    public void Solicitar() => _sinal.Release();

    public SituacaoSync Situacao()
    {
        var (usuario, cartorio) = _contexto();
        int pend = 0, conf = 0, err = 0;
        if (usuario > 0 && cartorio > 0)
            foreach (var r in _repo.Listar(usuario, cartorio))
            { pend += r.Pendentes; conf += r.Conflitos; err += r.Erros; }
        return new SituacaoSync(_online, _enviando, pend, conf, err, _ultimoEnvio, _mensagem);
    }

    private void Avisar() => SituacaoMudou?.Invoke(Situacao());

    /// <summary>
    /// With no failures the loop wakes every 60 s. After failures it backs off from 15 s and
    /// doubles, capped at 300 s: 1 failure waits 15 s, 3 wait 60 s, 6 or more wait 300 s.
    /// </summary>
    private TimeSpan Espera() => _falhasSeguidas == 0
        ? TimeSpan.FromSeconds(60)
        : TimeSpan.FromSeconds(Math.Min(300, 15 * Math.Pow(2, _falhasSeguidas - 1)));

    private async Task LacoAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Espera um pedido ou o fim da espera — o que vier primeiro.
                if (await _sinal.WaitAsync(Espera(), ct).ConfigureAwait(false))
                {
                    // Junta os pedidos que chegaram em seguida num envio só.
                    await Task.Delay(1500, ct).ConfigureAwait(false);
                    // Clears requests that arrived during the 1.5 s pause, so a burst of edits
                    // ends in a single send instead of one round per Release.
                    while (_sinal.CurrentCount > 0)
                        await _sinal.WaitAsync(ct).ConfigureAwait(false);
                }
                if (!Automatico) continue;
                await SincronizarTudoAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _mensagem = "Falha na sincronização: " + ex.Message;
                Log.Escrever("sync", ex.ToString());
                Avisar();
            }
        }
    }

    public async Task SincronizarTudoAsync(CancellationToken ct = default)
    {
        var (usuario, cartorio) = _contexto();
        if (usuario <= 0 || cartorio <= 0) return;
        foreach (var l in _repo.LivrosComPendencias(usuario, cartorio))
        {
            if (!await SincronizarLivroAsync(l, false, ct).ConfigureAwait(false)) break;
        }
        Avisar();
    }

    /// <summary>
    /// Sincroniza um livro. Devolve false se a conexão falhou no meio do caminho
    /// (nesse caso, o que ficou pendente volta a ser enviado na próxima rodada).
    /// </summary>
    public async Task<bool> SincronizarLivroAsync(
        LivroLocal livro, bool forcar, CancellationToken ct = default)
    {
        // Only one book syncs at a time. The timed loop and a direct call from the screen could
        // otherwise send the same terms twice and race on _falhasSeguidas.
        await _umPorVez.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var api = _api();
            // Queued edits go first because they may create the term the field batch refers to. If
            // they fail, nothing else is sent for this book this round.
            if (EdicaoLivro.Pendentes(livro).Count > 0)
            {
                if (!await SincronizarEdicoesAsync(livro, ct).ConfigureAwait(false)) return false;
            }
            // Only terms with a positive Id are sent in batches. A term without a server Id still
            // depends on its queued edit to exist.
            var pendentes = livro.Termos.Where(t => t.Estado == EstadoSync.Pendente && t.Id > 0).ToList();
            if (pendentes.Count == 0 && !forcar)
            {
                _falhasSeguidas = 0;
                _online = true;
                Avisar();
                return true;
            }

            // Envia em pedaços e guarda tudo conforme cada resposta volta — a conexão pode
            // cair no meio do caminho; o que já foi atendido não se perde e não se repete.
            List<(int Id, long Versao, ItemEnvio Item)> enviados = new();
            if (pendentes.Count > 0)
            {
                // Each item keeps the Versao it had when read. AplicarResultados uses it to spot
                // edits made while the request was in flight.
                enviados = pendentes.Select(t => (t.Id, t.Versao, new ItemEnvio
                {
                    Id = t.Id,
                    HashBase = t.HashBase,
                    Campos = livro.CamposEditaveis.ToDictionary(c => c, c => t.Campo(c)),
                })).ToList();

                _enviando = true;
                Avisar();
                try
                {
                    for (int i = 0; i < enviados.Count; i += TamanhoLote)
                    {
                        var lote = enviados.Skip(i).Take(TamanhoLote).ToList();
                        try
                        {
                            var resultados = await api.SalvarLoteAsync(
                                livro.CartorioId, livro.Id,
                                lote.Select(x => x.Item).ToList(), ct).ConfigureAwait(false);
                            // Results are stored after each batch, so a drop at a later batch
                            // leaves the earlier ones already saved and they are not resent.
                            AplicarResultados(livro, lote.Select(x => (x.Id, x.Versao)).ToList(),
                                resultados);
                            _falhasSeguidas = 0;
                            _online = true;
                        }
                        catch (ErroApi e) when (e.Codigo == "lock_lost")
                        {
                            _repo.Alterar(livro, l =>
                            {
                                l.ReservaPerdida = true;
                                l.MensagemReserva = e.Message;
                            });
                            // Only terms whose version did not change since sending are marked as
                            // errors. A term edited in the meantime stays pending with its newer
                            // content.
                            _repo.Alterar(livro, l =>
                            {
                                foreach (var p in lote)
                                {
                                    var t = l.Termos.FirstOrDefault(x => x.Id == p.Id);
                                    if (t != null && t.Versao == p.Versao)
                                    { t.Estado = EstadoSync.Erro; t.Mensagem = e.Message; }
                                }
                            });
                            Avisar();
                            ReservaPerdida?.Invoke(livro, e.Message);
                            // A lost lock ends the whole book, not just this batch. The remaining
                            // batches would be refused the same way.
                            return false;
                        }
                    }
                }
                finally
                {
                    // Reset even on exceptions, so the screen never keeps showing "sending" after
                    // a failure.
                    _enviando = false;
                }
            }

            _ultimoEnvio = DateTime.Now;
            _mensagem = $"Sincronizado: {enviados.Count} enviado(s).";
            Log.Escrever("sync", _mensagem + $" livro={livro.Ano}/{livro.NumeroLivro}");
            Avisar();
            return true;
        }
        catch (ErroApi e) when (e.Status == 401)
        {
            // An expired session does not count as a connection failure, so it does not lengthen
            // the retry wait.
            SessaoExpirada?.Invoke(e.Message);
            return false;
        }
        catch (Exception e) when (e is System.Net.Http.HttpRequestException or TimeoutException
                                     or OperationCanceledException { InnerException: TimeoutException }
                                     or ErroApi { SemConexao: true })
        {
            _falhasSeguidas++;
            _online = false;
            _mensagem = "Sem conexão — os termos continuam guardados neste computador e serão "
                        + "enviados quando o servidor estiver acessível.";
            Avisar();
            return false;
        }
        catch (Exception e)
        {
            _falhasSeguidas++;
            _mensagem = e.Message;
            Avisar();
            return false;
        }
        finally
        {
            _umPorVez.Release();
        }
    }

    // ------------------------------------------------------------------ edições por fora

    /// <summary>
    /// Manda as edições pendentes ao servidor, em ordem — a primeira na frente pode ser a
    /// criação do termo, sem a qual as seguintes não têm como se aplicar.
    /// </summary>
    private async Task<bool> SincronizarEdicoesAsync(LivroLocal livro, CancellationToken ct)
    {
        // A fila congela enquanto houver uma edição recusada.
        if (livro.Edicoes.Any(e => e.Estado == EstadoSync.Erro)) return true;
        var pendentes = EdicaoLivro.Pendentes(livro).ToList();
        if (pendentes.Count == 0) return true;
        var api = _api();

        foreach (var op in pendentes)
        {
            if (ct.IsCancellationRequested) break;
            // Images whose bytes were not kept in memory are reloaded from disk. A read failure
            // leaves the bytes empty, and the server call then carries no image.
            var caminho = string.IsNullOrEmpty(op.NomeImagem) ? null : _repo.CaminhoImagem(livro, "termo", op.NomeImagem);
            if (op.Tipo == TiposEdicao.Imagem && op.Bytes.Length == 0 && !string.IsNullOrEmpty(caminho)
                && File.Exists(caminho))
            { try { op.Bytes = File.ReadAllBytes(caminho); } catch { op.Bytes = Array.Empty<byte>(); } }
            // With no bytes (no path, a missing file or a failed read) the image is marked as lost
            // for good instead of being sent empty.
            if (op.Tipo == TiposEdicao.Imagem && op.Bytes.Length == 0)
            {
                _repo.Alterar(livro, l =>
                {
                    op.Estado = EstadoSync.Erro;
                    op.Mensagem = "A imagem anexada não está mais neste computador.";
                });
                continue;
            }
            // Marked under the book lock just before it leaves: an undo from here on keeps this
            // edit (ServicoEdicao.Desfazer), and one that an undo already cancelled is not sent.
            lock (livro) { if (!livro.Edicoes.Contains(op)) continue; op.Enviada = true; }
            try
            {
                var resposta = op.Tipo == TiposEdicao.Imagem
                    ? await api.SalvarImagemTermoAsync(livro.CartorioId, livro.Id,
                        op.TermoId, op.Face, op.Descricao, op.NomeImagem, op.Bytes, ct)
                        .ConfigureAwait(false)
                    : await api.SalvarDetalheTermoAsync(livro.CartorioId, livro.Id,
                        op.TermoId, op.Tipo, op.ParaServidor(), ct).ConfigureAwait(false);

                _repo.Alterar(livro, l =>
                {
                    // The edit leaves the queue only after the server accepted it. AplicarResposta
                    // renames provisional ids and takes in removidos/termos/livro (an image upload
                    // answers only with "termo"); Reaplicar then puts the remaining local edits
                    // back on top of the server's version of the term.
                    EdicaoLivro.AplicarResposta(l, [op], resposta);
                    l.Edicoes.Remove(op);
                    var termo = resposta["termo"] as JsonObject;
                    if (termo != null) EdicaoLivro.AplicarTermoDoServidor(l, termo);
                    EdicaoLivro.Reaplicar(l);
                });
            }
            catch (ErroApi e) when (e.Codigo == "lock_lost")
            {
                _repo.Alterar(livro, l =>
                {
                    l.ReservaPerdida = true;
                    l.MensagemReserva = e.Message;
                });
                Avisar();
                ReservaPerdida?.Invoke(livro, e.Message);
                return false;
            }
            catch (ErroApi e) when (!e.SemConexao)
            {
                // Any other refusal marks this edit as an error and stops. On the next round the
                // early return at the top of the method keeps the queue frozen.
                _repo.Alterar(livro, l => { op.Estado = EstadoSync.Erro; op.Mensagem = e.Message; });
                Avisar();
                return false;
            }
            catch (Exception e) when (e is System.Net.Http.HttpRequestException or TimeoutException or ErroApi { SemConexao: true })
            {
                // No message is set here, so the screen keeps whatever text it showed before.
                _falhasSeguidas++;
                _online = false;
                Avisar();
                return false;
            }
        }
        return true;
    }

    /// <summary>Aplica a resposta do servidor aos termos enviados.</summary>
    public void AplicarResultados(
        LivroLocal livro, List<(int Id, long Versao)> enviados, List<ResultadoEnvio> resultados)
    {
        _repo.Alterar(livro, l =>
        {
            foreach (var (id, versaoEnvio) in enviados)
            {
                var termo = l.Termos.FirstOrDefault(x => x.Id == id);
                if (termo == null) continue;
                var resultado = resultados.FirstOrDefault(x => x.Id == id);
                // A term the server left out of its answer becomes an error rather than staying
                // pending, so it is not resent silently every round.
                if (resultado == null)
                {
                    termo.Estado = EstadoSync.Erro;
                    termo.Mensagem = "O servidor não respondeu sobre este termo.";
                    continue;
                }
                if (resultado.Ok && resultado.Termo != null)
                {
                    var campos = RepositorioLocal.CamposDe(resultado.Termo, l.CamposEditaveis);
                    // Se a pessoa editou o termo enquanto o envio estava no meio, a versão não bate:
                    // continua pendente e vai no próximo envio, mas a base passa a ser a do servidor.
                    bool editouEnquanto = termo.Versao != versaoEnvio;
                    // The server's hash becomes the new base even when the term stays pending, so
                    // the next send is compared against what the server now holds.
                    RepositorioLocal.AplicarInfoServidor(termo, resultado.Termo);
                    termo.CamposServidor = campos;
                    termo.HashBase = Json.Str(resultado.Termo, "hash", "");
                    termo.EnviadoEm = DateTime.Now;
                    termo.ConflitoCampos = null;
                    termo.ConflitoHash = null;
                    termo.Mensagem = "";
                    if (editouEnquanto)
                    {
                        termo.Estado = EstadoSync.Pendente;
                    }
                    else
                    {
                        termo.Estado = EstadoSync.Sincronizado;
                        // The local fields are replaced with the server's copy only when nothing
                        // changed while sending. Otherwise the newer local edit would be lost.
                        termo.Campos = new Dictionary<string, string>(campos);
                        termo.NumeroTermo = termo.Campo("numero_termo");
                        termo.Folha = termo.Campo("folha");
                    }
                }
                else if (resultado.Conflito && resultado.Termo != null)
                {
                    termo.Estado = EstadoSync.Conflito;
                    // The local fields are left untouched. The server's side is kept next to them
                    // so the person can choose later.
                    termo.ConflitoCampos = RepositorioLocal.CamposDe(resultado.Termo, l.CamposEditaveis);
                    termo.ConflitoHash = Json.Str(resultado.Termo, "hash", "");
                    termo.ConflitoStatus = Json.Str(resultado.Termo, "status", "");
                    termo.Mensagem = string.IsNullOrEmpty(resultado.Mensagem)
                        ? "O termo foi alterado no servidor." : resultado.Mensagem;
                }
                else
                {
                    termo.Estado = EstadoSync.Erro;
                    termo.Mensagem = string.IsNullOrEmpty(resultado.Mensagem)
                        ? "O servidor recusou este termo." : resultado.Mensagem;
                }
            }
            // Runs once after all results are applied, so queued edits sit on top of the updated
            // terms.
            EdicaoLivro.Reaplicar(l);
        });
    }
}
