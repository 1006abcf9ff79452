using System.Text.Json.Nodes;

namespace GalraRio.Nucleo;

/// <summary>
/// Camada de edição do livro feita direto no PC.
///
/// A edição é otimista: muda o que o operador vê na hora e registra a operação
/// pra mandar depois. Quando o Vênus responde, ele diz exatamente o que aceitou
/// e devolve os termos afetados, que são juntados por cima do livro local.
/// </summary>
public static class EdicaoLivro
{
    // Número no começo do texto. Sem dígitos no início, null: na ordenação
    // o número inválido fica no fim, nunca no início.
    public static long? Numero(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var t = s.Trim();
        int i = 0;
        while (i < t.Length && char.IsDigit(t[i])) i++;
        // A run of digits too long for a long fails TryParse and returns null, so the entry sorts
        // last. Examples: "12A" gives 12, "  7 fls" gives 7, and "A12" gives null.
        return i > 0 && long.TryParse(t[..i], out var n) ? n : null;
    }

    /// <summary>
    /// Any position not listed, such as "inteira", weighs the same as "superior".
    /// </summary>
    static int PesoPosicao(string p) => p switch
    {
        "superior" => 0, "meio" => 1, "inferior" => 2, _ => 0,
    };

    /// <summary>
    /// Text with no leading number sorts as long.MaxValue, so it falls to the end. The input index
    /// is the final key, so ties keep their incoming order.
    /// </summary>
    public static List<TermoLocal> Ordenados(IEnumerable<TermoLocal> termos) =>
        termos.Select((t, i) => (t, i))
              .OrderBy(x => Numero(x.t.NumeroTermo) ?? long.MaxValue)
              .ThenBy(x => Numero(x.t.Folha) ?? long.MaxValue)
              .ThenBy(x => x.t.PaginaNumero ?? int.MaxValue)
              .ThenBy(x => x.i)
              .Select(x => x.t).ToList();

    // A leitura fisica do PDF, para revisar o manuscrito ainda que o numero do
    // termo esteja errado.
    public static List<TermoLocal> OrdemFisica(IEnumerable<TermoLocal> termos)
    {
        var lista = Ordenados(termos);
        // The key is the entry instance. If the same instance appears twice in the input,
        // ToDictionary throws.
        var pos = lista.Select((t, i) => (t, i)).ToDictionary(x => x.t, x => x.i);
        return lista
            .OrderBy(t => t.PaginaNumero ?? int.MaxValue)
            .ThenBy(t => t.Id < 0 ? pos[t] : 0)
            .ThenBy(t => PesoPosicao(t.PosicaoNaPagina))
            .ThenBy(t => pos[t])
            .ToList();
    }

    public static void Ordenar(LivroLocal l) => l.Termos = Ordenados(l.Termos);

    /// <summary>As edições que ainda esperam envio, na ordem da fila.</summary>
    public static List<OperacaoEdicao> Pendentes(LivroLocal l) =>
        l.Edicoes.Where(e => e.Estado == EstadoSync.Pendente).ToList();

    /// <summary>Grava um campo no termo.</summary>
    static void Definir(TermoLocal t, string campo, string valor, LivroLocal l)
    {
        // Os campos editaveis do livro ficam no json, mas numero_termo e folha
        // sao colunas da tabela. Sem isso a correcao some na recarga.
        if (l.CamposEditaveis.Contains(campo) || campo is "numero_termo" or "folha")
            t.Campos[campo] = valor;
        if (campo == "numero_termo") t.NumeroTermo = valor;
        if (campo == "folha") t.Folha = valor;
    }

