/*
 * Holds a snapshot of the sync counters, and Texto turns it into one status line by checking the
 * cases in a fixed priority order.
 */
namespace GalraRio.Nucleo;

public sealed record SituacaoSync(bool Online, bool Enviando, int Pendentes, int Conflitos,
    int Erros, DateTime? UltimoEnvio, string? Mensagem)
{
    public string Texto()
    {
        if (Enviando) return $"Enviando {Pendentes} alteração(ões)…";
        if (Conflitos > 0) return $"{Conflitos} termo(s) com conflito para resolver";
        // Sending and conflicts outrank being offline, and refused terms only show once nothing is
        // pending.
        if (!Online && Pendentes > 0) return $"Sem conexão · {Pendentes} alteração(ões) guardada(s) no computador";
        if (!Online) return "Sem conexão com o Vênus";
        if (Pendentes > 0) return $"{Pendentes} alteração(ões) aguardando envio";
        if (Erros > 0) return $"{Erros} termo(s) recusado(s) pelo servidor";
        return UltimoEnvio == null ? "Tudo enviado" : $"Tudo enviado · {UltimoEnvio:HH:mm}";
    }
}
