/*
 * Fetches the user's earnings summary, statement and PIX withdrawal requests through the
 * `ApiVenus` delegate. It also keeps the last summary in a per-user JSON file under the cache
 * folder. `ResumoAsync` writes each fresh summary to that file before parsing it, and `Guardado`
 * reads it back, returning null on any failure. Both delegates are invoked on every call, so the
 * API instance and user id current at that moment are used, and the cache file follows the current
 * user.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace GalraRio.Nucleo;

/// <summary>Resumo, extrato e saques dos ganhos do usuário; o resumo fica guardado em cache local.</summary>
public sealed class ApiGanhos
{
    private readonly Func<ApiVenus> _api;
    private readonly Func<int> _usuario;

    public ApiGanhos(Func<ApiVenus> api, Func<int> usuario)
    {
        _api = api;
        _usuario = usuario;
    }

    /// <summary>
    /// Recomputed on each access from the current user, e.g. user 42 gives `cache/ganhos_42.json`.
    /// </summary>
    private string ArquivoCache =>
        Path.Combine(Pastas.Criar(Path.Combine(Pastas.Raiz, "cache")), $"ganhos_{_usuario()}.json");

    /// <summary>Último resumo guardado (null se não houver ou se o arquivo estiver ilegível).</summary>
    public ResumoGanhos? Guardado()
    {
        // Any exception, including a malformed file, yields null.
        try
        {
            var json = ArquivoSeguro.LerJson<JsonObject>(ArquivoCache);
            return json != null ? ResumoGanhos.De(json) : null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<ResumoGanhos> ResumoAsync(CancellationToken ct = default)
    {
        var json = await _api().GanhosAsync(HttpMethod.Get, "acao=resumo", null, ct).ConfigureAwait(false);
        // A failed cache write is only logged, so the fetched summary is still returned.
        try
        {
            ArquivoSeguro.GravarJson(ArquivoCache, json);
        }
        catch (Exception e)
        {
            Log.Escrever("ganhos", e.Message);
        }
        return ResumoGanhos.De(json);
    }

    public async Task<ExtratoGanhos> ExtratoAsync(int cartorioId, CancellationToken ct = default)
    {
        var json = await _api().GanhosAsync(HttpMethod.Get, $"acao=extrato&cartorio_id={cartorioId}", null, ct).ConfigureAwait(false);
        return ExtratoGanhos.De(json);
    }

    /// <summary>Pede o saque via PIX; devolve o valor solicitado informado pelo servidor.</summary>
    public async Task<double> SolicitarSaqueAsync(int cartorioId, string pixTipo, string pixChave, string observacao, CancellationToken ct = default)
    {
        // The key and the note are trimmed before sending, while `pixTipo` goes as given.
        var corpo = new JsonObject
        {
            ["action"] = "solicitar",
            ["pix_tipo"] = pixTipo,
            ["pix_chave"] = pixChave.Trim(),
            ["observacao"] = observacao.Trim()
        };
        var json = await _api().GanhosAsync(HttpMethod.Post, $"acao=saque&cartorio_id={cartorioId}", corpo, ct).ConfigureAwait(false);
        // Falls back to 0 when `valor` is missing or not numeric.
        return JsonPainel.Dec(json, "valor", 0);
    }
}
