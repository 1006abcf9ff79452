/*
 * Records user edits to a book (renumbering, inserting, deleting, face swaps, images, registration
 * dates, header data) as operations and undo steps. Each public edit reads the current terms under
 * lock(livro), builds the operations plus an inverse from that state, then hands both to Registrar
 * outside the lock. Registrar appends the operations to livro.Edicoes, applies them locally
 * through _repo.Alterar, pushes the undo step and asks _sync for a sync. Desfazer replays the
 * stored inverse as a fresh edit. Where an inserted term is still provisional, Desfazer cancels
 * the pending insertion instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalraRio.Nucleo;

public sealed class ServicoEdicao
{
    /// <summary>
    /// Cap on the undo stack; once it is exceeded, the oldest step is dropped.
    /// </summary>
    public const int MaxDesfazer = 40;
    private readonly RepositorioLocal _repo;
    private readonly ServicoSincronizacao _sync;

    public ServicoEdicao(RepositorioLocal repo, ServicoSincronizacao sync)
    {
        _repo = repo;
        _sync = sync;
    }

    /// <summary>
    /// Common exit for every edit: nothing happens for an empty op list, so callers can pass
    /// filtered lists without checking them first. A null or empty undo step still records and
    /// applies the edit, but adds nothing to undo.
    /// </summary>
    private void Registrar(LivroLocal livro, IReadOnlyList<OperacaoEdicao> ops, PassoDesfazer? desfazer)
    {
        if (ops.Count == 0) return;
        _repo.Alterar(livro, l =>
        {
            foreach (var op in ops)
            {
                l.Edicoes.Add(op);
                // Each operation is queued in Edicoes and also applied to the local copy, so the
                // change shows at once, before any sync.
                EdicaoLivro.AplicarLocal(l, op);
            }
            // Sorts once after all operations, since insertions and renumbering can change the
            // order of the terms.
            EdicaoLivro.Ordenar(l);
            if (desfazer is { Operacoes.Count: > 0 })
            {
                l.Desfazer.Add(desfazer);
                // Removing index 0 drops the oldest step. The 41st push leaves 40.
                if (l.Desfazer.Count > MaxDesfazer) l.Desfazer.RemoveAt(0);
            }
        });
        // Runs after the change is stored, so the sync request sees the new pending operations.
        _sync.Solicitar();
    }

    /// <summary>
    /// ToDictionary throws on duplicate ids, so this relies on Termos holding each id once.
    /// </summary>
    private static Dictionary<int, TermoLocal> PorId(LivroLocal l) =>
        l.Termos.ToDictionary(t => t.Id);

    /// <summary>Operação inversa de um conjunto de itens de numeração (estado ATUAL + "Desfazer: ").</summary>
    private static OperacaoEdicao InversoNumeracao(LivroLocal l, IEnumerable<int> ids, string descricao)
    {
        // Captures the present number and folha of each id. Ids no longer in the book are silently
        // left out of the inverse.
        var porId = PorId(l);
        return new OperacaoEdicao
        {
            Tipo = TiposEdicao.Numeracao,
            Descricao = "Desfazer: " + descricao,
            Numeracao = ids.Where(porId.ContainsKey)
                .Select(id => new ItemNumeracao { Id = id, Numero = porId[id].NumeroTermo, Folha = porId[id].Folha })
                .ToList(),
        };
    }

    /// <summary>Última ocorrência vence; devolve quantos termos mudaram; registra no Desfazer.</summary>
    public int DefinirNumeracao(LivroLocal livro, IEnumerable<ItemNumeracao> itens, string descricao)
    {
        List<ItemNumeracao> ops;
        OperacaoEdicao inverso;
        lock (livro)
        {
            var porId = PorId(livro);
            // The Where runs before GroupBy, so items equal to the current values drop out before
            // "last wins" is applied. For term 5 at "10", the list [("11"), ("10")] keeps "11",
            // because the trailing "10" is not a change.
            ops = itens.Where(i => porId.TryGetValue(i.Id, out var t)
                                   && (t.NumeroTermo != i.Numero || t.Folha != i.Folha))
                .GroupBy(i => i.Id).Select(g => g.Last()).ToList();
            // The inverse is built under the same lock as the filter, so it records the values
            // that were current when the change was decided.
            inverso = InversoNumeracao(livro, ops.Select(i => i.Id), descricao);
        }
        // An empty result adds neither an edit nor an undo step, and the caller gets 0.
        if (ops.Count == 0) return 0;
        Registrar(livro, new[] { new OperacaoEdicao { Tipo = TiposEdicao.Numeracao, Descricao = descricao, Numeracao = ops } },
            new PassoDesfazer { Descricao = descricao, Operacoes = { inverso } });
        return ops.Count;
    }

    /// <summary>Altera o número do termo ou da folha de um termo; se `cascata`, ajusta os seguintes na mesma proporção.</summary>
    public int Renumerar(LivroLocal livro, int termoId, string campo, string novoValor, bool cascata)
    {
        // Only these two field keys are accepted; anything else is a programming error, not a user
        // error.
        if (campo != "numero_termo" && campo != "folha")
            throw new ArgumentException("Campo inválido.", nameof(campo));
        novoValor = (novoValor ?? "").Trim();
        if (novoValor.Length == 0)
            throw new InvalidOperationException(campo == "folha" ? "Informe a folha." : "Informe o número do termo.");
        if (novoValor.Length > 20) throw new InvalidOperationException("Valor muito longo (máximo 20 caracteres).");

        List<ItemNumeracao> itens;
        string descricao;
        lock (livro)
        {
            var ordenados = EdicaoLivro.Ordenados(livro.Termos);
            var i = ordenados.FindIndex(t => t.Id == termoId);
            if (i < 0) return 0;
            var alvo = ordenados[i];
            var atual = campo == "folha" ? alvo.Folha : alvo.NumeroTermo;
            var novoNumero = EdicaoLivro.Numero(novoValor);
            var numeroAtual = EdicaoLivro.Numero(atual);
            itens = new List<ItemNumeracao>();
            // A cascade needs both values to parse as numbers and to differ. The new text must
            // also equal its canonical number text, so "07" or "7a" changes only the target term.
            if (cascata && novoNumero is not null && numeroAtual is not null
                && novoNumero != numeroAtual && novoValor == novoNumero.ToString())
            {
                // The target itself is included because Skip(i) starts at it. Target 12 set to 15
                // gives delta 3: 12→15, 13→16, 14→17.
                var delta = novoNumero.Value - numeroAtual.Value;
                foreach (var t in ordenados.Skip(i))
                {
                    var n = EdicaoLivro.Numero(campo == "folha" ? t.Folha : t.NumeroTermo);
                    var valorT = campo == "folha" ? t.Folha : t.NumeroTermo;
                    // Values that are not plain numbers, such as "13A" or " 013", are left as they
                    // are in the cascade.
                    if (n is null || valorT.Trim() != n.ToString()) continue;
                    itens.Add(Novo(t, (n.Value + delta).ToString()));
                }
            }
            else
            {
                itens.Add(Novo(alvo, novoValor));
            }
            var rotulo = campo == "folha" ? "folha" : "número";
            descricao = itens.Count > 1
                ? $"Alterar {rotulo} do termo {alvo.NumeroTermo} para {novoValor} e ajustar os {itens.Count - 1} seguintes"
                : $"Alterar {rotulo} do termo {alvo.NumeroTermo} para {novoValor}";
        }
        // Goes through DefinirNumeracao, so unchanged terms are dropped, and the undo step and
        // returned count cover only real changes.
        return DefinirNumeracao(livro, itens, descricao);

        // Local helper that replaces only the chosen field and keeps the other field's current
        // value.
        ItemNumeracao Novo(TermoLocal t, string valor) => campo == "folha"
            ? new ItemNumeracao { Id = t.Id, Numero = t.NumeroTermo, Folha = valor }
            : new ItemNumeracao { Id = t.Id, Numero = valor, Folha = t.Folha };
    }

    /// <summary>Renumera os termos a partir de um termo inicial.</summary>
    public int RenumerarSequencia(LivroLocal livro, int termoInicial, int folhaInicial, int termosPorFolha,
                                  bool ordemDasPaginas, int? aPartirDeId = null,
                                  bool numerar = true, bool folhas = true)
    {
        if (termoInicial < 1 || folhaInicial < 1)
            throw new InvalidOperationException("Termo e folha iniciais devem ser maiores que zero.");
        // 1 to 20 terms per folha; below 1 the folha division would fail.
        if (termosPorFolha is < 1 or > 20)
            throw new InvalidOperationException("Termos por folha deve ser de 1 a 20.");
        List<ItemNumeracao> itens;
        string descricao;
        lock (livro)
        {
            var ordenados = ordemDasPaginas ? EdicaoLivro.OrdemFisica(livro.Termos) : EdicaoLivro.Ordenados(livro.Termos);
            // An id that is not found gives -1 from FindIndex, and Math.Max turns that into 0, so
            // the whole book is renumbered.
            var inicio = aPartirDeId is null
                ? 0 : Math.Max(0, ordenados.FindIndex(t => t.Id == aPartirDeId.Value));
            // Folha advances every termosPorFolha terms. With folhaInicial 1 and 2 per folha,
            // positions 0..4 get folhas 1,1,2,2,3. Numbers run termoInicial, termoInicial+1, and
            // so on.
            itens = ordenados.Skip(inicio).Select((t, i) => new ItemNumeracao
            {
                Id = t.Id,
                Numero = numerar ? (termoInicial + i).ToString() : t.NumeroTermo,
                Folha = folhas ? (folhaInicial + i / termosPorFolha).ToString() : t.Folha,
            }).ToList();
        }
        descricao = aPartirDeId is null
            ? $"Renumerar o livro a partir do termo {termoInicial}, folha {folhaInicial}"
            : $"Renumerar a partir deste termo: {termoInicial}, folha {folhaInicial}";
        var n = DefinirNumeracao(livro, itens, descricao);
        // Only a full-book renumbering updates the book's stored starting values. That goes
        // through AlterarDadosLivro, so it becomes a second, separate undo step.
        if (aPartirDeId is null && (livro.TermoInicial != termoInicial || livro.FolhaInicial != folhaInicial
            || livro.TermosPorFolha != termosPorFolha))
            AlterarDadosLivro(livro, new DadosLivroEdicao
            {
                TermoInicial = termoInicial, FolhaInicial = folhaInicial, TermosPorFolha = termosPorFolha,
            });
        return n;
    }

    /// <summary>Troca a numeração de dois termos adjacentes (direcao -1 = com o anterior, 1 = com o próximo).</summary>
    public bool TrocarComVizinho(LivroLocal livro, int termoId, int direcao)
    {
        TermoLocal a, b;
        lock (livro)
        {
            var o = EdicaoLivro.Ordenados(livro.Termos);
            var i = o.FindIndex(t => t.Id == termoId);
            // Math.Sign reduces any direction to -1, 0 or 1. With 0 the term swaps with itself,
            // nothing changes, and the result is false.
            var j = i + Math.Sign(direcao);
            if (i < 0 || j < 0 || j >= o.Count) return false;
            a = o[i]; b = o[j];
        }
        // Swaps both number and folha as a pair. The result is true only if at least one term
        // actually changed.
        return DefinirNumeracao(livro, new[]
        {
            new ItemNumeracao { Id = a.Id, Numero = b.NumeroTermo, Folha = b.Folha },
            new ItemNumeracao { Id = b.Id, Numero = a.NumeroTermo, Folha = a.Folha },
        }, $"Trocar a posição dos termos {a.NumeroTermo} e {b.NumeroTermo}") > 0;
    }

    /// <summary>
    /// Deletes existing terms, ignoring unknown and repeated ids, and returns how many were
    /// deleted. Deletion gets no undo step of its own.
    /// </summary>
    public int Excluir(LivroLocal livro, IReadOnlyCollection<int> ids)
    {
        if (ids.Count == 0) return 0;
        List<int> existentes;
        string descricao;
        lock (livro)
        {
            var porId = PorId(livro);
            existentes = ids.Where(porId.ContainsKey).Distinct().ToList();
            // With a single term the message names its number; otherwise it gives the count.
            descricao = existentes.Count == 1
                ? "Excluir o termo " + porId[existentes[0]].NumeroTermo
                : $"Excluir {existentes.Count} termos";
        }
        if (existentes.Count == 0) return 0;
        var ops = new List<OperacaoEdicao> { new() { Tipo = TiposEdicao.Excluir, Descricao = descricao, Ids = existentes } };
        Registrar(livro, ops, null);
        // Os passos de Desfazer deixam de renumerar os termos excluídos.
        _repo.Alterar(livro, l =>
        {
            // Runs after the deletion is recorded. Every stored undo step loses its numbering
            // items for the deleted ids, so a later undo does not try to renumber them.
            foreach (var p in l.Desfazer)
                foreach (var o in p.Operacoes)
                    o.Numeracao?.RemoveAll(i => existentes.Contains(i.Id));
        });
        return existentes.Count;
    }

    /// <summary>
    /// Insere termos novos. Se pedido, desloca o número e/ou a folha dos termos a partir da posição de inserção.
    /// Livro sem termos = início do livro.
    /// Devolve os ids provisórios usados (negativos).
    /// </summary>
    public List<int> Inserir(LivroLocal livro, int referenciaId, bool depois, int quantidade, int numeroInicial,
                             string folha, bool deslocarSeguintes, int deslocarFolhas = 0)
    {
        // At most 200 terms per call; this also bounds how many provisional ids one call consumes.
        if (quantidade is < 1 or > 200) throw new InvalidOperationException("Insira de 1 a 200 termos por vez.");
        if (numeroInicial < 1) throw new InvalidOperationException("Número inicial inválido.");
        folha = (folha ?? "").Trim();
        var novaOps = new List<OperacaoEdicao>();
        var ids = new List<int>();
        PassoDesfazer desfazer;
        lock (livro)
        {
            var ordenados = EdicaoLivro.Ordenados(livro.Termos);
            var refIdx = ordenados.FindIndex(t => t.Id == referenciaId);
            // An unknown reference is an error only when the book has terms; in an empty book,
            // insertion goes at position 0.
            if (refIdx < 0 && ordenados.Count > 0)
                throw new InvalidOperationException("Termo de referência não encontrado.");
            // Example: reference at index 3 with depois gives position 4; without depois, 3.
            var pos = refIdx < 0 ? 0 : (depois ? refIdx + 1 : refIdx);

            var descricao = quantidade == 1 ? $"Inserir o termo {numeroInicial}" : $"Inserir os termos {numeroInicial} a {numeroInicial + quantidade - 1}";
            desfazer = new PassoDesfazer { Descricao = descricao };

            // Shifting is skipped when inserting at the end, because no terms follow.
            if ((deslocarSeguintes || deslocarFolhas > 0) && pos < ordenados.Count)
            {
                // só números e folhas puramente numéricos são deslocados; os demais ficam como estão
                var seguintes = ordenados.Skip(pos).Select(t =>
                {
                    var n = EdicaoLivro.Numero(t.NumeroTermo);
                    var f = EdicaoLivro.Numero(t.Folha);
                    return new ItemNumeracao
                    {
                        Id = t.Id,
                        Numero = deslocarSeguintes && n is not null && t.NumeroTermo.Trim() == n.ToString()
                            ? (n + quantidade).ToString() : t.NumeroTermo,
                        Folha = deslocarFolhas > 0 && f is not null && t.Folha.Trim() == f.ToString()
                            ? (f + deslocarFolhas).ToString() : t.Folha,
                    };
                }).ToList();
                // The inverse of the shift is taken before any change, from the current numbers
                // and folhas of the following terms.
                desfazer.Operacoes.Add(InversoNumeracao(livro, seguintes.Select(i => i.Id), descricao));
                var ajuste = new OperacaoEdicao
                {
                    Tipo = TiposEdicao.Numeracao,
                    Descricao = descricao + " (ajuste dos seguintes)",
                    Numeracao = seguintes,
                };
                novaOps.Add(ajuste);
            }

            // referência para repetir a ordenação: termo atrás do qual entram (ou 0 = início)
            var refId = refIdx < 0 ? 0 : ordenados[refIdx].Id;
            var insercoes = new List<ItemInsercao>();
            for (var i = 0; i < quantidade; i++)
            {
                // Provisional ids count downward. The check below keeps the counter negative for
                // later calls.
                var tempId = livro.ProximoIdProvisorio--;
                if (livro.ProximoIdProvisorio >= 0) livro.ProximoIdProvisorio = -1;
                ids.Add(tempId);
                insercoes.Add(new ItemInsercao
                {
                    TempId = tempId, Numero = (numeroInicial + i).ToString(), Folha = folha, ReferenciaId = refId,
                });
            }
            novaOps.Add(new OperacaoEdicao { Tipo = TiposEdicao.Inserir, Descricao = descricao, Insercoes = insercoes });
            // Placed first in the undo step, so undoing removes the new terms before the following
            // ones get their old numbering back.
            desfazer.Operacoes.Insert(0, new OperacaoEdicao
            { Tipo = TiposEdicao.Excluir, Descricao = "Desfazer: " + descricao, Ids = ids.ToList() });
        }
        Registrar(livro, novaOps, desfazer);
        return ids;
    }

    /// <summary>Inverte frente e verso dos termos que têm as duas faces; devolve quantos mudaram.</summary>
    public int TrocarFaces(LivroLocal livro, IEnumerable<int> ids)
    {
        List<ItemFaces> faces, reverso;
        lock (livro)
        {
            var porId = PorId(livro);
            // Only terms with a back image are swapped. Distinct keeps a repeated id from flipping
            // a term twice.
            var termos = ids.Distinct().Where(id => porId.TryGetValue(id, out var t)
                                                    && !string.IsNullOrEmpty(t.ImagemTermoVerso))
                .Select(id => porId[id]).ToList();
            faces = termos.Select(t => new ItemFaces { Id = t.Id, Frente = t.ImagemTermoVerso, Verso = t.ImagemTermo }).ToList();
            // The inverse restores the original front/back pairing for the same terms.
            reverso = termos.Select(t => new ItemFaces { Id = t.Id, Frente = t.ImagemTermo, Verso = t.ImagemTermoVerso }).ToList();
        }
        if (faces.Count == 0) return 0;
        var descricao = faces.Count == 1 ? "Inverter frente e verso" : $"Inverter frente e verso de {faces.Count} termos";
        Registrar(livro, new[] { new OperacaoEdicao { Tipo = TiposEdicao.Faces, Descricao = descricao, Faces = faces } },
            new PassoDesfazer { Descricao = descricao, Operacoes = { new OperacaoEdicao { Tipo = TiposEdicao.Faces, Descricao = "Desfazer: " + descricao, Faces = reverso } } });
        return faces.Count;
    }

    public bool RemoverVerso(LivroLocal livro, int id)
    {
        ItemFaces op, inverso;
        lock (livro)
        {
            var t = livro.Termos.FirstOrDefault(x => x.Id == id);
            // Returns false for an unknown term or one without a back image, and then nothing is
            // recorded.
            if (t is null || string.IsNullOrEmpty(t.ImagemTermoVerso)) return false;
            op = new ItemFaces { Id = id, Frente = t.ImagemTermo, Verso = null };
            inverso = new ItemFaces { Id = id, Frente = t.ImagemTermo, Verso = t.ImagemTermoVerso };
        }
        Registrar(livro, new[] { new OperacaoEdicao { Tipo = TiposEdicao.Faces, Descricao = "Remover o verso", Faces = new() { op } } },
            new PassoDesfazer { Descricao = "Remover o verso", Operacoes = { new OperacaoEdicao { Tipo = TiposEdicao.Faces, Descricao = "Desfazer: remover o verso", Faces = new() { inverso } } } });
        return true;
    }

    /// <summary>Copia uma imagem para o acervo do livro e registra a edição; face: frente | verso | extra.</summary>
    public string AnexarImagem(LivroLocal livro, int termoId, string arquivoOrigem, string face)
    {
        if (face != "frente" && face != "verso" && face != "extra")
            throw new ArgumentException("Face inválida.", nameof(face));
        var arq = new FileInfo(arquivoOrigem);
        if (!arq.Exists) throw new InvalidOperationException("Arquivo não encontrado.");
        // 40 MB limit, checked before anything is read.
        if (arq.Length > 40L * 1024 * 1024)
            throw new InvalidOperationException("Imagem muito grande (máximo 40 MB).");
        var cabec = new byte[12];
        // Reads at most 12 bytes; for shorter files the rest of the buffer stays zero and the
        // format checks below fail.
        using (var fs = arq.OpenRead()) fs.ReadExactly(cabec, 0, (int)Math.Min(12, arq.Length));
        // The format is judged only from the first bytes (JPEG, PNG, or a RIFF container tagged
        // WE), not from the file extension.
        bool jpeg = cabec[0] == 0xFF && cabec[1] == 0xD8;
        bool png = cabec[0] == 0x89 && cabec[1] == 0x50 && cabec[2] == 0x4E && cabec[3] == 0x47;
        bool webp = cabec[0] == 'R' && cabec[1] == 'I' && cabec[2] == 'F' && cabec[3] == 'F'
                    && cabec[8] == 'W' && cabec[9] == 'E';
        if (!(jpeg || png || webp))
            throw new InvalidOperationException("Use uma imagem JPEG, PNG ou WEBP.");
        // Math.Abs keeps the file name free of a minus sign when the term still has a provisional
        // negative id. The random suffix keeps repeated attachments from clashing.
        var nome = $"termo_app_{Math.Abs(termoId)}_{Guid.NewGuid().ToString("N").Substring(0, 12)}.jpg";
        var arqDestino = _repo.CaminhoImagem(livro, "termo", nome);
        Directory.CreateDirectory(Path.GetDirectoryName(arqDestino)!);
        // The copy happens before the edit is recorded and overwrites any file with the same name.
        File.Copy(arquivoOrigem, arqDestino, true);
        string descricao;
        lock (livro)
            descricao = "Anexar imagem (" + face + ") ao termo "
                        + livro.Termos.FirstOrDefault(t => t.Id == termoId)?.NumeroTermo;
        Registrar(livro, new[]
        {
            new OperacaoEdicao { Tipo = TiposEdicao.Imagem, Descricao = descricao, TermoId = termoId, Face = face, NomeImagem = nome },
        }, null);
        return nome;
    }

    /// <summary>Altera o ano na data de registro dos termos indicados (apenas os com data dd/MM/yyyy válida e diferente).</summary>
    public int AlterarAnoDatas(LivroLocal livro, int ano, IEnumerable<int> ids)
    {
        if (ano is < 1800 or > 2100) throw new InvalidOperationException("Ano inválido (1800 a 2100).");
        List<ItemCampos> itens, inverso;
        lock (livro)
        {
            var porId = PorId(livro);
            // The pattern checks only the dd/MM/yyyy shape, not whether the date is real. Dates
            // already in the target year are skipped.
            var termos = ids.Where(porId.ContainsKey).Select(id => porId[id])
                .Where(t => System.Text.RegularExpressions.Regex.IsMatch(t.Campo("data_registro"), @"^\d{2}/\d{2}/\d{4}$")
                            && !t.Campo("data_registro").EndsWith("/" + ano)).ToList();
            itens = termos.Select(t => new ItemCampos
                { Id = t.Id, Campos = { ["data_registro"] = t.Campo("data_registro")[..6] + ano } }).ToList();
            inverso = termos.Select(t => new ItemCampos
                { Id = t.Id, Campos = { ["data_registro"] = t.Campo("data_registro") } }).ToList();
        }
        if (itens.Count == 0) return 0;
        var descricao = $"Ano {ano} na data de registro de {itens.Count} termo(s)";
        Registrar(livro, new[] { new OperacaoEdicao { Tipo = TiposEdicao.Campos, Descricao = descricao, Campos = itens } },
            new PassoDesfazer { Descricao = descricao, Operacoes = { new OperacaoEdicao { Tipo = TiposEdicao.Campos, Descricao = "Desfazer: " + descricao, Campos = inverso } } });
        return itens.Count;
    }

    /// <summary>Altera dados do cabeçalho no app (título/ano) e/ou os valores iniciais (termos novos).</summary>
    public void AlterarDadosLivro(LivroLocal livro, DadosLivroEdicao d)
    {
        DadosLivroEdicao inverso;
        // The inverse carries the old value only for fields this edit sets; the others stay null.
        // Ano and AlteraAno are always copied.
        lock (livro)
            inverso = new DadosLivroEdicao
            {
                Descricao = d.Descricao is null ? null : livro.Descricao,
                AlteraAno = d.AlteraAno, Ano = livro.Ano,
                TermoInicial = d.TermoInicial is null ? null : livro.TermoInicial,
                FolhaInicial = d.FolhaInicial is null ? null : livro.FolhaInicial,
                TermosPorFolha = d.TermosPorFolha is null ? null : livro.TermosPorFolha,
            };
        // Validation comes after the inverse is captured, but still before anything is recorded.
        if (d.AlteraAno && d.Ano is { } an && (an < 1800 || an > 2100))
            throw new InvalidOperationException("Ano do livro inválido.");
        Registrar(livro, new[] { new OperacaoEdicao { Tipo = TiposEdicao.Livro, Descricao = "Alterar os dados do livro", Livro = d } },
            new PassoDesfazer { Descricao = "Alterar os dados do livro", Operacoes = { new OperacaoEdicao { Tipo = TiposEdicao.Livro, Descricao = "Desfazer: dados do livro", Livro = inverso } } });
    }

    public string? ProximoDesfazer(LivroLocal livro)
    {
        // Gives the description of the step Desfazer would undo, or null when there is none.
        lock (livro) return livro.Desfazer.Count == 0 ? null : livro.Desfazer[^1].Descricao;
    }

    /// <summary>Desfaz o último passo (salvo ou ainda não sincronizado); devolve a descrição ou null.</summary>
    public string? Desfazer(LivroLocal livro)
    {
        PassoDesfazer? passo;
        lock (livro) passo = livro.Desfazer.LastOrDefault();
        if (passo is null) return null;
        // The operations are cloned, so changes made while cancelling provisional ids do not alter
        // the stored step being removed.
        var ops = passo.Operacoes.Select(o => o.Clonar()).ToList();
        _repo.Alterar(livro, l =>
        {
            l.Desfazer.Remove(passo);
            // Desfazer a inserção de termo(s) ainda não sincronizados cancela a inserção: remove também
            // as operações pendentes que se referem a esses registros provisórios.
            foreach (var exclusao in ops.Where(o => o.Tipo == TiposEdicao.Excluir).ToList())
            {
                // Only negative (provisional) ids can be cancelled in place; ids the server
                // already knows remain a real deletion.
                var provisorios = new HashSet<int>((exclusao.Ids ?? new()).Where(id => id < 0));
                // An insertion already sent may be on the server without its answer yet: its ids
                // stay in this exclusion, which goes after it with the ids the answer maps them to.
                provisorios.ExceptWith(l.Edicoes.Where(e => e.Tipo == TiposEdicao.Inserir && e.Estado == EstadoSync.Pendente && e.Enviada)
                    .SelectMany(e => e.Insercoes ?? new()).Select(i => i.TempId));
                // Only pending insertions not yet sent are cancelled in place.
                foreach (var e in l.Edicoes.Where(e => e.Tipo == TiposEdicao.Inserir && e.Estado == EstadoSync.Pendente).ToList())
                {
                    e.Insercoes?.RemoveAll(i => provisorios.Contains(i.TempId));
                    if (e.Insercoes is { Count: 0 }) l.Edicoes.Remove(e);
                }
                // Alguma operação posterior dependeu da provisória antes dessa inserção ser desfeita?
                foreach (var e in l.Edicoes) e.Numeracao?.RemoveAll(i => provisorios.Contains(i.Id));
                // Numbering edits that only touched cancelled terms become empty and are removed
                // from the queue.
                l.Edicoes.RemoveAll(e => e.Tipo == TiposEdicao.Numeracao && e.Numeracao is { Count: 0 });
                exclusao.Ids?.RemoveAll(provisorios.Contains);
                // The provisional terms are also removed from the local list, because no server
                // deletion will be sent for them.
                l.Termos.RemoveAll(t => provisorios.Contains(t.Id));
                // An exclusion left with no ids is dropped, so a fully cancelled insertion sends
                // nothing.
                if (exclusao.Ids is { Count: 0 }) ops.Remove(exclusao);
            }
        });
        Registrar(livro, ops, null); // o desfazer é registrado como uma nova edição
        // When every operation was cancelled, Registrar returns early without requesting a sync.
        // This call makes sure the queue changes above still get one.
        if (ops.Count == 0) _sync.Solicitar();
        return passo.Descricao;
    }

    public void DescartarEdicao(LivroLocal livro, string opId)
    {
        // Removes only the queued operation with that id; local terms and undo steps are not
        // touched.
        _repo.Alterar(livro, l => l.Edicoes.RemoveAll(e => e.Id == opId));
    }

    /// <summary>Reenvia edições com erro (volta para Pendente).</summary>
    public void TentarDeNovo(LivroLocal livro)
    {
        _repo.Alterar(livro, l =>
        {
            // Only operations marked Erro go back to Pendente, and their error message is cleared
            // before the sync request.
            foreach (var e in l.Edicoes.Where(e => e.Estado == EstadoSync.Erro))
            {
                e.Estado = EstadoSync.Pendente;
                e.Mensagem = "";
            }
        });
        _sync.Solicitar();
    }
}
