namespace GalraRio.Nucleo;

/// <summary>
/// Fila de cadastros com dois fios. Um prepara no computador os cadastros que ainda n&#227;o est&#227;o
/// prontos; o outro envia os que j&#225; est&#227;o. Um item que falha n&#227;o trava o seguinte.
/// </summary>
public sealed partial class FilaCadastros
{
  public FilaCadastros(ServicoCadastro servico, Func<(int Usuario, int Cartorio)> conta)
  {
    _servico = servico;
    _conta = conta;
  }

  /// <summary>
  /// Quanto espera antes de tentar de novo um item barrado por falta de conex&#227;o.
  /// </summary>
  public TimeSpan EsperaSemConexao { get; set; } = TimeSpan.FromSeconds(30);

  /// <summary>Avisa a tela que algo mudou.</summary>
  public event Action? Mudou;

  /// <summary>Um livro terminou e chegou ao seu desfecho.</summary>
  public event Action<ItemFila>? Concluido;

  /// <summary>Parou por um erro pr&#243;prio dele.</summary>
  public event Action<ItemFila>? Falhou;

  private readonly ServicoCadastro _servico;
  private readonly Func<(int Usuario, int Cartorio)> _conta;

  private readonly object _trava = new();
  private readonly List<ItemFila> _itens = new();
  private readonly Dictionary<string, CancellationTokenSource> _emAndamento = new();
  private readonly HashSet<string> _removidos = new();
  private CancellationTokenSource? _geral;
  private TaskCompletionSource _acordar = new(TaskCreationOptions.RunContinuationsAsynchronously);
  private DateTime _ultimoAviso = DateTime.MinValue;

  /// <summary>Se os fios est&#227;o rodando.</summary>
  public bool Rodando => _geral is not null;

  /// <summary>Os itens da fila, na ordem em que est&#227;o.</summary>
  public IReadOnlyList<ItemFila> Itens
  {
    get
    {
      lock (_trava)
        return _itens.Select(i => i.Copia()).ToList();
    }
  }

  /// <summary>O item de um cadastro, se ele &#233; da fila.</summary>
  public ItemFila? Item(string id)
  {
    lock (_trava)
      return _itens.FirstOrDefault(i => i.Id == id)?.Copia();
  }

  /// <summary>Quantos est&#227;o ativos na fila agora.</summary>
  public int Ativos
  {
    get
    {
      lock (_trava)
        return _itens.Count(i => i.Ativo);
    }
  }

  /// <summary>Se o item est&#225; ativo na fila.</summary>
  public bool Cuidando(string id)
  {
    lock (_trava)
      return _itens.Any(i => i.Id == id && i.Ativo);
  }

  // ----- Iniciar e parar ----------------------------------------------------

  /// <summary>Pega da pasta os cadastros que ficaram na fila e come&#231;a a cuidar deles.</summary>
  public void Iniciar()
  {
    // Stops any previous run first, so the list and the in-flight table start empty and only one
    // pair of loops ever runs.
    Parar();
    var (usuario, cartorio) = _conta();
    // Sem usu&#225;rio ou sem cart&#243;rio n&#227;o h&#225; o que preparar.
    if (usuario <= 0 || cartorio <= 0)
      return;
    // Only entries still marked as queued come back, oldest first, so the preparing order follows
    // creation time.
    foreach (var c in _servico.Repositorio.Listar(usuario, cartorio).Where(c => c.NaFila).OrderBy(c => c.CriadoEm))
      lock (_trava)
        _itens.Add(NovoItem(c));

    _geral = new CancellationTokenSource();
    var ct = _geral.Token;
    // Both loops share one token; cancelling it in Parar ends them together.
    _ = Task.Run(() => LacoPreparacao(ct));
    _ = Task.Run(() => LacoEnvio(ct));
    Avisar(true);
  }

  /// <summary>P&#225;ra tudo — usado antes de reiniciar e ao fechar.</summary>
  public void Parar()
  {
    // The field is cleared after cancelling, so Rodando reports false right away even while the
    // loops are still winding down.
    _geral?.Cancel();
    _geral = null;
    lock (_trava)
    {
      foreach (var c in _emAndamento.Values)
        c.Cancel();
      _emAndamento.Clear();
      _itens.Clear();
    }
    // Wakes a loop sitting in Esperar so it sees the cancellation without waiting out its delay.
    Acordar();
    Avisar(true);
  }

  // ----- O que a tela pode pedir --------------------------------------------

