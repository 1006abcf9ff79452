namespace GalraRio.Nucleo;

/// <summary>
/// Regras das ações de revisão: reservar, atualizar, baixar imagens, salvar um
/// termo e devolver o livro.
/// </summary>
public sealed class ServicoRevisao
{
    /// <summary>Quantas imagens baixar ao mesmo tempo (reduz o tempo da espera em rede).</summary>
    public const int ParalelismoImagens = 4;
    private readonly Func<ApiVenus> _api;
    private readonly Configuracoes _cfg;

    public RepositorioLocal Repositorio { get; }
    public ServicoSincronizacao Sync { get; }

    public ServicoRevisao(Func<ApiVenus> api, Configuracoes cfg, RepositorioLocal repo,
        ServicoSincronizacao sync)
    {
        _api = api;
        _cfg = cfg;
        Repositorio = repo;
        Sync = sync;
    }

    /// <summary>0 = original (o servidor devolve o arquivo como foi enviado).</summary>
    private int LarguraImagem => _cfg.QualidadeImagens == "otimizada"
        ? 2000
        : 0;

    /// <summary>Reserva o livro e baixa todas as imagens dele.</summary>
    public async Task<LivroLocal> BaixarAsync(int livroId, IProgress<ProgressoDownload>? progresso,
        CancellationToken ct)
    {
        progresso?.Report(new ProgressoDownload("Reservando o livro…", 0, 0, 0));
        var dados = await _api().ReservarAsync(_cfg.CartorioId, livroId, ct).ConfigureAwait(false);
        var livro = Repositorio.Importar(_cfg.UsuarioId, _cfg.CartorioId, dados, _cfg.QualidadeImagens);
        await BaixarImagensAsync(livro, progresso, ct).ConfigureAwait(false);
        return livro;
    }

    /// <summary>
    /// Envia o que está pendente, busca o livro de novo e baixa o que ainda faltar
    /// (termos revisados ou troca de qualidade da imagem).
    /// </summary>
    public async Task<LivroLocal> AtualizarAsync(LivroLocal livro, IProgress<ProgressoDownload>? progresso,
        CancellationToken ct)
    {
        progresso?.Report(new ProgressoDownload("Enviando alterações…", 0, 0, 0));
        // Sem isso, reimportar por cima apagaria o que ainda não subiu.
        await Sync.SincronizarLivroAsync(livro, forcar: false, ct).ConfigureAwait(false);

        progresso?.Report(new ProgressoDownload("Buscando o livro no Vênus…", 0, 0, 0));
        var dados = await _api().LivroAsync(livro.CartorioId, livro.Id, ct).ConfigureAwait(false);
        var atualizado = Repositorio.Importar(livro.UsuarioId, livro.CartorioId, dados,
            _cfg.QualidadeImagens);
        await BaixarImagensAsync(atualizado, progresso, ct).ConfigureAwait(false);
        return atualizado;
    }