    /// <summary>
    /// Aplica uma operação por cima do livro local. Aplicar duas vezes a mesma
    /// coisa não estraga nada, que é o que torna seguro juntar a resposta do
    /// servidor em cima.
    /// </summary>
    public static void AplicarLocal(LivroLocal l, OperacaoEdicao op)
    {
        // ToDictionary throws if two entries share an id.
        var porId = l.Termos.ToDictionary(t => t.Id);
        switch (op.Tipo)
        {
            case TiposEdicao.Numeracao:
                foreach (var it in op.Numeracao ?? new())
                    if (porId.TryGetValue(it.Id, out var t))
                    {
                        // Numero and folha are written even when the book's editable fields do not
                        // list them.
                        Definir(t, "numero_termo", it.Numero, l);
                        Definir(t, "folha", it.Folha, l);
                    }
                break;

            case TiposEdicao.Excluir:
                var ids = (op.Ids ?? new()).ToHashSet();
                l.Termos.RemoveAll(t => ids.Contains(t.Id));
                // Sumiu o termo em que o operador estava? Larga a seleção.
                if (ids.Contains(l.TermoAtualId)) l.TermoAtualId = 0;
                break;

            case TiposEdicao.Inserir:
                foreach (var it in op.Insercoes ?? new())
                {
                    // The provisional id is already present when this insertion is applied a
                    // second time. Skipping it here keeps reapplication from duplicating the
                    // entry.
                    if (porId.ContainsKey(it.TempId)) continue;
                    porId.TryGetValue(it.ReferenciaId, out var anterior);
                    var novo = new TermoLocal
                    {
                        Id = it.TempId,
                        Status = "Pendente",
                        PaginaNumero = anterior?.PaginaNumero,
                        PosicaoNaPagina = "inteira",
                        Estado = EstadoSync.Sincronizado,
                    };
                    // Todos os campos do livro, vazios. Sem isso o termo novo
                    // nasce na interface sem os campos que aquele livro usa.
                    foreach (var c in l.CamposEditaveis) novo.Campos[c] = "";
                    Definir(novo, "numero_termo", it.Numero, l);
                    Definir(novo, "folha", it.Folha, l);
                    // The server copy starts equal to the fields, so a new entry shows no local
                    // difference until the operator types.
                    novo.CamposServidor = new(novo.Campos);
                    l.Termos.Add(novo);
                    // The entry is registered here so a later insertion in the same operation can
                    // use it as its reference.
                    porId[novo.Id] = novo;
                }
                break;

            case TiposEdicao.Faces:
                foreach (var it in op.Faces ?? new())
                {
                    if (!porId.TryGetValue(it.Id, out var t2)) continue;
                    t2.ImagemTermo = it.Frente;
                    t2.ImagemTermoVerso = it.Verso;
                    t2.RotacaoVisual = 0;   // a rotação já entrou na imagem
                }
                break;

            case TiposEdicao.Campos:
                foreach (var it in op.Campos ?? new())
                {
                    if (!porId.TryGetValue(it.Id, out var t3)) continue;
                    foreach (var (campo, valor) in it.Campos) Definir(t3, campo, valor, l);
                }
                break;

            case TiposEdicao.Livro:
                var dados = op.Livro ?? new();
                if (dados.Descricao != null) l.Descricao = dados.Descricao;
                if (dados.AlteraAno) l.Ano = dados.Ano;
                if (dados.TermoInicial is { } ti) l.TermoInicial = ti;
                if (dados.FolhaInicial is { } fi) l.FolhaInicial = fi;
                if (dados.TermosPorFolha is { } tpf) l.TermosPorFolha = tpf;
                break;

            case TiposEdicao.Imagem:
                // A imagem nova do termo: frente, verso ou extra.
                if (op.NomeImagem != null && porId.TryGetValue(op.TermoId, out var termoImg))
                {
                    if (op.Face == "extra")
                    {
                        if (!termoImg.ImagensExtras.Contains(op.NomeImagem)) termoImg.ImagensExtras.Add(op.NomeImagem);
                    }
                    else if (op.Face == "verso" && !string.IsNullOrEmpty(termoImg.ImagemTermo)) termoImg.ImagemTermoVerso = op.NomeImagem;
                    else termoImg.ImagemTermo = op.NomeImagem;
                    if (!l.Imagens.Any(x => x.Tipo == "termo" && x.Arquivo == op.NomeImagem))
                        l.Imagens.Add(new ImagemLocal { Tipo = "termo", Arquivo = op.NomeImagem, Baixada = true, ExisteNoServidor = true, Qualidade = "original" });
                }
                break;
        }
    }

