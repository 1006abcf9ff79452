/*
 * Stores downloaded books on disk with one folder per user, cartorio and book id under the books
 * root. Each folder holds livro.json, resumo.json and images in paginas or termos subfolders.
 * Loaded books are cached as shared LivroLocal instances, so the screen and the syncer work on the
 * same object and lock on it. Changes go through Alterar, which runs the change, rewrites both
 * JSON files and raises LivroAlterado. Importar merges a server package into that cached instance,
 * keeping offline and pending terms and using MesclarTermo to flag conflicts. Removal deletes the
 * folder with retries, or leaves a marker file that Listar skips and LimparRemocoesPendentes
 * retries later.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GalraRio.Nucleo;

namespace GalraRio.Nucleo;

/// <summary>Armazenamento de livros no disco. Cada livro é uma pasta com <c>livro.json</c> (e o resumo).</summary>
public sealed class RepositorioLocal
{
    /// <summary>
    /// Name of the marker file; a folder that holds it is hidden by Listar and retried by
    /// LimparRemocoesPendentes.
    /// </summary>
    private const string MarcaRemocao = "remover.pendente";
    /// <summary>
    /// Cache of loaded books, keyed by Chave. Returning the same instance each time is what lets
    /// callers lock on the book to coordinate edits.
    /// </summary>
    private readonly Dictionary<string, LivroLocal> _abertos = new();
    /// <summary>
    /// Guards only the _abertos dictionary; a book's contents are locked on the LivroLocal instance
    /// itself.
    /// </summary>
    private readonly object _trava = new();

    /// <summary>Avisa quando um livro do repositório mudou (InvokeRequired/BeginInvoke no chamador).</summary>
    public event Action<int>? LivroAlterado;

    /// <summary>
    /// Creates the folder if needed and returns its path, e.g. user 7 and cartorio 3 give
    /// Livros/7/3.
    /// </summary>
    public string PastaUsuario(int usuarioId, int cartorioId)
        => Pastas.Criar(Path.Combine(Pastas.Livros, usuarioId.ToString(), cartorioId.ToString()));

    /// <summary>
    /// Only builds the book path; the user folder above it is created as a side effect, but the
    /// book folder is not.
    /// </summary>
    public string PastaLivro(int usuarioId, int cartorioId, int livroId)
        => Path.Combine(PastaUsuario(usuarioId, cartorioId), livroId.ToString());

    /// <summary>
    /// Any tipo other than "pagina" maps to the termos folder, and the file name passes through
    /// Pastas.NomeSeguro before it is joined.
    /// </summary>
    public string CaminhoImagem(LivroLocal l, string tipo, string arquivo)
        => Path.Combine(PastaLivro(l.UsuarioId, l.CartorioId, l.Id),
            tipo == "pagina" ? "paginas" : "termos", Pastas.NomeSeguro(arquivo));

    /// <summary>
    /// Cache key, e.g. user 7, cartorio 3 and book 42 give "7/3/42".
    /// </summary>
    private static string Chave(int u, int c, int l) => $"{u}/{c}/{l}";

    /// <summary>
    /// A book counts as present only when its livro.json exists; resumo.json alone is not enough.
    /// </summary>
    public bool Existe(int usuarioId, int cartorioId, int livroId)
        => File.Exists(Path.Combine(PastaLivro(usuarioId, cartorioId, livroId), "livro.json"));

    /// <summary>
    /// Returns the cached instance if there is one. Otherwise it reads livro.json and caches the
    /// result only when it is not null, so a failed read is tried again on the next call.
    /// </summary>
    public LivroLocal? Abrir(int usuarioId, int cartorioId, int livroId)
    {
        lock (_trava)
        {
            var chave = Chave(usuarioId, cartorioId, livroId);
            if (_abertos.TryGetValue(chave, out var aberto)) return aberto;
            var pasta = PastaLivro(usuarioId, cartorioId, livroId);
            var l = ArquivoSeguro.LerJson<LivroLocal>(Path.Combine(pasta, "livro.json"));
            if (l is not null) _abertos[chave] = l;
            return l;
        }
    }

    /// <summary>
    /// Only folders whose names parse as ints are considered. For each one the summary comes from
    /// the in-memory book if it is cached, else from resumo.json, else from the full livro.json via
    /// Abrir, which also caches it.
    /// </summary>
    public List<ResumoLivroLocal> Listar(int usuarioId, int cartorioId)
    {
        var lista = new List<ResumoLivroLocal>();
        foreach (var pasta in Directory.EnumerateDirectories(PastaUsuario(usuarioId, cartorioId)))
        {
            if (!int.TryParse(Path.GetFileName(pasta), out var id)) continue;
            if (File.Exists(Path.Combine(pasta, MarcaRemocao))) continue;
            ResumoLivroLocal? r;
            LivroLocal? aberto;
            // Se o livro está aberto, o resumo da memória é o verdadeiro (estado
            // pode ter mudado após o último Gravar, por exemplo ao revisar termos).
            lock (_trava)
            {
                _abertos.TryGetValue(Chave(usuarioId, cartorioId, id), out aberto);
            }
            // Only the cache lookup runs under _trava. The summary is then built under the book's
            // own lock, so it is never taken in the middle of an Alterar or Importar.
            if (aberto is not null)
            {
                lock (aberto) r = ResumoLivroLocal.De(aberto);
            }
            else r = ArquivoSeguro.LerJson<ResumoLivroLocal>(Path.Combine(pasta, "resumo.json"));
            if (r is null)
            {
                // Livro antigo sem resumo: lê o completo uma única vez.
                var cheio = Abrir(usuarioId, cartorioId, id);
                if (cheio is not null)
                {
                    lock (cheio) r = ResumoLivroLocal.De(cheio);
                }
            }
            // A folder from which neither file yields a book is left out of the list without any
            // error.
            if (r is not null) lista.Add(r);
        }
        return lista;
    }

    /// <summary>
    /// Filters on the summary's Pendentes count first, so only books with pending items are fully
    /// loaded.
    /// </summary>
    public List<LivroLocal> LivrosComPendencias(int usuarioId, int cartorioId)
    {
        var lista = new List<LivroLocal>();
        foreach (var r in Listar(usuarioId, cartorioId).Where(r => r.Pendentes > 0))
            if (Abrir(usuarioId, cartorioId, r.Id) is { } l) lista.Add(l);
        return lista;
    }

    /// <summary>Acessa um livro com segurança entre a tela e o sincronizador.</summary>
    public T Alterar<T>(LivroLocal livro, Func<LivroLocal, T> alteracao)
    {
        T r;
        // Running the change and the save under the book lock makes them one step relative to
        // Listar, Importar and other Alterar calls on the same instance.
        lock (livro)
        {
            r = alteracao(livro);
            Gravar(livro);
        }
        // Raised after the lock is released and on the calling thread, so handlers never run while
        // the book is held.
        LivroAlterado?.Invoke(livro.Id);
        return r;
    }

    /// <summary>
    /// Adapter so that void changes reuse the generic path; the true result is discarded.
    /// </summary>
    public void Alterar(LivroLocal livro, Action<LivroLocal> alteracao)
        => Alterar(livro, l => { alteracao(l); return true; });

    /// <summary>
    /// The caller must hold the book lock. The summary is computed before either file is written,
    /// and livro.json is written before resumo.json.
    /// </summary>
    private void Gravar(LivroLocal l)
    {
        var pasta = PastaLivro(l.UsuarioId, l.CartorioId, l.Id);
        var resumo = ResumoLivroLocal.De(l);
        ArquivoSeguro.GravarJson(Path.Combine(pasta, "livro.json"), l);
        ArquivoSeguro.GravarJson(Path.Combine(pasta, "resumo.json"), resumo);
    }

    /// <summary>
    /// Drops the cache entry first so Abrir cannot return the removed book, then deletes the
    /// folder. If deletion fails, a marker file is written so Listar hides the book until a later
    /// cleanup.
    /// </summary>
    public void Remover(int usuarioId, int cartorioId, int livroId)
    {
        lock (_trava)
        {
            _abertos.Remove(Chave(usuarioId, cartorioId, livroId));
            var pasta = PastaLivro(usuarioId, cartorioId, livroId);
            if (!ApagarPasta(pasta))
            {
                // OneDrive/Explorer pode prender o destino; marca e remove na próxima execução.
                try
                {
                    // The marker's content is the time in round-trip format; elsewhere only the
                    // file's existence is checked.
                    File.WriteAllText(Path.Combine(pasta, MarcaRemocao), DateTime.Now.ToString("O"));
                    Log.Escrever("remover", "Pasta marcada para apagar depois: " + pasta);
                }
                catch (Exception ex) { Log.Escrever("remover", "Pasta não apagada nem marcada: " + pasta + ": " + ex.Message); }
            }
        }
        // The event fires even when the folder could be neither deleted nor marked.
        LivroAlterado?.Invoke(livroId);
    }

    /// <summary>
    /// Makes up to four attempts, with waits of 250, 500 and 750 ms after the first three failures
    /// (1.5 s in all). A folder that is already gone counts as success. Attributes are reset to
    /// Normal first so that read-only files do not block the recursive delete.
    /// </summary>
    private static bool ApagarPasta(string pasta)
    {
        for (var tentativa = 1; tentativa <= 4; tentativa++)
        {
            try
            {
                if (!Directory.Exists(pasta)) return true;
                foreach (var arquivo in Directory.EnumerateFiles(pasta, "*", SearchOption.AllDirectories))
                    File.SetAttributes(arquivo, FileAttributes.Normal);
                Directory.Delete(pasta, recursive: true);
                return true;
            }
            catch (Exception) when (tentativa < 4)
            {
                Thread.Sleep(250 * tentativa);
            }
            catch (Exception ex)
            {
                // Only the fourth failure is logged; the loop then ends and false is returned.
                Log.Escrever("remover", pasta + ": " + ex.Message);
            }
        }
        return false;
    }

    /// <summary>
    /// Scans the whole books root for markers and retries each marked folder. ToList finishes the
    /// enumeration before any folder is deleted, and ApagarPasta's result is ignored. An
    /// enumeration error is logged and stops the scan.
    /// </summary>
    public void LimparRemocoesPendentes()
    {
        try
        {
            foreach (var marca in Directory.EnumerateFiles(Pastas.Livros, MarcaRemocao, SearchOption.AllDirectories).ToList())
                ApagarPasta(Path.GetDirectoryName(marca)!);
        }
        catch (Exception ex) { Log.Escrever("remover", ex.Message); }
    }

    /// <summary>Monta o livro local a partir do pacote do servidor, preservando edições pendentes.</summary>
    public LivroLocal Importar(int usuarioId, int cartorioId, JsonObject pacote, string qualidade)
    {
        // A package without a livro object fails with ErroApi. A new LivroLocal, stamped with
        // BaixadoEm, is built only when Abrir finds none.
        var lj = pacote["livro"] as JsonObject ?? throw new ErroApi("resposta_invalida", "Pacote do livro sem dados.", 0);
        var livroId = Json.Int(lj, "id");
        var atual = Abrir(usuarioId, cartorioId, livroId)
                    ?? new LivroLocal { Id = livroId, CartorioId = cartorioId, UsuarioId = usuarioId, BaixadoEm = DateTime.Now };
        // Everything up to Gravar runs under the book lock, so a concurrent Alterar never sees a
        // half-merged book.
        lock (atual)
        {
        atual.NumeroLivro = Json.Str(lj, "numero_livro");
        atual.TipoLivro = Json.Str(lj, "tipo_livro", TiposLivro.Nascimento);
        atual.TipoCasamento = Json.StrOuNull(lj, "tipo_casamento");
        atual.Descricao = Json.Str(lj, "descricao");
        atual.Ano = Json.IntOuNull(lj, "ano");
        atual.TermoInicial = Json.Int(lj, "termo_inicial", 1);
        atual.FolhaInicial = Json.Int(lj, "folha_inicial", 1);
        atual.TermosPorFolha = Json.Int(lj, "termos_por_folha", 2);
        // When keys are missing, termos_por_pagina, modo_livre and pdf_unico keep the book's
        // current values, while the other numeric fields fall back to fixed defaults (termo 1,
        // folha 1, 2 terms per folha).
        atual.TermosPorPagina = Json.Int(lj, "termos_por_pagina", atual.TermosPorPagina);
        atual.ModoLivre = lj["modo_livre"]?.GetValue<bool>() ?? atual.ModoLivre;
        atual.PdfUnico = lj["pdf_unico"]?.GetValue<bool>() ?? atual.PdfUnico;
        atual.AtualizadoEm = DateTime.Now;
        // The reserva start is refreshed only when the package has a reserva object, but every
        // import clears the lost-reserva flag and its message.
        if (pacote["reserva"] is JsonObject rj) atual.ReservadoDesde = Json.StrOuNull(rj, "desde");
        atual.ReservaPerdida = false;
        atual.MensagemReserva = "";

        // Editable fields come from the package's campos array, with empty entries dropped.
        // Without that array, the field names for the book's type are used.
        atual.CamposEditaveis = (pacote["campos"] as JsonArray)?.Select(n => n?.GetValue<string>() ?? "").Where(s => s.Length > 0).ToList()
                                ?? CamposTermo.Para(atual.TipoLivro).Select(c => c.Nome).ToList();

        // Indexes the old terms by id so they can be matched to incoming ones; ToDictionary throws
        // if two terms share an id.
        var termosAntigos = atual.Termos.ToDictionary(t => t.Id);
        var termosNovos = new List<TermoLocal>();
        foreach (var tj in (pacote["termos"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
        {
            var termoId = Json.Int(tj, "id");
            termosAntigos.TryGetValue(termoId, out var existente);
            // The server's order defines the new list, and a server term with no local match gets
            // a fresh TermoLocal.
            termosNovos.Add(MesclarTermo(existente, tj, atual.CamposEditaveis));
        }
        // Termos criados offline (ID negativo) ainda não enviados permanecem.
        foreach (var t in atual.Termos.Where(t => (t.Id < 0 || t.Estado != EstadoSync.Sincronizado)
            && termosNovos.All(n => n.Id != t.Id)))
        {
            // Termo que sumiu do servidor: se uma edição pendente o exclui, é descartado;
            // caso contrário continua na lista marcado com erro.
            if (t.Id > 0)
            {
                // A positive-id term that is missing on the server is dropped only if a queued
                // edit deletes it; otherwise it is kept and marked as Erro.
                if (atual.Edicoes.Any(e => e.Exclui(t.Id))) continue;
                t.Estado = EstadoSync.Erro;
                t.Mensagem = "Este termo não existe mais no servidor.";
            }
            // Negative-id local terms are appended after the server's terms unchanged.
            termosNovos.Add(t);
        }
        atual.Termos = termosNovos;
        // As correções em fila são reaplicadas depois do download: assim uma edição manual
        // aparece imediatamente e não depende apenas da rede.
        EdicaoLivro.Reaplicar(atual);

        // The key is tipo/arquivo, e.g. "pagina/001.jpg", matching the key built for each incoming
        // entry below.
        var imagensAntigas = atual.Imagens.ToDictionary(i => i.Tipo + "/" + i.Arquivo);
        var imagens = new List<ImagemLocal>();
        foreach (var ij in (pacote["arquivos"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
        {
            var im = new ImagemLocal
            {
                Tipo = Json.Str(ij, "tipo", "termo"), Arquivo = Json.Str(ij, "arquivo"),
                Tamanho = Json.Long(ij, "tamanho"), Modificado = Json.Long(ij, "modificado"),
                ExisteNoServidor = ij["existe"]?.GetValue<bool>() ?? true,
                Qualidade = qualidade,
            };
            // Entries without a file name are skipped.
            if (im.Arquivo.Length == 0) continue;
            // Reaproveita o download quando o arquivo não mudou e a qualidade é a mesma.
            if (imagensAntigas.TryGetValue(im.Tipo + "/" + im.Arquivo, out var antiga)
                && antiga.Baixada && antiga.Modificado == im.Modificado && antiga.Qualidade == qualidade
                && File.Exists(CaminhoImagem(atual, im.Tipo, im.Arquivo))) im.Baixada = true;
            // When any reuse check fails, Baixada stays false and the image is downloaded again.
            imagens.Add(im);
        }
        atual.Imagens = imagens;
        // Runs only when no current term is set. It picks the first term that is neither missing
        // nor reviewed, else the first term, else 0.
        if (atual.TermoAtualId == 0) atual.TermoAtualId = atual.Termos.FirstOrDefault(t => !t.Faltante && !t.Revisado)?.Id
                                                          ?? atual.Termos.FirstOrDefault()?.Id ?? 0;

        // The cache entry is set under _trava while the book lock is still held, replacing any
        // earlier entry with this instance.
        lock (_trava) _abertos[Chave(usuarioId, cartorioId, livroId)] = atual;
        Gravar(atual);
        }
        LivroAlterado?.Invoke(atual.Id);
        return atual;
    }

    /// <summary>Mescla um termo vindo do servidor no termo local: se havia alteração local e o termo
    /// mudou no servidor depois, o local vira conflito em vez de ser sobrescrito.</summary>
    public static TermoLocal MesclarTermo(TermoLocal? local, JsonObject tj, IList<string> editaveis)
    {
        // Reusing the local instance keeps its identity, and therefore its lock. Server info is
        // applied before the state decision below.
        var termo = local ?? new TermoLocal();
        AplicarInfoServidor(termo, tj);
        var campos = CamposDe(tj, editaveis);
        var hash = Json.Str(tj, "hash");
        // For a new or synced term, the server fields replace the local ones and any conflict data
        // is cleared. Campos gets its own copy, so local edits do not alter CamposServidor.
        if (local is null || local.Estado == EstadoSync.Sincronizado)
        {
            termo.Campos = new Dictionary<string, string>(campos);
            termo.CamposServidor = campos;
            termo.HashBase = hash;
            termo.Estado = EstadoSync.Sincronizado;
            termo.Mensagem = "";
            termo.ConflitoCampos = null;
            termo.ConflitoHash = null;
        }
        else if (termo.HashBase != hash && termo.Estado == EstadoSync.Pendente)
        {
            // A pending term whose base hash differs from the server's keeps its local fields and
            // stores the server version for resolution. A pending term with the same hash, or one
            // in any other state, simply keeps its local fields.
            termo.Estado = EstadoSync.Conflito;
            termo.ConflitoCampos = campos;
            termo.ConflitoHash = hash;
            termo.ConflitoStatus = Json.Str(tj, "status");
            termo.Mensagem = "O termo foi alterado no servidor depois do download.";
        }
        return termo;
    }

    /// <summary>Atualiza no termo tudo o que vem do servidor (ID, status, posição real), mantendo os campos.</summary>
    public static void AplicarInfoServidor(TermoLocal t, JsonObject tj)
    {
        t.Id = Json.Int(tj, "id");
        t.Status = Json.Str(tj, "status", "");
        t.Faltante = tj["faltante"]?.GetValue<bool>() ?? false;
        t.PosicaoNaPagina = Json.StrOuNull(tj, "posicao_na_pagina");
        t.PaginaNumero = Json.IntOuNull(tj, "pagina_numero");
        t.ImagemTermo = Json.StrOuNull(tj, "imagem_termo");
        t.ImagemTermoVerso = Json.StrOuNull(tj, "imagem_termo_verso");
        t.ImagensExtras = (tj["imagens_extras"] as JsonArray)?
            .Select(n => n?.GetValue<string>() ?? "").Where(s => s.Length > 0).ToList() ?? new List<string>();
        t.TextoBruto = Json.StrOuNull(tj, "texto_bruto");
        t.ErroMensagem = Json.StrOuNull(tj, "erro_mensagem");
        t.MatriculaCnj = Json.StrOuNull(tj, "matricula_cnj");
        // The number and folha come from the server only for synced terms or when the local number
        // is empty, so a local renumbering that is still pending is not overwritten.
        if (t.Estado == EstadoSync.Sincronizado || string.IsNullOrEmpty(t.NumeroTermo))
        {
            t.NumeroTermo = Json.Str(tj, "numero_termo");
            t.Folha = Json.Str(tj, "folha");
        }
    }

    /// <summary>
    /// Keys follow the editaveis list, so a repeated name yields a single entry holding the last
    /// value read.
    /// </summary>
    public static Dictionary<string, string> CamposDe(JsonObject tj, IEnumerable<string> editaveis)
    {
        var d = new Dictionary<string, string>();
        foreach (var c in editaveis) d[c] = Json.Str(tj, c);
        return d;
    }
}