    /// <summary>Baixa só as imagens que ainda não moram neste computador.</summary>
    public async Task BaixarImagensAsync(LivroLocal livro, IProgress<ProgressoDownload>? progresso,
        CancellationToken ct)
    {
        List<ImagemLocal> pendentes;
        // The same LivroLocal is also changed by download workers and other callers, so every read
        // or write of its image list goes through this lock.
        lock (livro)
        {
            pendentes = livro.Imagens.Where(i => i.ExisteNoServidor && !i.Baixada).ToList();
        }
        var total = pendentes.Count;
        if (total == 0) { progresso?.Report(new ProgressoDownload("Pronto", 0, 0, 0)); return; }

        var feitos = 0;
        long bytes = 0;
        var erros = new List<string>();
        progresso?.Report(new ProgressoDownload("Baixando imagens…", 0, total, 0));

        await Parallel.ForEachAsync(pendentes,
            new ParallelOptions { MaxDegreeOfParallelism = ParalelismoImagens, CancellationToken = ct },
            async (img, tk) =>
            {
                var destino = Repositorio.CaminhoImagem(livro, img.Tipo, img.Arquivo);
                // Only lost-connection errors are retried: attempts 1 and 2 wait 1 s and 2 s. On
                // the third failure no catch matches, so the exception escapes and stops the whole
                // download.
                for (var tentativa = 1;; tentativa++)
                {
                    try
                    {
                        await _api().BaixarImagemAsync(livro.CartorioId, livro.Id, img.Tipo,
                            img.Arquivo, LarguraImagem, destino, tk).ConfigureAwait(false);
                        lock (livro) { img.Baixada = true; img.Qualidade = _cfg.QualidadeImagens; }
                        // The file size is only read after a successful download, so bytes counts
                        // only what actually arrived.
                        Interlocked.Add(ref bytes, new FileInfo(destino).Length);
                        break;
                    }
                    catch (ErroApi e) when (e.SemConexao && tentativa < 3)
                    {
                        await Task.Delay(1000 * tentativa, tk).ConfigureAwait(false);   // rede caiu no meio: tenta de novo
                    }
                    catch (ErroApi e) when (!e.SemConexao)        // imagem ausente: segue sem ela
                    {
                        lock (erros) erros.Add($"{img.Arquivo}: {e.Message}");
                        if (e.Codigo == "imagem_inexistente")
                            lock (livro) img.ExisteNoServidor = false;
                        break;
                    }
                }
                // Counts skipped images as done too, so the progress count reaches the total even
                // when some failed.
                var n = Interlocked.Increment(ref feitos);
                progresso?.Report(new ProgressoDownload("Baixando imagens…", n, total, Interlocked.Read(ref bytes)));
                // Saving every 10 images keeps finished downloads recorded if the app closes
                // midway; the final save below covers the rest.
                if (n % 10 == 0) Repositorio.Alterar(livro, _ => { });   // grava de vez em quando
            }).ConfigureAwait(false);

        Repositorio.Alterar(livro, _ => { });
        if (erros.Count > 0)
            Log.Escrever("download", string.Join(Environment.NewLine, erros));
        progresso?.Report(new ProgressoDownload("Pronto", feitos, total, bytes));
    }

    /// <summary>Grava localmente e deixa o termo para a sincronização enviar.</summary>
    public void SalvarTermo(LivroLocal livro, int termoId, IDictionary<string, string> campos)
    {
        Repositorio.Alterar(livro, l =>
        {
            var t = l.Termos.First(x => x.Id == termoId);
            foreach (var c in l.CamposEditaveis)
                if (campos.TryGetValue(c, out var v))
                    t.Campos[c] = (v ?? "").Trim();
            t.NumeroTermo = t.Campo("numero_termo");
            t.Folha = t.Campo("folha");
            // Versao is bumped on every local change so sync can tell the term changed after it
            // was last read.
            t.Versao++;
            t.AlteradoEm = DateTime.Now;
            t.Status = "Revisado";
            // A term already in conflict stays in conflict after a save; only the conflict actions
            // move it out.
            if (t.Estado != EstadoSync.Conflito) t.Estado = EstadoSync.Pendente;
            t.Mensagem = "";
        });
        Sync.Solicitar();
    }

    /// <summary>Descarta a revisão local deste termo e volta a valer o do servidor.</summary>
    public void DescartarAlteracoes(LivroLocal livro, int termoId)
    {
        Repositorio.Alterar(livro, l =>
        {
            var t = l.Termos.First(x => x.Id == termoId);
            // If the server sent a newer version during a conflict, adopt it as the new base
            // before reverting, so the next upload compares against what the server now holds.
            if (t.ConflitoCampos != null)
            {
                t.CamposServidor = new Dictionary<string, string>(t.ConflitoCampos);
                t.HashBase = t.ConflitoHash ?? t.HashBase;
                if (t.ConflitoStatus != null) t.Status = t.ConflitoStatus;
            }
            t.Campos = new Dictionary<string, string>(t.CamposServidor);
            t.NumeroTermo = t.Campo("numero_termo");
            t.Folha = t.Campo("folha");
            t.Estado = EstadoSync.Sincronizado;
            t.ConflitoCampos = null;
            t.ConflitoHash = null;
            t.ConflitoStatus = null;
            t.Mensagem = "";
            t.Versao++;
            // Reapplied after the fields are reset because derived book data depends on term
            // fields.
            EdicaoLivro.Reaplicar(l);
        });
    }

    /// <summary>Mantém a revisão feita aqui e tenta salvar por cima da versão do servidor.</summary>
    public void ManterMinhaVersao(LivroLocal livro, int termoId)
    {
        Repositorio.Alterar(livro, l =>
        {
            var t = l.Termos.First(x => x.Id == termoId);
            // Adopting the server's newer hash as the base lets the next upload overwrite that
            // version instead of conflicting again.
            if (t.ConflitoCampos != null)
            {
                t.CamposServidor = new Dictionary<string, string>(t.ConflitoCampos);
                t.HashBase = t.ConflitoHash ?? t.HashBase;
            }
            t.ConflitoCampos = null;
            t.ConflitoHash = null;
            t.ConflitoStatus = null;
            t.Estado = EstadoSync.Pendente;
            t.Mensagem = "";
            t.Versao++;
        });
        Sync.Solicitar();
    }

