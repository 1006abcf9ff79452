/*
 * Activates and checks a software license bound to this computer. A typed key is normalized and
 * checksum-checked, then posted to the activation portal with a hashed machine id; the signed
 * license that comes back is verified and stored in a JSON file together with the key and a
 * last-use time. Conferir verifies offline, checking the ECDSA signature first and then version,
 * software, machine, clock rollback, expiry and renewal deadline, stopping at the first failure.
 * RevalidarAsync refreshes the stored license, falls back to the stored copy when the portal is
 * unreachable or errs, and deletes it on a definitive rejection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace GalraRio.Nucleo;

/// <summary>
/// Ativação do GalraRio no portal de ativação. A licença é assinada e marcada com o
/// software, e cada software só aceita a sua.
/// </summary>
public sealed class AtivacaoEvvoTro
{
    public const string UrlPadrao = "https://ativacao.portal.example/ativacao/public";

    /// <summary>
    /// PEM public key Conferir verifies signatures with, unless the constructor is given another
    /// one.
    /// </summary>
    public const string ChavePublicaPem =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEukxMWBDvjv2XMe4246M7My2Q6yfY\r\n" +
        "68u5yst3SzaBQgdwEk3ohyf8ioqGm7+jVQtxCjoHKmiutk3DCtKa569PWA==\r\n" +
        "-----END PUBLIC KEY-----";

    private const string Alfabeto = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    /// <summary>
    /// Shared client with a 20-second timeout, used whenever the constructor receives no
    /// HttpClient.
    /// </summary>
    private static readonly HttpClient HttpPadrao = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly string _software, _prefixo, _pem, _urlBase, _pasta;
    private readonly HttpClient _http;
    /// <summary>
    /// Source of the raw machine id; IdMaquina hashes whatever it returns.
    /// </summary>
    private readonly Func<string> _idBruto;
    /// <summary>
    /// Clock used by every time check and last-use stamp, replaceable through the constructor.
    /// </summary>
    private readonly Func<DateTime> _agoraUtc;

    public AtivacaoEvvoTro(
        string software = "venusocr",
        string prefixo = "VOC",
        string? chavePublicaPem = null,
        string? urlBase = null,
        string? pastaDados = null,
        HttpClient? http = null,
        Func<string>? idBrutoMaquina = null,
        Func<DateTime>? agoraUtc = null)
    {
        _software = software;
        // Upper-cased because NormalizarChave compares it against upper-cased input.
        _prefixo = prefixo.ToUpperInvariant();
        _pem = chavePublicaPem ?? ChavePublicaPem;
        _urlBase = (urlBase ?? UrlPadrao).TrimEnd('/');
        // By default the data folder sits next to Pastas.Raiz, in a sibling named after the
        // software.
        _pasta = pastaDados ?? Path.Combine(Path.GetDirectoryName(Pastas.Raiz)!, software);
        _http = http ?? HttpPadrao;
        _idBruto = idBrutoMaquina ?? IdBrutoDoComputador;
        _agoraUtc = agoraUtc ?? (() => DateTime.UtcNow);

        var host = new Uri(_urlBase).Host;
        if (!_urlBase.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
            host is not ("localhost" or "127.0.0.1"))
            throw new ArgumentException("O portal de ativação precisa de HTTPS.");
    }

    private string ArquivoLicenca => Path.Combine(_pasta, "licenca.json");

    /// <summary>Normaliza o que a pessoa digitou: maiúsculas, sem espaços, I/L/O corrigidos. Null = inválida.</summary>
    public string? NormalizarChave(string digitada)
    {
        string limpo = new((digitada ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        string s = limpo.ToUpperInvariant();
        // Fewer than 4 characters cannot hold a prefix plus payload.
        if (s.Length < 4) return null;
        // The prefix is taken before dashes are removed and before the O/I/L mapping, so
        // "VOC-ABC…" and "VOCABC…" both work, while "V0C" does not match "VOC".
        string prefixo = s[..3];
        if (prefixo != _prefixo) return null;
        // Corrige O→0, I/L→1 antes de conferir o alfabeto.
        string payload = s[3..].Replace("-", "").Replace('O', '0').Replace('I', '1').Replace('L', '1');
        // After dashes are removed, exactly 20 symbols must remain: 19 body symbols plus one check
        // digit.
        if (payload.Length != 20 || payload.Any(c => !Alfabeto.Contains(c))) return null;
        string corpo = payload[..19];
        if (DigitoVerificador(prefixo, corpo) != payload[19]) return null;
        // Returns the canonical form, e.g. prefix plus "-ABCDE-FGHJK-MNPQR-STVWX", so any spacing,
        // case or dash layout the user typed maps to one stored key.
        return $"{prefixo}-{payload[..5]}-{payload[5..10]}-{payload[10..15]}-{payload[15..20]}";
    }

    public static char DigitoVerificador(string prefixo, string corpo19)
    {
        byte[] h = SHA256.HashData(Encoding.ASCII.GetBytes(prefixo + "-" + corpo19));
        // The top 5 bits of the first hash byte give 0 to 31: a first byte of 0xA7 (167) shifts to
        // 20, which selects 'M'.
        return Alfabeto[h[0] >> 3];
    }

    /// <summary>Id estável da máquina, ligado ao software.</summary>
    public string IdMaquina()
    {
        // Trimming and lower-casing make the id stable across case or whitespace differences in
        // the source.
        string idOriginal = (_idBruto() ?? "").Trim().ToLowerInvariant();
        // Appending the software name before hashing gives each software a different 64-character
        // lowercase hex id on the same computer.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(idOriginal + ":" + _software)))
            .ToLowerInvariant();
    }

    public static string IdBrutoDoComputador()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Reads the 64-bit registry view so the value is found even from a 32-bit process.
                using var chave = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return chave?.GetValue("MachineGuid") as string ?? "";
            }
            if (OperatingSystem.IsMacOS())
            {
                var psi = new System.Diagnostics.ProcessStartInfo("ioreg", "-rd1 -c IOPlatformExpertDevice")
                {
                    RedirectStandardOutput = true, UseShellExecute = false,
                };
                using var p = System.Diagnostics.Process.Start(psi)!;
                // Output is read to the end before waiting, so a full pipe cannot block the child
                // process.
                string saida = p.StandardOutput.ReadToEnd();
                p.WaitForExit(5000);
                var linha = saida.Split('\n').FirstOrDefault(l => l.Contains("IOPlatformUUID"));
                if (linha is not null)
                {
                    var partes = linha.Split('"');
                    // A line like "IOPlatformUUID" = "value" splits on quotes into five pieces,
                    // and index 3 is the value.
                    if (partes.Length >= 4) return partes[3];
                }
                return "";
            }
            // On other systems the first machine-id file that exists wins; if none exists, the
            // method falls through and returns an empty string.
            foreach (string caminho in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                if (File.Exists(caminho)) return File.ReadAllText(caminho).Trim();
        }
        catch { }
        // Any failure on any platform also yields an empty string rather than an exception.
        return "";
    }

    // --- confere a licença guardada, offline ---

    public ResultadoLicenca Conferir(string? licenca, DateTime? ultimoUsoUtc, bool offline = true)
    {
        if (string.IsNullOrWhiteSpace(licenca))
            return new ResultadoLicenca(SituacaoLicenca.SemLicenca, null, "Este computador ainda não foi ativado.", offline);

        // A license is "payload.signature", both base64url; anything other than two parts is
        // rejected before any decoding.
        var partes = licenca.Trim().Split('.');
        if (partes.Length != 2)
            return new ResultadoLicenca(SituacaoLicenca.AssinaturaInvalida, null,
                "A licença guardada está danificada. Ative novamente.", offline);

        bool assinaturaOk;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(_pem);
            // The signature covers the ASCII bytes of the still-encoded payload text, not the
            // decoded JSON, so both must reach Conferir exactly as the portal produced them.
            assinaturaOk = ecdsa.VerifyData(Encoding.ASCII.GetBytes(partes[0]), Base64Url(partes[1]),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch { assinaturaOk = false; }
        if (!assinaturaOk)
            return new ResultadoLicenca(SituacaoLicenca.AssinaturaInvalida, null,
                "A licença guardada não é válida. Ative novamente.", offline);

        LicencaEvvoTro lic;
        // Content is parsed only after the signature passes, and any parse failure is reported as
        // an invalid license.
        try { lic = LerConteudo(partes[0]); }
        catch { return new ResultadoLicenca(SituacaoLicenca.AssinaturaInvalida, null,
            "A licença guardada não pôde ser lida. Ative novamente.", offline); }

        if (lic.V != 1)
            return new ResultadoLicenca(SituacaoLicenca.AssinaturaInvalida, lic,
                "Formato de licença desconhecido. Atualize o aplicativo.", offline);
        if (lic.Software != _software)
            return new ResultadoLicenca(SituacaoLicenca.OutroSoftware, lic,
                "Esta licença é de outro software da EvvoTro.", offline);
        // Comparing against this computer's hashed id is what makes a license copied to another
        // computer fail here.
        if (!string.Equals(lic.Maquina, IdMaquina(), StringComparison.OrdinalIgnoreCase))
            return new ResultadoLicenca(SituacaoLicenca.OutroComputador, lic,
                "Esta licença foi ativada em outro computador. Ative a chave neste computador.", offline);

        DateTime agora = _agoraUtc();
        // Tolera até um dia de relógio atrás da marca de último uso.
        if (ultimoUsoUtc is { } ultimo && agora < ultimo.AddDays(-1))
            return new ResultadoLicenca(SituacaoLicenca.RelogioAtrasado, lic,
                "O relógio do computador está atrasado. Acerte a data e a hora para continuar.", offline);
        // Compares local calendar days, so the license still works on its last valid day and fails
        // from the next day on.
        if (lic.Validade is { } val && agora.ToLocalTime().Date > val.Date)
            return new ResultadoLicenca(SituacaoLicenca.Vencida, lic,
                $"A licença venceu em {val:dd/MM/yyyy}. Fale com a EvvoTro para renovar.", offline);
        // Compared in UTC, because RenovarAte is parsed as universal time.
        if (agora > lic.RenovarAte)
            return new ResultadoLicenca(SituacaoLicenca.RenovacaoAtrasada, lic,
                "O aplicativo está há mais de 30 dias sem confirmar a licença. Conecte-se à internet para continuar.",
                offline);

        return new ResultadoLicenca(SituacaoLicenca.Valida, lic, "", offline);
    }

    private static LicencaEvvoTro LerConteudo(string corpoB64)
    {
        // Any decoding, JSON or missing-field error propagates as an exception, which Conferir
        // turns into AssinaturaInvalida.
        var json = JsonNode.Parse(Encoding.UTF8.GetString(Base64Url(corpoB64))) as JsonObject
                   ?? throw new FormatException();
        // AssumeUniversal together with AdjustToUniversal yields UTC values, so they compare
        // correctly with the UTC clock.
        DateTime Data(string k) => DateTime.Parse(Json.Str(json, k),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
        var c = json["cliente"] as JsonObject;
        string? validade = Json.StrOuNull(json, "validade");
        return new LicencaEvvoTro
        {
            V = Json.Int(json, "v"), Id = Json.Int(json, "id"), Software = Json.Str(json, "software"),
            ChaveFinal = Json.Str(json, "chave_final"), ClienteNome = Json.Str(c, "nome"),
            ClienteDocumento = Json.StrOuNull(c, "documento"), ClienteCns = Json.StrOuNull(c, "cns"),
            Plano = Json.Str(json, "plano"),
            Validade = validade is null ? null
                : DateTime.ParseExact(validade, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            Estacoes = Json.Int(json, "estacoes"),
            Modulos = (json["modulos"] as JsonArray)?.Select(n => n?.GetValue<string>() ?? "")
                .Where(s => s.Length > 0).ToList() ?? [],
            Maquina = Json.Str(json, "maquina"),
            EmitidaEm = Data("emitida_em"), RenovarAte = Data("renovar_ate"),
        };
    }

    private static byte[] Base64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding base64url drops: length 3 gets one "=", and length 2 gets two; a
        // length of 1 gets none, so the decode fails.
        s += (s.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };
        return Convert.FromBase64String(s);
    }

    // --- estado guardado e comunicação com o portal ---

    private sealed class Guardada
    {
        public string Chave { get; set; } = "";
        public string Licenca { get; set; } = "";
        public DateTime? UltimoUso { get; set; }
    }

    private Guardada? Ler() => ArquivoSeguro.LerJson<Guardada>(ArquivoLicenca);
    private void Gravar(Guardada g) => ArquivoSeguro.GravarJson(ArquivoLicenca, g);
    private void Apagar()
    {
        // Also removes the .bak copy next to the file; deletion errors are ignored.
        try { File.Delete(ArquivoLicenca); File.Delete(ArquivoLicenca + ".bak"); } catch { }
    }
    public string? ChaveGuardada => Ler()?.Chave;

    private async System.Threading.Tasks.Task<JsonObject> PostAsync(
        string rota, JsonObject corpo, System.Threading.CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, _urlBase + "/api/v1/" + rota)
        {
            Content = new StringContent(corpo.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        req.Headers.UserAgent.Add(new ProductInfoHeaderValue("EvvoTro-" + _software, AppInfo.Versao));
        HttpResponseMessage resp;
        // Transport errors and timeouts, including cancellation through ct, all become
        // "sem_conexao".
        try { resp = await _http.SendAsync(req, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new ErroAtivacao("sem_conexao", "Sem conexão com o portal de ativação.");
        }
        using (resp)
        {
            string texto = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonObject? json = null;
            try { json = JsonNode.Parse(texto) as JsonObject; } catch (System.Text.Json.JsonException) { }
            // A body that is not a JSON object is reported as erro_interno for status 500 and
            // above, otherwise as resposta_invalida.
            if (json is null)
                throw new ErroAtivacao(resp.StatusCode >= System.Net.HttpStatusCode.InternalServerError
                        ? "erro_interno" : "resposta_invalida",
                    $"Resposta inesperada do portal de ativação ({(int)resp.StatusCode}).");
            // A body with ok set to true is returned whatever the HTTP status; otherwise the
            // error's code and message are thrown, with defaults when they are absent.
            if (json["ok"]?.GetValue<bool>() == true) return json;
            var erro = json["erro"] as JsonObject;
            throw new ErroAtivacao(Json.Str(erro, "codigo", "erro"),
                Json.Str(erro, "mensagem", "O portal de ativação recusou o pedido."));
        }
    }

    /// <summary>
    /// Codes listed here are treated as temporary, so RevalidarAsync falls back to the stored
    /// license instead of dropping it.
    /// </summary>
    private static bool SemConexao(string codigo) => codigo is
        "sem_conexao" or "erro_interno" or "muitas_requisicoes" or "resposta_invalida";

    // --- ação do app: ativar e revalidar ---

    /// <summary>Valida a chave digitada, liga ao computador e guarda a licença.</summary>
    public async System.Threading.Tasks.Task<LicencaEvvoTro> AtivarAsync(
        string chaveDigitada, System.Threading.CancellationToken ct = default)
    {
        string chave = NormalizarChave(chaveDigitada)
            ?? throw new ErroAtivacao("chave_invalida", "Chave com erro de digitação. Confira as letras e os números.");
        var json = await PostAsync("ativar", new JsonObject
        {
            ["chave"] = chave, ["software"] = _software, ["maquina"] = IdMaquina(),
            ["maquina_nome"] = Environment.MachineName, ["sistema"] = AppInfo.Sistema(),
            ["versao_app"] = AppInfo.Versao,
        }, ct).ConfigureAwait(false);
        string licenca = Json.Str(json, "licenca");
        // Passing no last-use time skips the clock check; a license for another machine or
        // software fails here and is never stored.
        var conferida = Conferir(licenca, null, offline: false);
        if (!conferida.Valida)
            throw new ErroAtivacao("licenca_invalida", conferida.Mensagem);
        Gravar(new Guardada { Chave = chave, Licenca = licenca, UltimoUso = _agoraUtc() });
        return conferida.Licenca!;
    }

    /// <summary>Consulta o portal; sem internet, confia na licença guardada.</summary>
    public async System.Threading.Tasks.Task<ResultadoLicenca> RevalidarAsync(
        System.Threading.CancellationToken ct = default)
    {
        var guardada = Ler();
        if (guardada is null || string.IsNullOrEmpty(guardada.Licenca))
            return new ResultadoLicenca(SituacaoLicenca.SemLicenca, null,
                "Este computador ainda não foi ativado.", false);
        try
        {
            var json = await PostAsync("validar", new JsonObject
            {
                ["chave"] = guardada.Chave, ["software"] = _software, ["maquina"] = IdMaquina(),
                ["versao_app"] = AppInfo.Versao,
            }, ct).ConfigureAwait(false);
            string nova = Json.Str(json, "licenca");
            // A rejected new license is returned without overwriting the stored one.
            var r = Conferir(nova, guardada.UltimoUso, offline: false);
            if (r.Valida)
            {
                guardada.Licenca = nova;
                // Max keeps the stamp from moving backwards, so a clock turned back less than a
                // day does not lower the reference for the next rollback check.
                guardada.UltimoUso = Max(guardada.UltimoUso, _agoraUtc());
                Gravar(guardada);
            }
            return r;
        }
        catch (ErroAtivacao e) when (SemConexao(e.Codigo))
        {
            // Sem internet: confia na licença guardada enquanto o prazo não estoura.
            var r = Conferir(guardada.Licenca, guardada.UltimoUso, offline: true);
            if (r.Valida)
            {
                guardada.UltimoUso = Max(guardada.UltimoUso, _agoraUtc());
                Gravar(guardada);
            }
            return r;
        }
        catch (ErroAtivacao e) when (e.Codigo is "licenca_revogada" or "licenca_expirada"
                                       or "nao_ativada" or "chave_inexistente" or "software_divergente")
        {
            // Definitive rejections delete the local license, so the next Conferir reports
            // SemLicenca.
            Apagar();
            var situacao = e.Codigo switch
            {
                "licenca_revogada" => SituacaoLicenca.Revogada,
                "licenca_expirada" => SituacaoLicenca.Vencida,
                "software_divergente" => SituacaoLicenca.OutroSoftware,
                _ => SituacaoLicenca.SemLicenca,
            };
            return new ResultadoLicenca(situacao, null, e.Message, false);
        }
        catch (ErroAtivacao e)
        {
            // Erro inesperado do portal: se a licença ainda está no prazo, segue ativado.
            Log.Escrever("ativacao", e.Codigo + ": " + e.Message);
            // Any other portal error falls back to the stored license exactly as if offline, and
            // the error is logged.
            var r = Conferir(guardada.Licenca, guardada.UltimoUso, offline: true);
            if (r.Valida)
            {
                guardada.UltimoUso = Max(guardada.UltimoUso, _agoraUtc());
                Gravar(guardada);
            }
            return r;
        }
    }

    /// <summary>Libera a vaga desta máquina no portal e apaga a licença daqui.</summary>
    public async System.Threading.Tasks.Task DesativarAsync(System.Threading.CancellationToken ct = default)
    {
        var guardada = Ler();
        if (guardada is not null && !string.IsNullOrEmpty(guardada.Chave))
            await PostAsync("desativar", new JsonObject
            {
                ["chave"] = guardada.Chave, ["software"] = _software, ["maquina"] = IdMaquina(),
            }, ct).ConfigureAwait(false);
        Apagar();
    }

    /// <summary>
    /// Returns the later of the two times; a null a yields b.
    /// </summary>
    private static DateTime Max(DateTime? a, DateTime b) => a is { } v && v > b ? v : b;
}
