/*
 * Appends timestamped lines to one file per day in `Pastas.Logs`, named like `yyyy-MM-dd.log`, and
 * deletes files older than 30 days.
 */
using System.IO;

namespace GalraRio.Nucleo;

/// <summary>Log diário em arquivo; falhas de escrita são ignoradas.</summary>
public static class Log
{
    /// <summary>
    /// Serializes writers within this process so lines from concurrent calls are not interleaved.
    /// </summary>
    private static readonly object Trava = new();

    public static void Escrever(string origem, string mensagem)
    {
        try
        {
            lock (Trava)
            {
                var arquivo = Path.Combine(Pastas.Logs, DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                File.AppendAllText(arquivo, $"{DateTime.Now:HH:mm:ss} [{origem}] {mensagem}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }

    /// <summary>Apaga os logs com mais de 30 dias.</summary>
    public static void Limpar()
    {
        try
        {
            foreach (var arquivo in Directory.EnumerateFiles(Pastas.Logs, "*.log"))
            {
                // Uses last write time, so a log appended to recently is kept even if its name is
                // older; one failing file ends the loop silently.
                if (File.GetLastWriteTime(arquivo) < DateTime.Now.AddDays(-30))
                {
                    File.Delete(arquivo);
                }
            }
        }
        catch
        {
        }
    }
}
