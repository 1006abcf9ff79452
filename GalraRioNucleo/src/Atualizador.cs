namespace GalraRio.Nucleo;

#nullable enable
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Atualizador de versão: lê o portal e, quando houver versão nova,
/// baixa o pacote, confere o SHA-256 e instala por cima da pasta atual.
/// </summary>
/// <remarks>
/// O app baixa SÓ o pacote do sistema dele.
/// win-x64: o .exe autocontido (in-place). linux/osx: o .tar.gz, aplicado por um script que só roda
/// depois que o app fecha.
/// </remarks>
public sealed class Atualizador
{
    /// <summary>Portal oficial — definido pela EvvoTro, não sugerido ao cliente.</summary>
    public const string UrlPadrao = "https://atualizacoes.example/download/venusocr";
    /// <summary>
    /// Shared default client with a 10-minute timeout, long enough for a full package download; the
    /// version check adds its own 15-second limit on top.
    /// </summary>
    private static readonly HttpClient HttpPadrao = new() { Timeout = TimeSpan.FromMinutes(10) };

    public string UrlBase { get; }
    public string VersaoAtual { get; }
    /// <summary>RID deste computador: win-x64, win-arm64, linux-x64, linux-arm64, osx-x64 ou osx-arm64.</summary>
    public string Rid { get; }

    private readonly HttpClient _http;

    public Atualizador(string? urlBase = null, string? versaoAtual = null, string? rid = null, HttpClient? http = null)
    {
        // Trailing slashes are trimmed so every path built later as UrlBase + "/" + name has
        // exactly one slash.
        UrlBase = (urlBase ?? UrlPadrao).TrimEnd('/');
        VersaoAtual = versaoAtual ?? AppInfo.Versao;
        Rid = rid ?? RidAtual();
        _http = http ?? HttpPadrao;
    }

    /// <summary>
    /// Only Arm64 maps to "arm64"; any other architecture, x86 included, is reported as "x64", and
    /// any OS that is neither Windows nor macOS is reported as linux.
    /// </summary>
    public static string RidAtual()
    {
        var arq = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64
            ? "arm64" : "x64";
        if (OperatingSystem.IsWindows()) return "win-" + arq;
        if (OperatingSystem.IsMacOS()) return "osx-" + arq;
        return "linux-" + arq;
    }

    /// <summary>Nome do pacote deste RID. linux e osx são .tar.gz; Windows é o .exe autocontido.</summary>
    public string NomePacote(string versao) => Rid.StartsWith("win-")
        ? $"GalraRio-{Rid}-{versao}.exe"
        : $"GalraRio-{Rid}-{versao}.tar.gz";

    /// <summary>
    /// Both strings must parse as System.Version, otherwise the answer is false: "1.10.0" is newer
    /// than "1.9.0" numerically, while a text such as "1.2-beta" never counts as newer.
    /// </summary>
    public static bool EhMaisNova(string remota, string local) =>
        Version.TryParse(remota, out var r) && Version.TryParse(local, out var l) && r > l;

    /// <summary>
    /// Confere no portal se há versão nova. Devolve null quando está em dia ou quando o portal não responde
    /// (falha de rede não pode abrir diálogo de erro a cada partida — isto roda em segundo plano).
    /// </summary>
    public async Task<AtualizacaoDisponivel?> VerificarAsync(CancellationToken ct = default)
    {
        try
        {
            // Linked source: the caller's token still cancels, and the 15-second limit also ends
            // the request as a TaskCanceledException, which is caught below.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            // The ticks query string makes each request URL unique so no cache returns an outdated
            // version file.
            string bruto = await _http.GetStringAsync($"{UrlBase}/versao.txt?t={DateTime.UtcNow.Ticks}", cts.Token)
                .ConfigureAwait(false);
            // Only the first line of the file counts, trimmed on both sides so "\r\n" endings and
            // blank padding are ignored.
            var remota = bruto.Trim().Split('\n')[0].Trim();
            if (!EhMaisNova(remota, VersaoAtual)) return null;
            var arquivo = NomePacote(remota);
            return new AtualizacaoDisponivel(remota, arquivo, UrlBase + "/" + arquivo);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return null; }
    }

