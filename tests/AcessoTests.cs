/*
 * xUnit and Avalonia headless tests for licence activation, session, settings and update. The UI
 * tests open a JanelaPrincipal with helpers from the statically imported GalraRio.Tests.Apoio,
 * drive it by setting control values and raising clicks, and wait with Esperar for a screen,
 * dialog or text to appear. They check server data through EstadoDoServidor, taking its Trava lock
 * where they change or read it. The licence and update tests run their own HttpListener portals on
 * a free local port, which answer with a fixed refusal or serve files from a folder.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using GalraRio.Nucleo;
using GalraRio.Telas;
using Xunit;
using static GalraRio.Tests.Apoio;

namespace GalraRio.Tests;

/// <summary>Acesso e sessão, configurações, sobre e atualização.</summary>
public class AcessoTests
{
    /// <summary>
    /// Takes the first Button in the window whose Flyout is a MenuFlyout, then the MenuItem whose
    /// header equals the text exactly; either First throws when nothing matches, which fails the
    /// test.
    /// </summary>
    private static MenuItem ItemDoMenu(JanelaPrincipal janela, string texto)
    {
        var menu = Todos<Button>(janela).First(b => b.Flyout is MenuFlyout);
        return ((MenuFlyout)menu.Flyout!).ItemsSource!.OfType<MenuItem>().First(i => (string?)i.Header == texto);
    }

    /// <summary>
    /// Raises the Click routed event on the item itself, so its handler runs without the flyout
    /// ever opening.
    /// </summary>
    private static void Escolher(MenuItem item) => item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>
    /// Waits for a dialog, clicks the named button on it and then waits until no dialog is open, so
    /// the next step only runs after the dialog has closed.
    /// </summary>
    private static async Task FecharDialogo(string botao)
    {
        await Esperar(() => Dialogo() is not null, oQue: "diálogo");
        Clicar(Botao(Dialogo()!, botao));
        await Esperar(() => Dialogo() is null, oQue: "fechar diálogo");
    }

    // ------------------------------------------------------------------ licença

    [AvaloniaFact]
    public async Task Ativacao_mostra_que_o_portal_nao_respondeu()
    {
        var janela = AbrirJanela();
        await Esperar(() => Todos<TelaAtivacao>(janela).Any());
        var corpo = "ABCDE12345FGHJK6789";
        // The key is typed in lower case, with a space and no dashes; its check digit comes from
        // DigitoVerificador over "VOC" and the 19-character body, so the key itself is well
        // formed.
        Achar<TextBox>(janela).Text = $"voc {corpo}{AtivacaoEvvoTro.DigitoVerificador("VOC", corpo)}";
        Clicar(Botao(janela, "Ativar este computador"));
        await Esperar(() => Mostra(janela, "Sem conexão com o portal de ativação"));
        // After the attempt the field holds the key in upper case, grouped with dashes: VOC, then
        // ABCDE, 12345, FGHJK, and 6789 followed by the check digit.
        Assert.Equal("VOC-ABCDE-12345-FGHJK-6789" + AtivacaoEvvoTro.DigitoVerificador("VOC", corpo), Achar<TextBox>(janela).Text);
        // A failed activation stores no licence and leaves only the activation screen.
        Assert.Null(janela.Ctx.Licenca);
        Assert.Single(Todos<TelaAtivacao>(janela));
        janela.Close();
    }

    /// <summary>Um portal de ativação na máquina que sempre recusa com o código dado.</summary>
    private static (HttpListener, string) PortalQueRecusa(string codigo, string mensagem)
    {
        var porta = PortaLivre();
        var ouvinte = new HttpListener();
        ouvinte.Prefixes.Add($"http://127.0.0.1:{porta}/");
        ouvinte.Start();
        _ = Task.Run(async () =>
        {
            while (ouvinte.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener is stopped; returning here ends the
                // background loop instead of leaving a faulted task.
                try { ctx = await ouvinte.GetContextAsync(); } catch { return; }
                var b = Encoding.UTF8.GetBytes(new JsonObject
                {
                    ["ok"] = false, ["erro"] = new JsonObject { ["codigo"] = codigo, ["mensagem"] = mensagem },
                }.ToJsonString());
                ctx.Response.StatusCode = 403;
                await ctx.Response.OutputStream.WriteAsync(b);
                ctx.Response.Close();
            }
        });
        return (ouvinte, $"http://127.0.0.1:{porta}");
    }

    [Fact]
    public async Task Revalidar_segue_offline_e_apaga_so_na_recusa_definitiva()
    {
        // An ECDSA P-256 key pair: the public key goes to AtivacaoEvvoTro, and the test signs the
        // licence with the private key so the signature check passes.
        using var chave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var agora = DateTime.UtcNow;
        var pasta = Path.Combine(Raiz, "lic-" + Guid.NewGuid().ToString("N"));
        // Every instance shares the key, folder, machine id "maquina-a" and the fixed clock, so a
        // licence written or deleted by one is what the next one sees; only the portal URL
        // differs.
        AtivacaoEvvoTro Ativacao(string url) => new(chavePublicaPem: chave.ExportSubjectPublicKeyInfoPem(), urlBase: url,
            pastaDados: pasta, idBrutoMaquina: () => "maquina-a", agoraUtc: () => agora);
        // Base64url without padding: '+' becomes '-', '/' becomes '_' and trailing '=' are
        // dropped. For example, bytes FB FF give "+/8=", which becomes "-_8".
        string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Issued one day before agora and renewable until 29 days after it, so the licence is
        // current at the fixed clock; only the machine id is taken from this instance.
        var payload = B64(Encoding.UTF8.GetBytes(new JsonObject
        {
            ["v"] = 1, ["software"] = "venusocr", ["cliente"] = new JsonObject { ["nome"] = "Cartório de Teste" },
            ["maquina"] = Ativacao("http://127.0.0.1:9").IdMaquina(),
            ["emitida_em"] = agora.AddDays(-1).ToString("O"), ["renovar_ate"] = agora.AddDays(29).ToString("O"),
        }.ToJsonString()));
        // The licence is the payload, a dot, and the base64url SHA-256 signature of the payload's
        // ASCII bytes in DER sequence format.
        var licenca = payload + "." + B64(chave.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence));
        // Writes the stored licence file directly, as if an activation had happened, with its last
        // use two hours before agora.
        ArquivoSeguro.GravarJson(Path.Combine(pasta, "licenca.json"),
            new JsonObject { ["chave"] = "VOC-TESTE", ["licenca"] = licenca, ["ultimo_uso"] = agora.AddHours(-2) });

        // A portal with a server error: the stored licence is used offline.
        var (portal, url) = PortalQueRecusa("erro_interno", "fora do ar");
        // A portal answering erro_interno does not invalidate the stored licence: the result is
        // valid and marked offline.
        var r = await Ativacao(url).RevalidarAsync();
        Assert.True(r is { Valida: true, Offline: true });
        portal.Stop();

        // A definite refusal deletes the licence.
        (portal, url) = PortalQueRecusa("licenca_revogada", "Licença revogada pela EvvoTro.");
        // The code licenca_revogada gives the Revogada situation with the portal's message,
        // deletes the licence file, and leaves the next revalidation with SemLicenca.
        r = await Ativacao(url).RevalidarAsync();
        Assert.Equal((SituacaoLicenca.Revogada, "Licença revogada pela EvvoTro."), (r.Situacao, r.Mensagem));
        Assert.False(File.Exists(Path.Combine(pasta, "licenca.json")));
        Assert.Equal(SituacaoLicenca.SemLicenca, (await Ativacao(url).RevalidarAsync()).Situacao);

        // Activating with a refusing portal stores nothing.
        var corpo = "0000000000000000000";
        var erro = await Assert.ThrowsAsync<ErroAtivacao>(() =>
            Ativacao(url).AtivarAsync("VOC" + corpo + AtivacaoEvvoTro.DigitoVerificador("VOC", corpo)));
        Assert.Equal("licenca_revogada", erro.Codigo);
        Assert.Null(Ativacao(url).ChaveGuardada);
        portal.Stop();
    }

    [AvaloniaFact]
    public async Task Sobre_mostra_a_versao_e_libera_o_computador()
    {
        var servidor = await IniciarServidor();
        var janela = await Entrar(servidor, "master@venus.test", "master123", "Vila Esperança");
        Escolher(ItemDoMenu(janela, "Sobre"));
        await Esperar(() => Dialogo() is JanelaSobre);
        Assert.True(Mostra(Dialogo()!, $"Versão {AppInfo.Versao} · {AppInfo.Sistema()}"));
        Clicar(Botao(Dialogo()!, "Liberar este computador"));
        // Clicking Liberar este computador opens a confirmation, so two windows other than the
        // main one are open: Sobre and the confirmation.
        await Esperar(() => Abertas.Count(w => w is not JanelaPrincipal) == 2);
        Clicar(Botao(Dialogo()!, "Liberar"));
        // Confirming removes the licence and brings back the activation screen in place of the
        // books screen.
        await Esperar(() => Todos<TelaAtivacao>(janela).Any(), oQue: "ativação");
        Assert.Null(janela.Ctx.Licenca);
        Assert.False(Todos<TelaLivros>(janela).Any());
        janela.Close();
    }

    // ------------------------------------------------------------------ sessão

    [AvaloniaFact]
    public async Task Troca_de_cartorio_pela_barra_do_topo()
    {
        var servidor = await IniciarServidor();
        var janela = await Entrar(servidor, "ana@venus.test", "ana123", "Serra Azul");
        Escolher(ItemDoMenu(janela, "Trocar cartório"));
        await Esperar(() => Todos<ListBox>(janela).Any());
        var lista = Achar<ListBox>(janela);
        // Picks Vila Esperança from the list of cartórios; after Continuar, the books screen must
        // show its title.
        lista.SelectedItem = lista.Items.OfType<Cartorio>().First(c => c.Nome.Contains("Vila Esperança"));
        Clicar(Botao(janela, "Continuar"));
        await Esperar(() => Todos<TelaLivros>(janela).Any() && Mostra(janela, "Livros A · Cartório de Registro Civil de Vila Esperança"));
        // The configuration now points at the id that the test server gives Vila Esperança, and
        // the user stays logged in.
        Assert.Equal(1, janela.Ctx.Config.CartorioId);
        Assert.True(janela.Ctx.Config.Logado);
        janela.Close();
    }

    [AvaloniaFact]
    public async Task Sair_encerra_a_sessao_e_sem_conexao_guarda_as_credenciais()
    {
        var servidor = await IniciarServidor();
        var janela = await Entrar(servidor, "revisor@venus.test", "revisor123");
        var token = janela.Ctx.Config.Token;

        // With the server stopped, Sair cannot reach it: a Sem conexão dialog appears, the token
        // is kept and the books screen stays.
        await Servidor.StopAsync();
        Escolher(ItemDoMenu(janela, "Sair"));
        await Esperar(() => Dialogo() is not null);
        Assert.True(Mostra(Dialogo()!, "Sem conexão"));
        await FecharDialogo("OK");
        Assert.Equal(token, janela.Ctx.Config.Token);
        Assert.True(Todos<TelaLivros>(janela).Any());
        janela.Close();

        // A fresh server and login; this time Sair succeeds, shows the login screen and removes
        // the session from the server.
        servidor = await IniciarServidor();
        janela = await Entrar(servidor, "revisor@venus.test", "revisor123");
        token = janela.Ctx.Config.Token;
        Escolher(ItemDoMenu(janela, "Sair"));
        await Esperar(() => Todos<TelaLogin>(janela).Any(), oQue: "login");
        Assert.False(janela.Ctx.Config.Logado);
        Assert.DoesNotContain(EstadoDoServidor.Sessoes, s => s.Token == token);
        janela.Close();
    }

    [AvaloniaTheory]
    [InlineData("livros")]
    [InlineData("ganhos")]
    [InlineData("carga")]
    [InlineData("envio")]
    public async Task Sessao_expirada_volta_ao_login(string onde)
    {
        var servidor = await IniciarServidor();
        var janela = await Entrar(servidor, "master@venus.test", "master123", "Vila Esperança");
        // Only the envio case needs a downloaded book, so book 11 is fetched before the sessions
        // are cleared.
        var livro = onde == "envio" ? await janela.Ctx.Revisao.BaixarAsync(11, null, CancellationToken.None) : null;
        // Clearing every session under the server's lock makes the next authenticated request
        // fail; each case reaches the server by a different path.
        lock (EstadoDoServidor.Trava) EstadoDoServidor.Sessoes.Clear();
        switch (onde)
        {
            case "livros": Clicar(Botao(janela, "Atualizar")); break;
            case "ganhos": Clicar(Botao(janela, "Meus ganhos")); break;
            case "carga": janela.MostrarCarga(); break;
            case "envio":
                // The automatic sync takes the saved term to the server in the background.
                var termo = livro!.Termos.First(t => !t.Faltante);
                janela.Ctx.Revisao.SalvarTermo(livro, termo.Id, new Dictionary<string, string>(termo.Campos) { ["nome_mae"] = "Outra" });
                break;
        }
        // Every case must end in the same session-ended dialog, then the login screen with the
        // stored token emptied.
        await Esperar(() => Dialogo() is not null && Mostra(Dialogo()!, "Entre novamente"), oQue: "aviso de sessão");
        Assert.True(Mostra(Dialogo()!, "Sua sessão no Vênus terminou"));
        await FecharDialogo("OK");
        await Esperar(() => Todos<TelaLogin>(janela).Any(), oQue: "login");
        Assert.Equal("", janela.Ctx.Config.Token);
        janela.Close();
    }

    // ------------------------------------------------------------------ configurações

    [AvaloniaFact]
    public async Task Configuracoes_valem_para_o_envio_e_os_proximos_downloads()
    {
        var servidor = await IniciarServidor();
        var janela = await Entrar(servidor, "master@venus.test", "master123", "Vila Esperança");
        Assert.True(janela.Ctx.Sync.Automatico);
        Escolher(ItemDoMenu(janela, "Configurações"));
        await Esperar(() => Dialogo() is JanelaConfiguracoes);
        var cfg = Dialogo()!;
        Assert.True(Mostra(cfg, Pastas.Raiz));
        // Picks the second quality option and unchecks the box; after Salvar, automatic sync must
        // be off.
        Achar<ComboBox>(cfg).SelectedIndex = 1;
        Achar<CheckBox>(cfg).IsChecked = false;
        Clicar(Botao(cfg, "Salvar"));
        await Esperar(() => Dialogo() is null);
        Assert.False(janela.Ctx.Sync.Automatico);

        var livro = await janela.Ctx.Revisao.BaixarAsync(11, null, CancellationToken.None);
        // The new quality setting applies to the next download: every image of the book comes with
        // quality otimizada.
        Assert.All(livro.Imagens, i => Assert.Equal("otimizada", i.Qualidade));
        var termo = livro.Termos.First(t => !t.Faltante);
        janela.Ctx.Revisao.SalvarTermo(livro, termo.Id, new Dictionary<string, string>(termo.Campos) { ["nome_mae"] = "Outra Mãe" });
        // Waits 2.5 s; the saved term is still Pendente, showing that nothing was sent
        // automatically.
        await Task.Delay(2500);
        Assert.Equal(EstadoSync.Pendente, livro.Termos.First(t => t.Id == termo.Id).Estado);

        // The manual send ends in a dialog, so the task is not awaited and the test closes the
        // dialog; after that, the term is Sincronizado and the server holds the new value.
        _ = janela.EnviarAgoraAsync();
        await FecharDialogo("OK");
        Assert.Equal(EstadoSync.Sincronizado, livro.Termos.First(t => t.Id == termo.Id).Estado);
        lock (EstadoDoServidor.Trava)
            Assert.Equal("Outra Mãe", EstadoDoServidor.Livros.SelectMany(l => l.Termos).First(t => t.Id == termo.Id).Valor("nome_mae"));
        janela.Close();
    }

    // ------------------------------------------------------------------ atualização

    [Fact]
    public async Task Atualizacao_baixa_confere_o_sha256_e_troca_a_pasta_depois_que_o_programa_fecha()
    {
        var pasta = Directory.CreateDirectory(Path.Combine(Raiz, "portal-" + Guid.NewGuid().ToString("N"))).FullName;
        // With no URL, this instance is only used to get the package name for version 1.10.0 on
        // linux-x64.
        var atualizador = new Atualizador(null, "1.2.0", "linux-x64");
        var nome = atualizador.NomePacote("1.10.0");

        // The package: a folder with the new program (a script that leaves a mark when started).
        var fonte = Directory.CreateDirectory(Path.Combine(pasta, "fonte")).FullName;
        var marca = Path.Combine(pasta, "iniciou.txt");
        // The new program is a bash script that writes 1.10.0 into the mark file when run, which
        // proves the installer started it.
        File.WriteAllText(Path.Combine(fonte, "GalraRio"), $"#!/bin/bash\necho 1.10.0 > '{marca}'\n");
        // Packs the contents of fonte, not the folder itself, into a gzipped tar with the package
        // name.
        Process.Start("tar", ["-czf", Path.Combine(pasta, nome), "-C", fonte, "."])!.WaitForExit();
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(pasta, nome)))).ToLowerInvariant();
        File.WriteAllText(Path.Combine(pasta, "versao.txt"), "1.10.0\n");
        // One line per file, in the sha256sum binary-mode form "<hash> *<name>".
        File.WriteAllText(Path.Combine(pasta, "SHA256SUMS.txt"), $"{sha} *{nome}\n");

        var porta = PortaLivre();
        using var portal = new HttpListener();
        portal.Prefixes.Add($"http://127.0.0.1:{porta}/");
        portal.Start();
        // Serves files from pasta by URL path and answers 404 for a missing one.
        _ = Task.Run(async () =>
        {
            while (portal.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await portal.GetContextAsync(); } catch { return; }
                var arquivo = Path.Combine(pasta, ctx.Request.Url!.AbsolutePath.TrimStart('/'));
                if (File.Exists(arquivo)) await ctx.Response.OutputStream.WriteAsync(File.ReadAllBytes(arquivo));
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
        var url = $"http://127.0.0.1:{porta}";

        // The same version gives no update. Then 1.2.0 against 1.10.0 must find one: the versions
        // compare by number (2 < 10), whereas as text "1.10.0" would sort before "1.2.0".
        Assert.Null(await new Atualizador(url, "1.10.0", "linux-x64").VerificarAsync());
        var nova = await new Atualizador(url, "1.2.0", "linux-x64").VerificarAsync();
        Assert.Equal(new AtualizacaoDisponivel("1.10.0", nome, $"{url}/{nome}"), nova);
        var downloads = Path.Combine(pasta, "downloads");
        var baixado = await new Atualizador(url, "1.2.0", "linux-x64").BaixarAsync(nova!, downloads, null, CancellationToken.None);
        // The downloaded file hashes to the published SHA-256.
        Assert.Equal(sha, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(baixado))).ToLowerInvariant());

        // A package that does not match its SHA-256 is refused and removed.
        File.WriteAllText(Path.Combine(pasta, "SHA256SUMS.txt"), $"{new string('0', 64)}  {nome}\n");
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new Atualizador(url, "1.2.0", "linux-x64").BaixarAsync(nova!, Path.Combine(pasta, "outro"), null, CancellationToken.None));
        // The mismatched download throws InvalidOperationException and leaves no file behind.
        Assert.False(File.Exists(Path.Combine(pasta, "outro", nome)));

        // The installer waits for the running program to end, swaps the folder and starts the new one.
        var instalado = Directory.CreateDirectory(Path.Combine(pasta, "instalado")).FullName;
        File.WriteAllText(Path.Combine(instalado, "GalraRio"), "versão antiga");
        // A sleep process that lives 2 seconds; its id is the program the installer script waits
        // for.
        using var programa = Process.Start("sleep", "2")!;
        var script = Path.Combine(downloads, "atualizar.sh");
        File.WriteAllText(script, Atualizador.ScriptUnix(baixado, instalado, programa.Id, "GalraRio", null, "1.10.0"));
        using var instalador = Process.Start("bash", script)!;
        await Task.Delay(500);
        // Half a second in, the sleep process is still running, so the old file must not have been
        // replaced yet.
        Assert.Equal("versão antiga", File.ReadAllText(Path.Combine(instalado, "GalraRio")));
        await instalador.WaitForExitAsync();
        // Polls for up to 10 s (100 × 100 ms), because the new program may write its mark after
        // the installer has exited.
        for (var i = 0; i < 100 && !File.Exists(marca); i++) await Task.Delay(100);
        Assert.Equal("1.10.0", File.ReadAllText(marca).Trim());
        // The installed folder now holds the new script, and the downloaded package has been
        // deleted.
        Assert.StartsWith("#!/bin/bash", File.ReadAllText(Path.Combine(instalado, "GalraRio")));
        Assert.False(File.Exists(baixado));
    }
}
