using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace GalraRio.Nucleo;

/// <summary>
/// Resultado do envio de 1 documento.
/// </summary>
public sealed class ResultadoEnvio
{
    /// <summary>Documento enviado.</summary>
    public int Id { get; set; }
    /// <summary>Termo consolidado.</summary>
    public JsonObject? Termo { get; set; }
    /// <summary>Indica se o envio teve sucesso.</summary>
    public bool Ok { get; set; }
    /// <summary>Mensagem curta para log/diagnóstico.</summary>
    public string Mensagem { get; set; } = "";
    /// <summary>Indica se houve conflito no envio.</summary>
    public bool Conflito { get; set; }
}

/// <summary>Item do envio direto: HASH de origem + campos + rotação.</summary>
public sealed class ItemEnvio
{
    public int Id { get; set; }
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string HashBase { get; set; } = "";
    /// <summary>
    /// Starts as an empty dictionary, so a new item never has null fields. Field values are held
    /// only as strings.
    /// </summary>
    public Dictionary<string, string> Campos { get; set; } = new();
    /// <summary>Rotação em graus.</summary>
    public int Rotacao { get; set; }
    /// <summary>
    /// A new item is the "frente" side until another side is set.
    /// </summary>
    public string Face { get; set; } = "frente";
}