    /// <summary>
    /// Baixa o pacote, confere o SHA-256 e devolve o caminho do arquivo verificado.
    /// Grava em .part e renomeia no fim: uma interrupção não deixa um arquivo "quase bom" para instalar.
    /// </summary>
    public async Task<string> BaixarAsync(AtualizacaoDisponivel a, string pasta, IProgress<(long, long)>? progresso, CancellationToken ct)
    {
        Directory.CreateDirectory(pasta);
        var destino = Path.Combine(pasta, a.Arquivo);
        // The checksum list is fetched before the package, so a package missing from the list
        // fails before any large download starts.
        string sumas = await _http.GetStringAsync($"{UrlBase}/SHA256SUMS.txt?t={DateTime.UtcNow.Ticks}", ct).ConfigureAwait(false);
        // Each line is split on spaces, tabs and '*', which accepts both "hash  name" and "hash
        // *name"; the last token must equal the file name exactly and the first token is the hash,
        // lowercased to match the computed value.
        var esperado = sumas.Split('\n')
            .Select(l => l.Trim().Split(new[] { ' ', '\t', '*' }, StringSplitOptions.RemoveEmptyEntries))
            .FirstOrDefault(p => p.Length >= 2 && p[^1] == a.Arquivo)?[0].ToLowerInvariant();
        if (string.IsNullOrEmpty(esperado))
            throw new InvalidOperationException($"O pacote {a.Arquivo} não está na lista de verificação do portal.");

        using (var resp = await _http.GetAsync(a.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            resp.EnsureSuccessStatusCode();
            // Without a Content-Length header the total reported is 0, so progress consumers must
            // handle total == 0.
            long total = resp.Content.Headers.ContentLength ?? 0, lidos = 0;
            string parcial = destino + ".part";
            using (var origem = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            using (var fs = new FileStream(parcial, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                int n;
                while ((n = await origem.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    lidos += n;
                    progresso?.Report((lidos, total));
                }
            }
            // The rename happens only after the stream is fully written and closed; the hash is
            // checked after the rename, so a mismatch deletes the final file instead.
            File.Move(parcial, destino, overwrite: true);
        }

        string obtido;
        using (var fs = File.OpenRead(destino))
            obtido = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false)).ToLowerInvariant();
        // Both sides are lowercase hex, so the comparison is ordinal and exact.
        if (obtido != esperado)
        {
            try { File.Delete(destino); } catch { }
            throw new InvalidOperationException("O arquivo baixado não confere com o portal (SHA-256). Tente de novo mais tarde.");
        }
        return destino;
    }

    /// <summary>
    /// Substitui o executável em execução pelo baixado. No Windows é livre: o arquivo em execução pode ser
    /// renomeado, e o nome original volta a existir para a próxima abertura (o .antigo é apagado ao subir).
    /// Reabre o app — quem chama deve sair em seguida.
    /// </summary>
    public static void InstalarWindows(string exeNovo, string exeAtual)
    {
        string antigo = exeAtual + ".antigo";
        // Any .antigo left from an earlier update is removed first, because the Move below fails
        // when the target already exists.
        if (File.Exists(antigo)) File.Delete(antigo);
        File.Move(exeAtual, antigo);
        try { File.Copy(exeNovo, exeAtual, overwrite: true); }
        catch
        {
            File.Move(antigo, exeAtual); // volta se a cópia falhar (disco cheio, antivírus bloqueando)
            throw;
        }
        // Deleting the downloaded copy is best effort; the update is already in place if it fails.
        try { File.Delete(exeNovo); } catch { }
        Process.Start(new ProcessStartInfo(exeAtual) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exeAtual)! });
    }

    /// <summary>
    /// macOS/Linux: o script espera o processo atual sair, tira a quarentena do pacote novo na troca (no Mac)
    /// e sobe o app de novo. Renomear a pasta em uso é permitido nos dois sistemas — o processo antigo continua
    /// rodando de onde está, e quando fecha o novo já está no lugar.
    /// </summary>
    public static string ScriptUnix(string pacote, string pastaInstalacao, int pidAtual, string executavel, string? appMac, string versao)
    {
        // POSIX single quoting: each ' becomes '\'' so a path with quotes or spaces reaches bash
        // as one literal word.
        static string Q(string s) => "'" + s.Replace("'", "'\\''") + "'";
        var s = new StringBuilder();
        s.Append("#!/bin/bash\n");
        s.Append("# Atualização do EvvoTro Vênus OCR (gerado pelo próprio app)\n");
        s.Append("PACOTE=").Append(Q(pacote)).Append('\n');
        s.Append("DESTINO=").Append(Q(pastaInstalacao)).Append('\n');
        s.Append("EXE=").Append(Q(executavel)).Append('\n');
        s.Append("LOG=\"$(dirname \"$PACOTE\")/atualizacao.log\"\n");
        s.Append("exec >>\"$LOG\" 2>&1\n");
        s.Append("echo \"== $(date) atualizando para ").Append(versao).Append("\"\n");
        // Waits at most 120 × 0.5 s = 60 s for the old process to exit, then continues anyway.
        s.Append("for i in $(seq 1 120); do kill -0 ").Append(pidAtual).Append(" 2>/dev/null || break; sleep 0.5; done\n");
        s.Append("NOVO=\"$(mktemp -d)\"\n");
        s.Append("if ! tar -xzf \"$PACOTE\" -C \"$NOVO\"; then echo 'falha ao extrair'; rm -rf \"$NOVO\"; exit 1; fi\n");
        s.Append("if [ ! -f \"$NOVO/$EXE\" ]; then echo 'pacote sem o executável'; rm -rf \"$NOVO\"; exit 1; fi\n");
        // a versão antiga somos nós mesmo: fica como .anterior (para voltar), e a nova entra no lugar
        s.Append("BACKUP=\"$DESTINO.anterior\"\n");
        // Only one backup is kept: the previous .anterior is removed before the current folder
        // takes its place.
        s.Append("rm -rf \"$BACKUP\"\n");
        s.Append("mv \"$DESTINO\" \"$BACKUP\" || { echo 'sem permissão na pasta de instalação'; exit 1; }\n");
        // On success the backup is removed at once; if the new folder cannot be moved in, the old
        // one is put back.
        s.Append("if mv \"$NOVO\" \"$DESTINO\"; then rm -rf \"$BACKUP\"; else echo 'falhou, restaurando'; mv \"$BACKUP\" \"$DESTINO\"; fi\n");
        s.Append("chmod +x \"$DESTINO/$EXE\"\n");
        // On macOS the relaunch goes through the .app bundle with open -n; otherwise the
        // executable is started directly under nohup.
        if (appMac is not null)
        {
            s.Append("APP=").Append(Q(appMac)).Append('\n');
            // Info.plist com a versão nova, sem quarentena e reassinado, para o Gatekeeper aceitar o app trocado
            s.Append("/usr/libexec/PlistBuddy -c \"Set :CFBundleShortVersionString ").Append(versao).Append("\" \"$APP/Contents/Info.plist\" 2>/dev/null\n");
            s.Append("/usr/libexec/PlistBuddy -c \"Set :CFBundleVersion ").Append(versao).Append("\" \"$APP/Contents/Info.plist\" 2>/dev/null\n");
            s.Append("xattr -dr com.apple.quarantine \"$APP\" 2>/dev/null\n");
            s.Append("codesign --force --deep --sign - \"$APP\" >/dev/null 2>&1\n");
            s.Append("rm -f \"$PACOTE\"\n");
            s.Append("open -n \"$APP\"\n");
        }
        else
        {
            s.Append("rm -f \"$PACOTE\"\n");
            s.Append("nohup \"$DESTINO/$EXE\" >/dev/null 2>&1 &\n");
        }
        s.Append("echo 'ok'\n");
        return s.ToString();
    }