    /// <summary>
    /// Reaplica por cima do livro só o que ainda não foi confirmado, na ordem
    /// em que aconteceu.
    /// </summary>
    public static void Reaplicar(LivroLocal l)
    {
        if (l.Edicoes.Count == 0) return;
        // Operations in error are not Sincronizado, so they are reapplied too.
        foreach (var op in l.Edicoes.Where(e => e.Estado != EstadoSync.Sincronizado)) AplicarLocal(l, op);
        Ordenar(l);
    }

    /// <summary>
    /// Troca os ids provisórios pelos que o servidor deu: no próprio termo, nas
    /// operações e na pilha de desfazer.
    /// </summary>
    public static void Remapear(LivroLocal l, IReadOnlyDictionary<int, int> mapa)
    {
        // Ids not in the map are left as they are.
        if (mapa.Count == 0) return;
        foreach (var t in l.Termos)
            if (t.Id < 0 && mapa.TryGetValue(t.Id, out var novo)) t.Id = novo;
        foreach (var op in l.Edicoes) op.Remapear(mapa);
        foreach (var passo in l.Desfazer) foreach (var op in passo.Operacoes) op.Remapear(mapa);
        // The selection follows a provisional entry to its new id.
        if (l.TermoAtualId < 0 && mapa.TryGetValue(l.TermoAtualId, out var atual)) l.TermoAtualId = atual;
    }

