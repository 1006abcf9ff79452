namespace GalraRio.Nucleo;

public sealed partial class ExtratorTermos
{
    /// <summary>
    /// Extrai um termo, tentando de novo (até <see cref="Tentativas"/> vezes, com espera crescente)
    /// quando a falha é de cota ou de conexão. Falha de configuração não se repete. Na falha final o
    /// termo fica marcado como erro no servidor.
    /// </summary>
    private async Task<ResultadoTermo> ProcessarComTentativas(int termoId, CancellationToken ct)
    {
        var mensagem = "";
        for (var tentativa = 1; tentativa <= Tentativas; tentativa++)
        {
            bool passageira;
            try
            {
                var r = await _api.ProcessarTermoAsync(termoId, _op, _incluirErros, ct).ConfigureAwait(false);
                if (r.Ok) return r;
                mensagem = r.Mensagem;
                passageira = EhCota(mensagem);
            }
            catch (ErroApi e)
            {
                mensagem = e.Message;
                passageira = e.SemConexao || EhCota(mensagem);
            }
            if (!passageira || EhFalhaDeConfiguracao(mensagem) || tentativa == Tentativas) break;
            await Task.Delay(Espera * tentativa, ct).ConfigureAwait(false);
        }
        if (string.IsNullOrEmpty(mensagem)) mensagem = "A extração deste termo falhou.";
        try { await _api.MarcarErroAsync(termoId, mensagem, ct).ConfigureAwait(false); }
        catch (ErroApi e) { Log.Escrever("extracao", $"termo {termoId}: {e.Message}"); }
        return new ResultadoTermo(termoId, false, mensagem, 0);
    }
}