  /// <summary>Coloca um cadastro na fila (acabou de ser criado ou foi retomado).</summary>
  public void Adicionar(CadastroLocal c, bool enviarAoPreparar = true)
  {
    c.NaFila = true; c.Pausado = false;
    c.EnviarAposPreparar = enviarAoPreparar;
    c.UltimoErro = null;
    _servico.Repositorio.Salvar(c);
    lock (_trava)
    {
      // Drops any earlier item with the same id first, so adding twice never leaves duplicates in
      // the list.
      _itens.RemoveAll(i => i.Id == c.Id);
      _itens.Add(NovoItem(c));
    }
    Acordar();
    Avisar(true);
  }

  /// <summary>Pausa um item; se ele est&#225; rodando, &#233; cancelado.</summary>
  public void Pausar(string id)
  {
    bool emAndamento;
    lock (_trava)
    {
      var i = _itens.FirstOrDefault(x => x.Id == id);
      if (i is null || i.Fase == FaseFila.Concluido)
        return;
      i.Fase = FaseFila.Pausado;
      i.Etapa = "Pausado";
      // A running entry is only cancelled here; the loop's cancel handler sees the Pausado phase
      // and saves the flag itself.
      emAndamento = _emAndamento.TryGetValue(id, out var cts);
      cts?.Cancel();
    }
    if (!emAndamento)
      Alterar(id, c => c.Pausado = true);
    Avisar(true);
  }

  /// <summary>Continua um item pausado ou volta um que falhou.</summary>
  public void Continuar(string id)
  {
    var c = _servico.Repositorio.Abrir(id);
    if (c is not null)
      Adicionar(c);
  }

  /// <summary>Tira da fila. Se estava rodando, &#233; cancelado e sai da fila ao parar.</summary>
  public void Remover(string id)
  {
    bool rodando;
    lock (_trava)
    {
      rodando = _emAndamento.TryGetValue(id, out var cts);
      if (rodando)
      {
        // The id is recorded so that, when the running work stops, AoInterromper knows it was a
        // removal and not a pause.
        _removidos.Add(id);
        cts!.Cancel();
      }
      _itens.RemoveAll(i => i.Id == id);
    }
    if (!rodando)
      Alterar(id, c => { c.NaFila = false; c.Pausado = false; });
    Avisar(true);
  }

  /// <summary>O que fazer com um cadastro cujo trabalho parou: uma remo&#231;&#227;o o tira de vez, uma pausa
  /// o marca como pausado; fora disso, nada muda.</summary>
  private void AoInterromper(CadastroLocal c)
  {
    bool removido;
    bool pausado;
    lock (_trava)
    {
      // Remove both reads and clears the mark, so a later cancel of the same id is not taken for a
      // removal.
      removido = _removidos.Remove(c.Id);
      pausado = _itens.Any(i => i.Id == c.Id && i.Fase == FaseFila.Pausado);
    }
    if (removido)
    {
      c.NaFila = false;
      c.Pausado = false;
    }
    else if (pausado)
      c.Pausado = true;
    else
      return;
    // A cancel from Parar is neither a removal nor a pause, so the entry stays queued and is
    // picked up on the next Iniciar.
    _servico.Repositorio.Salvar(c);
  }

  /// <summary>Limpa a lista de quem j&#225; terminou.</summary>
  public void LimparConcluidos()
  {
    lock (_trava)
      _itens.RemoveAll(i => i.Fase == FaseFila.Concluido);
    Avisar(true);
  }

  // ----- Os fios ------------------------------------------------------------

  private ItemFila NovoItem(CadastroLocal c) =>
    new()
    {
      Id = c.Id,
      Titulo = c.Titulo,
      TipoLivro = c.Config.TipoLivro,
      Config = c.Config,
      LivroId = c.LivroId,
      Fase = c.Pausado ? FaseFila.Pausado : c.Pronto ? FaseFila.AguardandoEnvio : FaseFila.Aguardando,
      Etapa = c.Pausado ? "Pausado" : c.Pronto ? "Na fila para enviar" : "Na fila para preparar",
      Total = c.Origem == OrigemCadastro.Manual ? c.Manuais.Count : c.TotalPaginas,
      Feitos = c.Origem == OrigemCadastro.Manual ? 0 : c.Pronto ? c.PaginasEnviadas : c.PaginasProntas
    };

  private void Alterar(string id, Action<CadastroLocal> acao)
  {
    var c = _servico.Repositorio.Abrir(id);
    if (c is null)
      return;
    acao(c);
    _servico.Repositorio.Salvar(c);
  }

  private void Acordar()
  {
    lock (_trava)
      _acordar.TrySetResult();
  }

