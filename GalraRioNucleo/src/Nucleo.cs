/*
 * Holds the core helpers: lenient reads of JSON fields, the application's name and version, and
 * file writes that go through a temporary file and keep a .bak of the previous content. GravarJson
 * and LerJson share one set of serializer options, so files written in snake_case with enum names
 * read back the same way. LerJson falls back to the .bak that GravarTexto leaves when the main
 * file is missing, blank or unreadable. The license types at the end are plain data plus an
 * exception carrying an error code.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalraRio.Nucleo;

/// <summary>Acesso tolerante a JSON (campos vêm ora como string, ora como número).</summary>
public static class Json
{
    public static string Str(JsonNode? o, string chave, string padrao = "")
    {
        var n = o?[chave];
        if (n == null) return padrao;
        try
        {
            // Strings give their value, numbers their JSON text, booleans "1" or "0", JSON null
            // the default, and objects or arrays their serialized JSON; any exception during
            // conversion also yields the default.
            return n.GetValueKind() switch
            {
                JsonValueKind.String => n.GetValue<string>(),
                JsonValueKind.Number => n.ToJsonString(),
                JsonValueKind.True => "1",
                JsonValueKind.False => "0",
                JsonValueKind.Null => padrao,
                _ => n.ToJsonString(),
            };
        }
        catch { return padrao; }
    }

    public static string? StrOuNull(JsonNode? o, string chave)
    {
        var n = o?[chave];
        if (n == null || n.GetValueKind() == JsonValueKind.Null) return null;
        return Str(o, chave);
    }

    public static int Int(JsonNode? o, string chave, int padrao = 0) =>
        IntOuNull(o, chave) ?? padrao;

    public static int? IntOuNull(JsonNode? o, string chave)
    {
        var s = StrOuNull(o, chave);
        if (s == null) return null;
        // A plain integer parses directly; otherwise the text is read as a culture-invariant
        // double and truncated toward zero, so "3.9" gives 3 and "-2.5" gives -2; anything else
        // yields null.
        if (int.TryParse(s, out var v)) return v;
        if (double.TryParse(s, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var d)) return (int)d;
        return null;
    }

    public static long Long(JsonNode? o, string chave)
    {
        // TryParse leaves v at 0 when the field is missing, null or not an integer literal, so
        // "12.5" returns 0.
        long.TryParse(StrOuNull(o, chave), out var v);
        return v;
    }
}

/// <summary>Identidade do aplicativo.</summary>
public static class AppInfo
{
    public const string Nome = "EvvoTro Vênus OCR";
    public const string Software = "venusocr";
    /// <summary>Prefixo humano da chave de licença.</summary>
    public const string PrefixoChave = "VOC";
    /// <summary>Versão legível, sem o sufixo de commit (ex.: 1.6.3).</summary>
    public static string Versao { get; } = LerVersao();

    static string LerVersao()
    {
        var asm = typeof(AppInfo).Assembly;
        // InformationalVersion traz o commit (ex.: 1.6.3+abc1234); para exibir, usa só o número
        // da versão.
        var info = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            // Cuts at the first '+' only when it is not the first character, so "1.6.3+abc1234"
            // becomes "1.6.3".
            var m = info.IndexOf('+');
            return m > 0 ? info[..m] : info;
        }
        var v = asm.GetName().Version;
        return v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>
    /// Any system that is neither Windows nor macOS is reported as Linux.
    /// </summary>
    public static string Sistema() =>
        OperatingSystem.IsWindows() ? "Windows " + Environment.OSVersion.Version :
        OperatingSystem.IsMacOS() ? "macOS " + Environment.OSVersion.Version :
        "Linux " + Environment.OSVersion.Version;
}

/// <summary>Leitura e escrita de arquivos de forma segura (gravação atômica + tentativa do .bak).</summary>
public static class ArquivoSeguro
{
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    public static void GravarTexto(string caminho, string conteudo)
    {
        var dir = Path.GetDirectoryName(caminho);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // New content goes to a sibling .tmp file, overwritten if one is left over, so the
        // destination is only swapped once the bytes are complete.
        var tmp = caminho + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var bytes = new UTF8Encoding(false).GetBytes(conteudo);
            fs.Write(bytes, 0, bytes.Length);
            fs.Flush(true);
        }
        if (File.Exists(caminho))
        {
            // File.Replace swaps in the .tmp and keeps the old file as .bak in one call; if the
            // platform lacks it or it raises an I/O error, the old file is copied to .bak and the
            // move below overwrites the destination.
            try { File.Replace(tmp, caminho, caminho + ".bak", true); return; }
            catch (PlatformNotSupportedException) { File.Copy(caminho, caminho + ".bak", true); }
            catch (IOException) { File.Copy(caminho, caminho + ".bak", true); }
        }
        File.Move(tmp, caminho, true);
    }

    public static void GravarJson<T>(string caminho, T objeto) =>
        GravarTexto(caminho, JsonSerializer.Serialize(objeto, Json));

    /// <summary>Lê o arquivo principal e, se falhar, o .bak; nunca lança.</summary>
    public static T? LerJson<T>(string caminho) where T : class
    {
        // Tries the main file, then the .bak; a missing or blank file, invalid JSON, an I/O error
        // or a null result moves to the next, and null comes back when neither yields an object.
        foreach (var c in new[] { caminho, caminho + ".bak" })
        {
            try
            {
                if (!File.Exists(c)) continue;
                var txt = File.ReadAllText(c, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(txt)) continue;
                var o = JsonSerializer.Deserialize<T>(txt, Json);
                if (o != null) return o;
            }
            catch (JsonException) { }
            catch (IOException) { }
        }
        return null;
    }
}

// ---------------------------------------------------------------------------
// Licença
// ---------------------------------------------------------------------------

/// <summary>Conteúdo da licença EvvoTro.</summary>
public sealed class LicencaEvvoTro
{
    public int V { get; init; }
    public string Software { get; init; } = "";
    public int Id { get; init; }
    public string ChaveFinal { get; init; } = "";
    public string ClienteNome { get; init; } = "";
    public string? ClienteDocumento { get; init; }
    public string? ClienteCns { get; init; }
    public string Plano { get; init; } = "";
    public List<string> Modulos { get; init; } = new();
    /// <summary>
    /// An empty module list means no restriction, so every module name passes; otherwise the name
    /// must match an entry exactly.
    /// </summary>
    public bool TemModulo(string m) => Modulos.Count == 0 || Modulos.Contains(m);

    /// <summary>Validade da assinatura.</summary>
    public DateTime? Validade { get; init; }
    public int Estacoes { get; init; }

    /// <summary>Máquina para a qual foi emitida.</summary>
    public string Maquina { get; init; } = "";

    public DateTime EmitidaEm { get; init; }

    public DateTime RenovarAte { get; init; }
}

/// <summary>Resultado da leitura/verificação de uma licença.</summary>
public sealed record ResultadoLicenca(
    SituacaoLicenca Situacao,
    LicencaEvvoTro? Licenca,
    string Mensagem,
    bool Offline)
{
    public bool Valida => Situacao == SituacaoLicenca.Valida;
}

/// <summary>Erro de ativação com mensagem pronta para o usuário.</summary>
public sealed class ErroAtivacao : Exception
{
    public string Codigo { get; }
    public ErroAtivacao(string codigo, string mensagem) : base(mensagem) => Codigo = codigo;
}
