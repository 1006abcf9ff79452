using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalraRio.Nucleo;

/// <summary>
/// O que a acao=info responde — o retrato do livro e das opções de extração.
/// </summary>
public sealed class InfoExtracao
{
    public int LivroId { get; set; }
    public bool PdfUnico { get; set; }
    public int TotalPaginas { get; set; }
    public int Pendentes { get; set; }
    public int Processando { get; set; }
    public int Extraidos { get; set; }
    public int Erros { get; set; }
    public int Revisados { get; set; }

    /// <summary>
    /// Todos os termos do livro, quaisquer que sejam os status.
    /// </summary>
    public int Total { get; set; }

    /// <summary>
    /// Os modelos da ia que o servidor oferece.
    /// </summary>
    public List<ModeloIa> Modelos { get; set; } = new();

    /// <summary>
    /// Provedores de ia do cadastro.
    /// </summary>
    public List<string> Provedores { get; set; } = new();
    public string ModeloPadrao { get; set; } = "";
    public bool PodeServidor { get; set; }
    public bool PodeReprocessarTudo { get; set; }
    public int MaxServidor { get; set; } = 60;
    public TrabalhoServidor? Trabalho { get; set; }

    /// <summary>
    /// Quantos estão na fila de um modo.
    /// </summary>
    public int Quantos(ModoExtracao m) => m switch
    {
        ModoExtracao.Pendentes => Pendentes,
        ModoExtracao.PendentesErros => Pendentes + Erros,
        ModoExtracao.Erros => Erros,
        _ => Pendentes + Erros + Extraidos + Processando,
    };

    public static InfoExtracao De(JsonObject d)
    {
        // The counter keys are singular status names ("Pendente", "Erro" and so on). If
        // "contadores" or "livro" is missing, the node is null and is passed straight to the Json
        // helpers.
        var c = d["contadores"];
        var livro = d["livro"];
        return new InfoExtracao
        {
            LivroId = Json.Int(livro, "id"),
            PdfUnico = JsonPainel.Bool(livro, "pdf_unico"),
            TotalPaginas = Json.Int(livro, "total_paginas"),
            Pendentes = Json.Int(c, "Pendente"),
            Processando = Json.Int(c, "Processando"),
            Extraidos = Json.Int(c, "Extraido"),
            Erros = Json.Int(c, "Erro"),
            Revisados = Json.Int(c, "Revisado"),
            Total = Json.Int(d, "total"),
            Modelos = JsonPainel.Lista(d, "modelos")
                .Select(m => new ModeloIa(Json.Str(m, "valor"), Json.Str(m, "nome")))
                .ToList(),
            ModeloPadrao = Json.Str(d, "modelo_padrao"),
            Provedores = (d["provedores"] as JsonArray)?
                .Select(p => p?.ToString() ?? "").Where(p => p.Length > 0).ToList() ?? new(),
            PodeServidor = JsonPainel.Bool(d, "pode_servidor"),
            PodeReprocessarTudo = JsonPainel.Bool(d, "pode_reprocessar_tudo"),
            MaxServidor = Json.Int(d, "max_servidor", 60),
            Trabalho = TrabalhoServidor.De(d["job"]),
        };
    }
}