  /// <summary>
  /// Espera at&#233; algu&#233;m acordar os fios, com um t&#233;rmino para n&#227;o ficar preso se o aviso
  /// se perder.
  /// </summary>
  private async Task Esperar(TimeSpan limite, CancellationToken ct)
  {
    Task aviso;
    lock (_trava)
      aviso = _acordar.Task;
    try
    {
      // A cancelled delay throws; a completed wake signal does not, and neither does a delay that
      // simply runs out.
      await Task.WhenAny(aviso, Task.Delay(limite, ct)).ConfigureAwait(false);
    }
    catch (OperationCanceledException)
    {
      // cancelado — o la&#231;o confere e para
    }
    lock (_trava)
    {
      // Replaces the signal only once it fired, so a wake that arrives during the wait is not lost
      // and the next wait is not skipped at once.
      if (_acordar.Task.IsCompleted)
        _acordar = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
  }

  private void Avisar(bool agora)
  {
    // Progress updates raise Mudou at most once every 300 ms; calls with agora set always raise
    // it.
    if (!agora && (DateTime.UtcNow - _ultimoAviso).TotalMilliseconds < 300)
      return;
    _ultimoAviso = DateTime.UtcNow;
    try
    {
      Mudou?.Invoke();
    }
    catch (Exception ex)
    {
      // A failing screen handler is logged rather than allowed to stop a loop.
      Log.Escrever("fila", ex.Message);
    }
  }

  private void Atualizar(string id, Action<ItemFila> acao, bool avisarAgora = false)
  {
    lock (_trava)
    {
      var i = _itens.FirstOrDefault(x => x.Id == id);
      if (i is not null)
        acao(i);
    }
    Avisar(avisarAgora);
  }

  /// <summary>
  /// O pr&#243;ximo item da fila que <paramref name="escolher"/> aceita.
  /// </summary>
  private CadastroLocal? Proximo(Func<ItemFila, CadastroLocal, bool> escolher)
  {
    List<ItemFila> candidatos;
    lock (_trava)
      candidatos = _itens
        .Where(i =>
          (i.Fase == FaseFila.Aguardando || i.Fase == FaseFila.AguardandoEnvio || i.Fase == FaseFila.SemConexao)
          && (i.ProximaTentativa is null || i.ProximaTentativa <= DateTime.Now))
        .ToList();
    foreach (var i in candidatos)
    {
      // Skips an entry still inside its no-connection wait; the filter above already checks the
      // time, but the clock can move between the two checks.
      if (i.Fase == FaseFila.SemConexao && i.ProximaTentativa is { } ate && ate > DateTime.Now)
        continue;
      var c = _servico.Repositorio.Abrir(i.Id);
      if (c is null)
      {
        // An entry that no longer exists in the repository is dropped from the list as well.
        lock (_trava)
          _itens.RemoveAll(x => x.Id == i.Id);
        continue;
      }
      if (c.NaFila && !c.Pausado && escolher(i, c))
        return c;
    }
    return null;
  }

  private IProgress<ProgressoCadastro> Progresso(string id)
  {
    return new ProgressoDireto(p =>
    {
      Atualizar(id, i =>
      {
        i.Etapa = p.Etapa;
        // Na fase de extra&#231;&#227;o, um item que estava enviando passa a extraindo.
        if (p.Fase == "extrair" && i.Fase == FaseFila.Enviando)
          i.Fase = FaseFila.Extraindo;
        // A report with a zero total keeps the previous counts rather than clearing them.
        if (p.Total > 0)
        {
          i.Feitos = p.Feitos;
          i.Total = p.Total;
        }
        i.Bytes = p.Bytes;
        i.BytesTotal = p.BytesTotal;
      });
    });
  }

  private CancellationTokenSource Registrar(string id, CancellationToken geral)
  {
    // Linked to the overall token, so Parar cancels it as well as Pausar and Remover.
    var cts = CancellationTokenSource.CreateLinkedTokenSource(geral);
    lock (_trava)
      _emAndamento[id] = cts;
    return cts;
  }

  private void Desregistrar(string id)
  {
    lock (_trava)
      _emAndamento.Remove(id);
  }

  /// <summary>
  /// Fio da frente: prepara no computador os cadastros que ainda n&#227;o est&#227;o prontos.
  /// </summary>
  private async Task LacoPreparacao(CancellationToken ct)
  {
    while (!ct.IsCancellationRequested)
    {
      // Manual entries and ones already prepared are never prepared here; they are only waiting to
      // be sent.
      var c = Proximo((i, a) => i.Fase == FaseFila.Aguardando && !a.Pronto && a.Origem != OrigemCadastro.Manual);
      if (c is null)
      {
        await Esperar(TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
        continue;
      }

      using var cts = Registrar(c.Id, ct);
      Atualizar(c.Id, i =>
      {
        i.Fase = FaseFila.Preparando;
        i.Etapa = "Preparando no computador…";
        i.Total = c.TotalPaginas;
        i.Feitos = c.PaginasProntas;
        i.Mensagem = null;
      }, avisarAgora: true);

      try
      {
        await _servico.PrepararAsync(c, Progresso(c.Id), cts.Token).ConfigureAwait(false);
        if (c.EnviarAposPreparar)
        {
          Atualizar(c.Id, i =>
          {
            i.Fase = FaseFila.AguardandoEnvio;
            i.Etapa = "Pronto — na fila para enviar";
            // Feitos goes back to zero because it now counts pages sent instead of pages prepared.
            i.Feitos = 0;
          }, avisarAgora: true);
        }
        else
        {
          // Prepare-only entries leave the queue once preparing is done and are not sent.
          c.NaFila = false;
          _servico.Repositorio.Salvar(c);
          lock (_trava)
            _itens.RemoveAll(x => x.Id == c.Id);
          Avisar(true);
        }
        // Wakes the sending loop so it need not wait out its delay.
        Acordar(); // tem coisa pronta para enviar
      }
      catch (OperationCanceledException)
      {
        AoInterromper(c);
      }
      catch (Exception ex)
      {
        Log.Escrever("fila", $"preparar {c.Titulo}: {ex}");
        // The error marks only this item; the loop goes on to the next one.
        Falhar(c.Id, ex.Message);
      }
      finally
      {
        // Runs on every path, so a later Pausar or Remover never finds a stale token for this id.
        Desregistrar(c.Id);
      }
    }
  }

  /// <summary>
  /// Fio de tr&#225;s: envia ao V&#234;nus os cadastros j&#225; prontos. Sem conex&#227;o, o item espera
  /// <see cref="EsperaSemConexao"/> e tenta de novo; o envio continua de onde parou.
  /// </summary>
  private async Task LacoEnvio(CancellationToken ct)
  {
    while (!ct.IsCancellationRequested)
    {
      var c = Proximo((i, a) => (i.Fase == FaseFila.AguardandoEnvio || i.Fase == FaseFila.SemConexao) && a.Pronto);
      if (c is null)
      {
        await Esperar(TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
        continue;
      }

      using var cts = Registrar(c.Id, ct);
      Atualizar(c.Id, i =>
      {
        i.Fase = FaseFila.Enviando;
        i.Etapa = "Enviando ao V\u00eanus\u2026";
        i.Mensagem = null;
        i.ProximaTentativa = null;
      }, avisarAgora: true);

      try
      {
        var resultado = await _servico.EnviarAsync(c, Progresso(c.Id), cts.Token).ConfigureAwait(false);
        ItemFila? copia = null;
        lock (_trava)
        {
          var i = _itens.FirstOrDefault(x => x.Id == c.Id);
          if (i is not null)
          {
            i.Fase = FaseFila.Concluido;
            i.Etapa = "Enviado ao V\u00eanus";
            i.Resultado = resultado;
            i.LivroId = c.LivroId;
            copia = i.Copia();
          }
        }
        Avisar(true);
        if (copia is not null)
          Concluido?.Invoke(copia);
      }
      catch (OperationCanceledException)
      {
        AoInterromper(c);
      }
      catch (ErroApi ex) when (ex.SemConexao)
      {
        // No connection is not the item's fault: it waits and is picked up again on its own.
        Atualizar(c.Id, i =>
        {
          i.Fase = FaseFila.SemConexao;
          i.Etapa = "Sem conex\u00e3o \u2014 tenta de novo sozinho";
          i.Mensagem = ex.Message;
          i.ProximaTentativa = DateTime.Now + EsperaSemConexao;
        }, avisarAgora: true);
      }
      catch (Exception ex)
      {
        Log.Escrever("fila", $"enviar {c.Titulo}: {ex}");
        Falhar(c.Id, ex.Message);
      }
      finally
      {
        Desregistrar(c.Id);
      }
    }
  }

  private void Falhar(string id, string mensagem)
  {
    ItemFila? copia = null;
    lock (_trava)
    {
      var i = _itens.FirstOrDefault(x => x.Id == id);
      if (i is not null)
      {
        i.Fase = FaseFila.Erro;
        i.Etapa = "Parou com erro";
        i.Mensagem = mensagem;
        copia = i.Copia();
      }
    }
    Avisar(true);
    if (copia is not null)
      Falhou?.Invoke(copia);
  }

  private sealed class ProgressoDireto : IProgress<ProgressoCadastro>
  {
    public ProgressoDireto(Action<ProgressoCadastro> acao) =>
      _acao = acao;

    private readonly Action<ProgressoCadastro> _acao;

    public void Report(ProgressoCadastro value) =>
      _acao(value);
  }
}