    /// <summary>
    /// Instala o pacote .tar.gz do RID atual: grava o script de troca ao lado do pacote e o deixa rodando
    /// em segundo plano. O app deve sair logo em seguida.
    /// </summary>
    public static void InstalarUnix(string pacote, string versao)
    {
        // pasta em uso, não o executável; sem a barra final, para subir de pasta corretamente
        string pasta = AppContext.BaseDirectory.TrimEnd('/', '\\');
        // Only the file name is kept, because the script looks for it inside the extracted package
        // root and the installation folder.
        string exe = Path.GetFileName(Environment.ProcessPath ?? "GalraRio");
        string? appMac = null;
        if (OperatingSystem.IsMacOS())
        {
            // <X.app>/Contents/MacOS → sobe dois níveis para achar o .app
            var contents = Path.GetDirectoryName(pasta);
            var xapp = contents is null ? null : Path.GetDirectoryName(contents);
            if (xapp is not null && xapp.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) appMac = xapp;
        }
        // o script fica fora da pasta de instalação: a própria atualização troca a pasta em uso
        var script = Path.Combine(Path.GetDirectoryName(pacote)!, "atualizar.sh");
        // The current PID is written into the script so it can wait for this process to exit
        // before swapping folders.
        File.WriteAllText(script, ScriptUnix(pacote, pasta, Environment.ProcessId, exe, appMac, versao));
        var chmod = new ProcessStartInfo("chmod") { UseShellExecute = false };
        chmod.ArgumentList.Add("+x");
        chmod.ArgumentList.Add(script);
        // WaitForExit waits at most 5 s; the script is launched either way.
        Process.Start(chmod)?.WaitForExit(5000);
        // nohup + UseShellExecute=false: o script continua depois que o app fechar
        var psi = new ProcessStartInfo("/bin/bash") { UseShellExecute = false };
        psi.ArgumentList.Add("-c");
        // With bash -c the next argument becomes $0, so the script path is passed without being
        // placed in the command text.
        psi.ArgumentList.Add("nohup \"$0\" >/dev/null 2>&1 &");
        psi.ArgumentList.Add(script);
        Process.Start(psi)?.WaitForExit(5000);
    }

    /// <summary>
    /// Pasta dos downloads de atualização, sob a pasta temporária: uma pasta nova a cada vez, só deste
    /// usuário, para que ninguém troque o pacote ou o script antes de rodarem.
    /// </summary>
    public static string PastaDownloads() => Directory.CreateTempSubdirectory("GalraRio-atualizacao-").FullName;

    /// <summary>Depois de uma atualização, sobra o executável antigo como .antigo; apaga de leve.</summary>
    public static void LimparRestos()
    {
        try
        {
            var exe = Environment.ProcessPath;
            // Best effort: the executable can still be locked or in use right after the restart,
            // so errors are ignored and cleanup is tried again on the next start.
            if (exe is not null && File.Exists(exe + ".antigo")) File.Delete(exe + ".antigo");
        }
        catch { }
    }
}