    /// <summary>Usa o texto do servidor (igual ao descartar). Só troca o nome da ação na interface.</summary>
    public void UsarVersaoDoServidor(LivroLocal livro, int termoId) => DescartarAlteracoes(livro, termoId);

    /// <summary>Coloca em fila para tentar de novo depois de escolher "tentar novamente".</summary>
    public void TentarDeNovo(LivroLocal livro, int termoId)
    {
        Repositorio.Alterar(livro, l =>
        {
            var t = l.Termos.First(x => x.Id == termoId);
            // Only terms in Erro are requeued; pending, conflicted or synced terms are left
            // unchanged, but a sync is requested anyway.
            if (t.Estado == EstadoSync.Erro)
            {
                t.Estado = EstadoSync.Pendente;
                t.Mensagem = "";
            }
        });
        Sync.Solicitar();
    }

    /// <summary>Só muda como a imagem aparece na tela — o arquivo no servidor não muda.</summary>
    public void DefinirRotacao(LivroLocal livro, int termoId, int graus)
        => Repositorio.Alterar(livro, l =>
        {
            var t = l.Termos.First(x => x.Id == termoId);
            // Normalizes any angle into 0–359, including negatives: -90 becomes 270, 450 becomes
            // 90.
            t.RotacaoVisual = ((graus % 360) + 360) % 360;
        });

    /// <summary>Lembra o termo aberto para retomar do mesmo ponto.</summary>
    public void LembrarTermoAtual(LivroLocal livro, int termoId)
        => Repositorio.Alterar(livro, l => l.TermoAtualId = termoId);

    /// <summary>
    /// Envia tudo e, se não houver conflito nem erro pendente, devolve o livro
    /// e libera a reserva. Sem internet não devolve: o livro fica como está
    /// até a rede voltar — assim nada se perde no meio do caminho.
    /// </summary>
    public async Task DevolverAsync(LivroLocal livro, CancellationToken ct)
    {
        // A false result means the server could not be reached; the book is kept local so nothing
        // unsent is lost.
        if (!await Sync.SincronizarLivroAsync(livro, forcar: false, ct).ConfigureAwait(false))
            throw new ErroApi("sem_conexao",
                "Sem conexão com o Vênus. Para devolver, as alterações precisam ser enviadas antes.", 0);

        int pend, confl, err;
        // The three counts are read under one lock so they describe the same moment.
        lock (livro)
        {
            pend = livro.ContarPendentes();
            confl = livro.ContarConflitos();
            err = livro.ContarErros();
        }
        // Conflicts are reported before pending edits because they need the user's choice, while
        // pending edits may clear by trying again.
        if (confl > 0)
            throw new ErroApi("conflitos", $"Há {confl} termo(s) com conflito. Resolva antes de devolver o livro.", 0);
        if (pend > 0)
            throw new ErroApi("pendentes", $"Ainda há {pend} alteração(ões) sem envio. Tente novamente.", 0);
        if (err > 0)
            throw new ErroApi("erros", $"Há {err} termo(s) recusado(s) pelo servidor. Corrija ou descarte antes de devolver.", 0);

        // With a lost reservation there is nothing to release on the server, but the local copy is
        // still removed.
        if (!livro.ReservaPerdida)
            await _api().DevolverAsync(livro.CartorioId, livro.Id, ct).ConfigureAwait(false);
        Repositorio.Remover(livro.UsuarioId, livro.CartorioId, livro.Id);
    }

    /// <summary>Apaga a cópia deste computador. Não muda nada no servidor.</summary>
    public void RemoverCopia(LivroLocal livro, bool mesmoComPendencias)
    {
        int pend;
        // Conflicts and errors count as unsent alongside pending edits, since all of them hold
        // local changes the server lacks.
        lock (livro) pend = livro.ContarPendentes() + livro.ContarConflitos() + livro.ContarErros();
        if (pend > 0 && !mesmoComPendencias)
            throw new InvalidOperationException($"Há {pend} termo(s) com alterações não enviadas.");
        Repositorio.Remover(livro.UsuarioId, livro.CartorioId, livro.Id);
    }
}
