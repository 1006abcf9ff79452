/*
 * Describes one offline correction as a queued record: the common fields identify and track it,
 * and only the list or fields that match Tipo carry its data. ParaServidor turns the record into
 * the API JSON, keyed by op_id. Remapear swaps negative temporary term ids for real ones once they
 * are known. Clonar yields a second, separately tracked entry with its own copied lists, and
 * Exclui lets callers check whether a queued deletion covers a given term.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalraRio.Nucleo;

/// <summary>
/// Operação de correção feita offline, enfileirada para sincronização
/// na mesma ordem em que aconteceu.
/// </summary>
public sealed class OperacaoEdicao
{
    /// <summary>
    /// Thirty-two hex digits without dashes, sent as op_id, so each queued entry gets its own
    /// value, clones included.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>numeracao | excluir | inserir | faces | campos | livro</summary>
    public string Tipo { get; set; } = "";
    public string Descricao { get; set; } = "";
    public DateTime CriadaEm { get; set; } = DateTime.Now;
    public EstadoSync Estado { get; set; } = EstadoSync.Pendente;
    public string Mensagem { get; set; } = "";
    /// <summary>Já saiu para o Vênus ao menos uma vez: pode estar aplicada lá sem a resposta ter voltado.</summary>
    public bool Enviada { get; set; }

    // ---- Dados específicos de cada tipo ----
    public List<ItemNumeracao>? Numeracao { get; set; }
    /// <summary>
    /// Term ids removed by an Excluir operation; Remapear rewrites them in place.
    /// </summary>
    public List<int>? Ids { get; set; }
    public List<ItemInsercao>? Insercoes { get; set; }
    public List<ItemFaces>? Faces { get; set; }
    public List<ItemCampos>? Campos { get; set; }
    public DadosLivroEdicao? Livro { get; set; }
    public int TermoId { get; set; }
    public string? Face { get; set; }
    public string? NomeImagem { get; set; }
    /// <summary>Os bytes da imagem anexada, só em memória; vazio, a sincronização lê do disco.</summary>
    [JsonIgnore] public byte[] Bytes { get; set; } = Array.Empty<byte>();

    /// <summary>Verdadeiro quando a operação exclui o termo indicado.</summary>
    public bool Exclui(int id) => Tipo == TiposEdicao.Excluir && Ids is not null && Ids.Contains(id);

    /// <summary>Serialização para envio ao servidor (contrato da API).</summary>
    public JsonObject ParaServidor()
    {
        var o = new JsonObject { ["op_id"] = Id, ["tipo"] = Tipo };
        // A Tipo that matches no case still yields an object holding only op_id and tipo.
        switch (Tipo)
        {
            case TiposEdicao.Numeracao:
                // A null list is sent as an empty array rather than left out.
                o["itens"] = new JsonArray((Numeracao ?? new()).Select(i => (JsonNode)new JsonObject
                {
                    ["id"] = i.Id, ["numero_termo"] = i.Numero, ["folha"] = i.Folha
                }).ToArray());
                break;
            case TiposEdicao.Excluir:
                o["ids"] = new JsonArray((Ids ?? new()).Select(i => (JsonNode)JsonValue.Create(i)).ToArray());
                break;
            case TiposEdicao.Inserir:
                o["itens"] = new JsonArray((Insercoes ?? new()).Select(i => (JsonNode)new JsonObject
                {
                    ["temp_id"] = i.TempId, ["numero_termo"] = i.Numero,
                    ["folha"] = i.Folha, ["referencia_id"] = i.ReferenciaId
                }).ToArray());
                break;
            case TiposEdicao.Faces:
                o["itens"] = new JsonArray((Faces ?? new()).Select(i => (JsonNode)new JsonObject
                {
                    ["id"] = i.Id, ["frente"] = i.Frente, ["verso"] = i.Verso
                }).ToArray());
                break;
            case TiposEdicao.Campos:
                o["itens"] = new JsonArray((Campos ?? new()).Select(i =>
                {
                    var campos = new JsonObject();
                    // Each key is copied as a string value into a nested campos object, so the
                    // item's field names become JSON keys.
                    foreach (var (k, v) in i.Campos) campos[k] = v;
                    return (JsonNode)new JsonObject { ["id"] = i.Id, ["campos"] = campos };
                }).ToArray());
                break;
            case TiposEdicao.Livro:
                var d = Livro ?? new DadosLivroEdicao();
                var dados = new JsonObject();
                if (d.Descricao is not null) dados["descricao"] = d.Descricao;
                // Ano is written whenever AlteraAno is set, even when it is null, while the other
                // fields are written only when they are non-null. For example, AlteraAno with a
                // null Ano and only TermoInicial 5 gives {"ano": null, "termo_inicial": 5}.
                if (d.AlteraAno) dados["ano"] = d.Ano;
                if (d.TermoInicial is not null) dados["termo_inicial"] = d.TermoInicial;
                if (d.FolhaInicial is not null) dados["folha_inicial"] = d.FolhaInicial;
                if (d.TermosPorFolha is not null) dados["termos_por_folha"] = d.TermosPorFolha;
                o["dados"] = dados;
                break;
        }
        return o;
    }

    /// <summary>IDs temporários viram IDs de verdade depois do envio.</summary>
    public void Remapear(IReadOnlyDictionary<int, int> mapa)
    {
        // Only negative ids found in the map change: with mapa {-3: 812}, -3 becomes 812, while -5
        // and 7 stay as they are.
        int M(int id) => id < 0 && mapa.TryGetValue(id, out var real) ? real : id;
        foreach (var i in Numeracao ?? new()) i.Id = M(i.Id);
        if (Ids is not null)
            for (var k = 0; k < Ids.Count; k++) Ids[k] = M(Ids[k]);
        // Inserted items keep their own TempId; only the term they refer to is remapped.
        foreach (var i in Insercoes ?? new()) i.ReferenciaId = M(i.ReferenciaId);
        foreach (var i in Faces ?? new()) i.Id = M(i.Id);
        foreach (var i in Campos ?? new()) i.Id = M(i.Id);
        TermoId = M(TermoId);
    }

    /// <summary>Cópia independente (para enfileirar duas vezes, p.ex. inverter 2↔3).</summary>
    public OperacaoEdicao Clonar()
    {
        // MemberwiseClone copies every field. The identity, timestamp, state and message are then
        // reset, so the clone is tracked as a new pending entry.
        var c = (OperacaoEdicao)MemberwiseClone();
        c.Id = Guid.NewGuid().ToString("N");
        c.CriadaEm = DateTime.Now;
        c.Estado = EstadoSync.Pendente;
        c.Mensagem = "";
        // The item lists are rebuilt item by item, so editing or remapping one copy leaves the
        // other untouched.
        c.Numeracao = Numeracao?.Select(i => new ItemNumeracao { Id = i.Id, Numero = i.Numero, Folha = i.Folha }).ToList();
        c.Ids = Ids is null ? null : new List<int>(Ids);
        c.Insercoes = Insercoes?.Select(i => new ItemInsercao
        { TempId = i.TempId, Numero = i.Numero, Folha = i.Folha, ReferenciaId = i.ReferenciaId }).ToList();
        c.Faces = Faces?.Select(i => new ItemFaces { Id = i.Id, Frente = i.Frente, Verso = i.Verso }).ToList();
        c.Campos = Campos?.Select(i => new ItemCampos { Id = i.Id, Campos = new(i.Campos) }).ToList();
        return c;
    }
}

/// <summary>
/// One renumbered term: its id plus the new term number and sheet, kept as strings and sent as
/// numero_termo and folha.
/// </summary>
public sealed class ItemNumeracao
{
    public int Id { get; set; }
    public string Numero { get; set; } = "";
    public string Folha { get; set; } = "";
}

/// <summary>
/// ReferenciaId is remapped like the other term ids, while TempId is sent unchanged as temp_id.
/// </summary>
public sealed class ItemInsercao
{
    public int TempId { get; set; }
    public int ReferenciaId { get; set; }
    public string Numero { get; set; } = "";
    public string Folha { get; set; } = "";
}

public sealed class ItemFaces
{
    public int Id { get; set; }
    public string? Frente { get; set; }
    public string? Verso { get; set; }
}

public sealed class ItemCampos
{
    public int Id { get; set; }
    public Dictionary<string, string> Campos { get; set; } = new();
}

/// <summary>
/// Book-level edits; ParaServidor leaves out any nullable field that is null, except Ano when
/// AlteraAno is set.
/// </summary>
public sealed class DadosLivroEdicao
{
    public string? Descricao { get; set; }
    public bool AlteraAno { get; set; }
    public int? Ano { get; set; }
    public int? TermoInicial { get; set; }
    public int? FolhaInicial { get; set; }
    public int? TermosPorFolha { get; set; }
}