    public static int AplicarResposta(LivroLocal l, IReadOnlyList<OperacaoEdicao> enviadas, JsonObject resp)
    {
        int n = 0;
        var mapa = new Dictionary<int, int>();
        foreach (var r in (resp["resultados"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [])
        {
            var opId = Json.Str(r, "op_id");
            var op = l.Edicoes.FirstOrDefault(e => e.Id == opId);
            if (op == null) continue;
            var ok = r["ok"]?.GetValue<bool>() == true;
            var naoProcessada = r["nao_processada"]?.GetValue<bool>() == true;
            if (ok)
            {
                if (r["mapa"] is JsonObject m)
                    foreach (var (de, para) in m)
                        if (int.TryParse(de, out var idProvisorio) && para != null && int.TryParse(para.ToString(), out var idServidor))
                            mapa[idProvisorio] = idServidor;
                // A confirmed operation leaves the queue, so Reaplicar never applies it again on
                // top of the server data.
                l.Edicoes.Remove(op);
                n++;
            }
            else if (!naoProcessada)
            {
                op.Estado = EstadoSync.Erro;
                op.Mensagem = Json.Str(r, "mensagem", "O Vênus recusou esta edição.");
            }
        }
        // Ids are remapped before the returned entries are merged, so those entries find the local
        // entries under their server ids.
        Remapear(l, mapa);
        // A removed id that cannot be parsed becomes 0.
        var removidos = (resp["removidos"] as JsonArray)?.Select(x => int.TryParse(x?.ToString(), out var v) ? v : 0).ToHashSet() ?? new();
        if (removidos.Count > 0) l.Termos.RemoveAll(t => removidos.Contains(t.Id));
        foreach (var tj in (resp["termos"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
            AplicarTermoDoServidor(l, tj);
        if (resp["livro"] is JsonObject livro)
        {
            l.Descricao = Json.Str(livro, "descricao", l.Descricao);
            // Ano is always replaced. If the server omits it, the book loses its year.
            l.Ano = Json.IntOuNull(livro, "ano");
            l.TermoInicial = Json.Int(livro, "termo_inicial", l.TermoInicial);
            l.FolhaInicial = Json.Int(livro, "folha_inicial", l.FolhaInicial);
            l.TermosPorFolha = Json.Int(livro, "termos_por_folha", l.TermosPorFolha);
        }
        // The server state is laid down first, and then every operation not yet synchronized,
        // including ones in error, is drawn again on top.
        Reaplicar(l);       // o que ainda não voltou continua aparecendo
        Ordenar(l);
        return n;
    }

    /// <summary>
    /// Atualiza um termo com o que o servidor devolveu depois de salvar.
    ///
    /// Os campos do servidor ficam de lado; só passam a valer na tela quando o
    /// termo não tem nada do operador ainda na fila, pra não desfazer a digitação.
    /// </summary>
    public static void AplicarTermoDoServidor(LivroLocal l, JsonObject tj)
    {
        var id = Json.Int(tj, "id");
        var atual = l.Termos.FirstOrDefault(x => x.Id == id);
        if (atual == null)
        {
            // Termo que outro PC criou: entra na tabela agora.
            l.Termos.Add(RepositorioLocal.MesclarTermo(null, tj, l.CamposEditaveis));
            return;
        }
        RepositorioLocal.AplicarInfoServidor(atual, tj);
        var camposServidor = RepositorioLocal.CamposDe(tj, l.CamposEditaveis);
        atual.CamposServidor = camposServidor;
        atual.HashBase = Json.Str(tj, "hash");
        // Only an entry with nothing pending takes the server fields. Otherwise the operator's
        // edits would be overwritten.
        if (atual.Estado == EstadoSync.Sincronizado)
        {
            atual.Campos = new(camposServidor);
            atual.NumeroTermo = atual.Campo("numero_termo");
            atual.Folha = atual.Campo("folha");
        }
    }

    // O diagnóstico não olha texto. Só o que é verificável: número repetido,
    // falta, termo sem imagem, ordem e folha.
    public static DiagnosticoSequencia Diagnosticar(LivroLocal l)
    {
        var diag = new DiagnosticoSequencia();
        var lista = Ordenados(l.Termos);
        // Números repetidos
        foreach (var g in lista.Where(t => Numero(t.NumeroTermo) != null)
            .GroupBy(t => Numero(t.NumeroTermo)).Where(g => g.Count() > 1))
            foreach (var t in g) diag.Duplicados.Add(t.Id);
        foreach (var t in lista)
        {
            if (Numero(t.NumeroTermo) == null) diag.SemNumero.Add(t.Id);
            if (!t.Faltante && !t.Imagens().Any()) diag.SemImagem.Add(t.Id);
        }
        // Furo: espera o próximo número dentro da ordenação
        long? esperado = null;
        foreach (var t in lista)
        {
            var n = Numero(t.NumeroTermo);
            if (n == null) continue;
            // A repeated number (n equal to esperado) is not a gap. For example, 3 followed by 6
            // flags the 6 and lists 4 and 5 as missing, up to 500 missing numbers in total.
            if (esperado != null && n > esperado + 1)
            {
                diag.DepoisDeSalto.Add(t.Id);
                for (long f = esperado.Value + 1; f < n && diag.NumerosFaltando.Count < 500; f++)
                    diag.NumerosFaltando.Add((int)f);
            }
            esperado = n;
        }
        // Numero fora da ordem física do livro
        var ordemFisica = OrdemFisica(l.Termos).Where(t => t.PaginaNumero != null && Numero(t.NumeroTermo) != null).ToList();
        // Both sides are non-null here because the filter above drops entries with no page or no
        // number.
        for (int i = 1; i < ordemFisica.Count; i++)
            if (Numero(ordemFisica[i].NumeroTermo) < Numero(ordemFisica[i - 1].NumeroTermo))
                diag.ForaDeOrdem.Add(ordemFisica[i].Id);
        // A folha não pode voltar nem pular mais de uma
        long? folhaAnt = null;
        foreach (var t in lista)
        {
            var f = Numero(t.Folha);
            if (f == null) continue;
            // The sequence 10, 10, 11 passes. In 10, 12 the 12 is flagged, and in 11, 10 the 10 is
            // flagged.
            if (folhaAnt != null && (f < folhaAnt || f > folhaAnt + 1)) diag.FolhaIrregular.Add(t.Id);
            folhaAnt = f;
        }
        return diag;
    }
}
