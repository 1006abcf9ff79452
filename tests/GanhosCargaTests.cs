/*
 * End-to-end UI tests that drive a headless Avalonia main window against a Vênus server started
 * per test. They cover the earnings screen (summary, statement, Pix withdrawals) and the XML batch
 * screen (list, filters, export, opening the folder). Each test changes server state under its
 * lock with NoServidor, logs in, clicks through the window and waits for text to appear. It then
 * checks both the screen and the server state, read with DoServidor. Every click that opens a
 * modal is followed by DialogoAberto, and Responder waits for the modal to close, so later steps
 * see the state after the reply was handled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using GalraRio.Nucleo;
using GalraRio.Telas;
using GalraRio.Telas.Carga;
using GalraRio.Telas.Ganhos;
using VenusServidor;
using Xunit;
using static GalraRio.Tests.Apoio;

namespace GalraRio.Tests;

/// <summary>Meus ganhos (resumo, extrato, saques) e a carga XML, da janela ao stand-in.</summary>
public class GanhosCargaTests
{
    // ------------------------------------------------------------------ apoio deste arquivo

    /// <summary>Muda o estado do stand-in para preparar um caso.</summary>
    private static void NoServidor(Action<Estado> mudar)
    {
        // Changes hold e.Trava, so a test never edits the lists while other code that locks the
        // same object is reading them.
        var e = EstadoDoServidor;
        lock (e.Trava) mudar(e);
    }

    /// <summary>
    /// Reads under the same lock; callers call ToList inside the lambda so the enumeration also
    /// happens while the lock is held.
    /// </summary>
    private static T DoServidor<T>(Func<Estado, T> ler)
    {
        var e = EstadoDoServidor;
        lock (e.Trava) return ler(e);
    }

    /// <summary>"Meus ganhos" na barra do topo; devolve quando o resumo do Vênus chegou.</summary>
    private static async Task<TelaGanhos> AbrirGanhos(JanelaPrincipal janela)
    {
        Clicar(Botao(janela, "Meus ganhos"));
        var tela = Achar<TelaGanhos>(janela);
        // Either the timestamp or the offline notice ends the wait, so the helper returns both
        // online and offline instead of timing out.
        await Esperar(() => Mostra(tela, "atualizado às") || Mostra(tela, "Sem conexão"), oQue: "resumo dos ganhos");
        return tela;
    }

    /// <summary>O diálogo aberto com este título (espera ele aparecer).</summary>
    private static async Task<Window> DialogoAberto(string titulo)
    {
        // Dialogo() may be null while no modal is open; the null-conditional keeps the predicate
        // false until a window with this exact title shows up, which is why the ! on the next line
        // holds.
        await Esperar(() => Dialogo()?.Title == titulo, oQue: "diálogo " + titulo);
        return Dialogo()!;
    }

    /// <summary>Clica no botão do diálogo e espera ele fechar.</summary>
    private static async Task Responder(Window dialogo, string botao)
    {
        Clicar(Botao(dialogo, botao));
        // Waiting until the dialog leaves Abertas means whatever the app does after the reply has
        // already started before the caller's next check.
        await Esperar(() => !Abertas.Contains(dialogo), oQue: "fechar " + dialogo.Title);
    }

    /// <summary>O cartão de um cartório na tela de ganhos.</summary>
    private static Control Cartao(TelaGanhos tela, string cartorio) =>
        Todos<Border>(tela).Last(b => b.Child is StackPanel && Mostra(b, cartorio) && Todos<Button>(b).Any(x => TextoDe(x) == "Extrato"));

    // ------------------------------------------------------------------ G: ganhos

    [AvaloniaFact]
    public async Task Meus_ganhos_resume_os_cartorios_e_abre_o_extrato()
    {
        // Each test starts its own server, so the seeds and mutations below do not leak into other
        // tests.
        var servidor = await IniciarServidor();
        // Ana recebeu um pagamento pelo termo que revisou no cartório 1 (REVISOR, R$ 0,25 o termo).
        NoServidor(e =>
        {
            // User 3 (Ana) gets one paid term at 0.25 on book 12, with its matching lot; this is
            // the "recebido" part of the summary below.
            e.Pagamentos.Add(new Pagamento { LivroId = 12, UsuarioId = 3, Pago = true, TermosPagos = 1, ValorPago = 0.25m, ValorPorTermo = 0.25m, PagoEm = DateTime.Now });
            e.Lotes.Add(new Lote { Id = e.NovoId("lote"), CartorioId = 1, UsuarioId = 3, ValorTotal = 0.25m, ValorPorTermo = 0.25m, QtdTermos = 1, QtdLivros = 1, CriadoPor = 1, CriadoEm = DateTime.Now });
        });
        var janela = await Entrar(servidor, "ana@venus.test", "ana123", "Serra Azul");
        var tela = await AbrirGanhos(janela);
        Quadro(janela, "ganhos-resumo");

        // Cartório 2: ADMIN, R$ 0,60 o termo, nada pago. Totais: 0,60 de saldo, 0,25 recebido, 0,85 ganho.
        Assert.True(Mostra(tela, "2 cartório(s)"));
        // The rate shown per card comes from Ana's role in that cartório: 0.60 in Serra Azul, 0.25
        // in Vila Esperança.
        Assert.True(Mostra(Cartao(tela, "Serra Azul"), "R$ 0,60 por termo"));
        Assert.True(Mostra(Cartao(tela, "Vila Esperança"), "R$ 0,25 por termo"));
        // Worked total: 0.60 unpaid balance in Serra Azul plus 0.25 already received in Vila
        // Esperança gives 0.85 earned.
        Assert.True(Mostra(tela, "R$ 0,85"));
        // Two terms: the one paid above plus the one still unpaid in Serra Azul.
        Assert.True(Mostra(tela, "2 termo(s)"));
        // Abaixo do mínimo do cartório (R$ 50,00): o motivo aparece e o saque fica desligado.
        Assert.True(Mostra(tela, "O saque mínimo neste cartório é de R$ 50,00; o saldo é de R$ 0,60."));
        // A balance of 0.60 is below the 50.00 minimum, so this card's button is disabled and the
        // batch button below is disabled too.
        Assert.False(Botao(Cartao(tela, "Serra Azul"), "Solicitar saque").IsEnabled);
        Assert.False(Botao(tela, "Sacar de todos…").IsEnabled);

        Clicar(Botao(Cartao(tela, "Vila Esperança"), "Extrato"));
        // The statement loads on demand; the wait ends when its header counts the one paid term in
        // one book.
        await Esperar(() => Mostra(tela, "1 termo(s) em 1 livro(s)"), oQue: "extrato");
        Assert.True(Mostra(tela, "B-7"));
        Assert.True(Mostra(tela, "Nenhum saque pedido ainda."));
        Quadro(janela, "ganhos-extrato");
        janela.Close();
    }

    [AvaloniaFact]
    public async Task Solicita_saque_pix_de_um_cartorio()
    {
        var servidor = await IniciarServidor();
        // With the minimum lowered from the seeded value to 0.50, the 0.60 balance qualifies and
        // "Solicitar saque" becomes enabled.
        NoServidor(e => e.AcharCartorio(2)!.SaqueMinimo = 0.50m);
        var janela = await Entrar(servidor, "ana@venus.test", "ana123", "Serra Azul");
        var tela = await AbrirGanhos(janela);
        Clicar(Botao(Cartao(tela, "Serra Azul"), "Solicitar saque"));
        var f = await DialogoAberto("Saque — Ofício de Registro Civil de Serra Azul");
        Achar<ComboBox>(f).SelectedIndex = 2;   // E-mail
        Achar<TextBox>(f).Text = "ana.souza";
        // The first submit uses a key that is not a valid e-mail; the dialog must stay open and
        // show the validation message instead of sending anything.
        Clicar(Botao(f, "Pedir R$ 0,60"));
        Assert.True(Mostra(f, "E-mail inválido."));
        Achar<TextBox>(f).Text = "ana@banco.test";
        // Without a predicate, Achar returns the key box; the watermark picks out the second,
        // optional notes box.
        Achar<TextBox>(f, t => t.Watermark == "Ex.: banco, nome do titular…").Text = "Banco X";
        Quadro(f, "ganhos-saque-form");
        Clicar(Botao(f, "Pedir R$ 0,60"));
        var ok = await DialogoAberto("Saque solicitado");
        Assert.True(Mostra(ok, "pedido de R$ 0,60 enviado"));
        await Responder(ok, "OK");
        await Esperar(() => Mostra(tela, "Saque de R$ 0,60 aguardando aprovação desde"), oQue: "saque pendente no cartão");
        Quadro(janela, "ganhos-saque");

        // Exactly one withdrawal must exist, so the earlier invalid submit did not reach the
        // server.
        var s = Assert.Single(DoServidor(e => e.Saques.ToList()));
        Assert.Equal((2, 3, 0.60m, 1, "EMAIL", "ana@banco.test", "Pendente", "Banco X"),
            (s.CartorioId, s.UsuarioId, s.Valor, s.QtdTermos, s.PixTipo, s.PixChave, s.Status, s.ObservacaoSolicitante));
        // The accepted key is also saved in local config under user id 3, as "TIPO|chave", for the
        // next request.
        Assert.Equal("EMAIL|ana@banco.test", janela.Ctx.Config.ChavesPix[3]);
        // While a request is pending, the card does not allow a second one.
        Assert.False(Botao(Cartao(tela, "Serra Azul"), "Solicitar saque").IsEnabled);
        janela.Close();
    }

    [AvaloniaFact]
    public async Task Saca_de_todos_os_cartorios_de_uma_vez()
    {
        var servidor = await IniciarServidor();
        // Both minimums are lowered below the balances (0.25 ≥ 0.20 and 0.60 ≥ 0.50), so both
        // cartórios qualify and the batch covers 0.85 over 2.
        NoServidor(e => { e.AcharCartorio(1)!.SaqueMinimo = 0.20m; e.AcharCartorio(2)!.SaqueMinimo = 0.50m; });
        var janela = await Entrar(servidor, "ana@venus.test", "ana123", "Serra Azul");
        var tela = await AbrirGanhos(janela);
        Clicar(Botao(tela, "Sacar de todos…"));
        var f = await DialogoAberto("Sacar de vários cartórios");
        Assert.True(Mostra(f, "R$ 0,85 em 2 cartório(s)"));
        // Index 0 is CPF; the server records for both withdrawals carry this type.
        Achar<ComboBox>(f).SelectedIndex = 0;   // CPF
        Achar<TextBox>(f).Text = "123.456.789-01";
        Quadro(f, "ganhos-sacar-todos");
        Clicar(Botao(f, "Pedir saques"));
        var ok = await DialogoAberto("Saques solicitados");
        Assert.True(Mostra(ok, "Vila Esperança: R$ 0,25"));
        Assert.True(Mostra(ok, "Serra Azul: R$ 0,60"));
        await Responder(ok, "OK");
        await Esperar(() => Mostra(Cartao(tela, "Vila Esperança"), "Saque de R$ 0,25 aguardando aprovação")
            && Mostra(Cartao(tela, "Serra Azul"), "Saque de R$ 0,60 aguardando aprovação"), oQue: "dois saques pendentes");
        // The earned total still reads 0.85 while both withdrawals are pending.
        Assert.True(Mostra(tela, "R$ 0,85"));

        // Ordered by CartorioId, so the list comparison does not depend on insertion order.
        var saques = DoServidor(e => e.Saques.OrderBy(x => x.CartorioId).Select(x => (x.CartorioId, x.Valor, x.PixTipo, x.Status)).ToList());
        Assert.Equal([(1, 0.25m, "CPF", "Pendente"), (2, 0.60m, "CPF", "Pendente")], saques);
        janela.Close();
    }

    [AvaloniaFact]
    public async Task Saque_recusado_aprovado_e_rejeitado_seguem_no_saldo_e_no_extrato()
    {
        var servidor = await IniciarServidor();
        NoServidor(e => { e.AcharCartorio(1)!.SaqueMinimo = 0.20m; e.AcharCartorio(2)!.SaqueMinimo = 0.50m; });
        var janela = await Entrar(servidor, "ana@venus.test", "ana123", "Serra Azul");
        var tela = await AbrirGanhos(janela);
        // Enquanto a tela está aberta, outro computador pede o saque do cartório 1: um pedido por vez.
        NoServidor(e => e.Saques.Add(new Saque
        {
            Id = e.NovoId("saque"), CartorioId = 1, UsuarioId = 3, Valor = 0.25m, QtdTermos = 1, PixTipo = "CPF",
            PixChave = "12345678901", CriadoEm = DateTime.Now,
        }));
        // The pending withdrawal for cartório 1 was added after the screen loaded, so the batch
        // still offers both cartórios. The server accepts Serra Azul and refuses Vila Esperança,
        // and that partial result has its own dialog.
        Clicar(Botao(tela, "Sacar de todos…"));
        var f = await DialogoAberto("Sacar de vários cartórios");
        Achar<TextBox>(f).Text = "123.456.789-01";
        Clicar(Botao(f, "Pedir saques"));
        var aviso = await DialogoAberto("Saques solicitados com pendências");
        Assert.True(Mostra(aviso, "Ofício de Registro Civil de Serra Azul: R$ 0,60"));
        Assert.True(Mostra(aviso, "Cartório de Registro Civil de Vila Esperança: Já existe um saque aguardando aprovação neste cartório."));
        await Responder(aviso, "OK");
        await Esperar(() => Mostra(Cartao(tela, "Serra Azul"), "aguardando aprovação desde"), oQue: "resumo depois dos pedidos");
        // Two withdrawals: the one inserted directly and the one accepted for cartório 2; the
        // refused one added nothing.
        Assert.Equal(2, DoServidor(e => e.Saques.Count));

        // O responsável aprova o do cartório 2 (vira lote e pagamento) e rejeita o do cartório 1.
        NoServidor(e =>
        {
            // Approval is simulated by hand: a lot and a 0.60 payment are created, and the
            // withdrawal is set to Aprovado and linked to that lot.
            var aprovado = e.Saques.Single(x => x.CartorioId == 2);
            var lote = new Lote { Id = e.NovoId("lote"), CartorioId = 2, UsuarioId = 3, ValorTotal = 0.60m, ValorPorTermo = 0.60m, QtdTermos = 1, QtdLivros = 1, CriadoPor = 1, CriadoEm = DateTime.Now };
            e.Lotes.Add(lote);
            e.Pagamentos.Add(new Pagamento { LivroId = 22, UsuarioId = 3, Pago = true, TermosPagos = 1, ValorPago = 0.60m, ValorPorTermo = 0.60m, PagoEm = DateTime.Now });
            (aprovado.Status, aprovado.LoteId, aprovado.AprovadoEm, aprovado.AprovadoPor) = ("Aprovado", lote.Id, DateTime.Now, 1);
            // Rejection sets only status, reason and date; no lot or payment, so the 0.25 goes
            // back to being withdrawable.
            var rejeitado = e.Saques.Single(x => x.CartorioId == 1);
            (rejeitado.Status, rejeitado.ObservacaoMaster, rejeitado.AprovadoEm) = ("Rejeitado", "Chave Pix de outra pessoa", DateTime.Now);
        });
        // The screen does not pick up server changes on its own; "Atualizar" reloads the summary.
        Clicar(Botao(tela, "Atualizar"));
        // Both parts must hold: no pending text anywhere, and Vila Esperança enabled again because
        // the rejection returned its balance.
        await Esperar(() => !Mostra(tela, "aguardando aprovação desde") && Botao(Cartao(tela, "Vila Esperança"), "Solicitar saque").IsEnabled,
            oQue: "saldos depois da resposta");
        Assert.True(Mostra(Cartao(tela, "Serra Azul"), "R$ 0,60"));     // recebido
        // The 0.60 is now received, not balance, so Serra Azul has nothing left to withdraw.
        Assert.False(Botao(Cartao(tela, "Serra Azul"), "Solicitar saque").IsEnabled);
        Clicar(Botao(Cartao(tela, "Vila Esperança"), "Extrato"));
        await Esperar(() => Mostra(tela, "Motivo: Chave Pix de outra pessoa"), oQue: "saque rejeitado no extrato");
        Clicar(Botao(Cartao(tela, "Serra Azul"), "Extrato"));
        await Esperar(() => Mostra(tela, "Aprovado") && Mostra(tela, "1 termo(s) em 1 livro(s)"), oQue: "saque aprovado no extrato");
        Quadro(janela, "ganhos-respostas");
        janela.Close();
    }

    // ------------------------------------------------------------------ H: carga XML

    /// <summary>
    /// Põe na frente do PATH um xdg-open falso que só anota o que abriria (nenhum gerenciador de
    /// arquivos abre). Devolve o arquivo das anotações; o PATH volta no Dispose.
    /// </summary>
    private sealed class AbridorFalso : IDisposable
    {
        /// <summary>
        /// PATH is captured when the object is built, so Dispose can restore the exact earlier
        /// value, null included.
        /// </summary>
        private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
        public string Anotacoes { get; }

        public AbridorFalso()
        {
            // The folder sits under the test root Raiz, and the same path is reused on every
            // construction.
            var pasta = Directory.CreateDirectory(Path.Combine(Raiz, "abridor")).FullName;
            Anotacoes = Path.Combine(pasta, "abertos.txt");
            // Removing an old log ensures Aberto reads only what this instance records.
            File.Delete(Anotacoes);
            var script = Path.Combine(pasta, "xdg-open");
            // The script appends its first argument and a newline to the log; the log path is
            // single-quoted for the shell.
            File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" >> '{Anotacoes}'\n");
            // A written file is not executable on Unix, so the owner's execute bit is set; Windows
            // has no such mode.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Prepending the folder, with a Unix ':' separator, makes this script the xdg-open
            // found first in the PATH search.
            Environment.SetEnvironmentVariable("PATH", pasta + ":" + _path);
        }

        public async Task<string> Aberto()
        {
            // Waiting for the trailing newline avoids reading a line the script has only partly
            // written.
            await Esperar(() => File.Exists(Anotacoes) && File.ReadAllText(Anotacoes).EndsWith('\n'), oQue: "xdg-open");
            // Trim drops the newline; if several paths were recorded, all of them are returned.
            return File.ReadAllText(Anotacoes).Trim();
        }

        /// <summary>
        /// PATH is process-wide, so `using` restores it even when an assertion inside the block
        /// fails.
        /// </summary>
        public void Dispose() => Environment.SetEnvironmentVariable("PATH", _path);
    }

    /// <summary>Pelo menu lateral dos livros até a carga carregada do Vênus.</summary>
    private static async Task<TelaCarga> AbrirCarga(JanelaPrincipal janela, string tipo = "Nascimento")
    {
        // The batch screen loads its list from the server; both the timestamp and the error text
        // end the wait.
        Clicar(Botao(janela, "Carga XML"));
        var tela = Achar<TelaCarga>(janela);
        await Esperar(() => Mostra(tela, "atualizado às") || Mostra(tela, "Não foi possível"), oQue: "lista da carga");
        // Type buttons show a count, e.g. "Nascimento (2)", so the match is by prefix.
        Clicar(Todos<Button>(tela).First(b => TextoDe(b).StartsWith(tipo + " (")));
        Clicar(Botao(tela, "Todos"));
        return tela;
    }

    /// <summary>A linha da tabela da carga de um livro (pelo título, ex.: "A-12").</summary>
    private static Control LinhaCarga(TelaCarga tela, string titulo) =>
        Todos<Grid>(tela).Last(g => g.Children.Count == 9 && Mostra(g, titulo));

    [AvaloniaFact]
    public async Task Carga_mostra_a_situacao_dos_livros_com_filtros_e_busca()
    {
        var servidor = await IniciarServidor();
        var janela = await Entrar(servidor, "master@venus.test", "master123", "Vila Esperança");
        var tela = await AbrirCarga(janela);
        Quadro(janela, "carga-lista");
        // The header shows the number of listed books and the cartório's CNS.
        Assert.True(Mostra(tela, "4 livro(s) · CNS 120001"));
        Assert.True(Mostra(tela, "Nascimento (2)"));
        Assert.True(Mostra(LinhaCarga(tela, "A-12"), "Revisão parcial"));
        Assert.True(Mostra(LinhaCarga(tela, "A-13"), "Sem termos"));
        // Os indicadores filtram: "Livros prontos" (revisão completa) não tem nenhum de nascimento.
        var prontos = Todos<Border>(tela).First(b => b.Cursor is not null && Mostra(b, "LIVROS PRONTOS"));
        // The indicator is a Border, not a Button, so the point (30,30) inside it is mapped to
        // window coordinates and pressed and released as a real mouse click.
        var ponto = prontos.TranslatePoint(new Point(30, 30), janela)!.Value;
        janela.MouseDown(ponto, MouseButton.Left);
        janela.MouseUp(ponto, MouseButton.Left);
        // No birth book has a complete review, so the indicator's filter leaves the table empty.
        await Esperar(() => Mostra(tela, "Nenhum livro com esse filtro."), oQue: "filtro do indicador");

        Clicar(Botao(tela, "Com revisados"));
        Assert.True(Mostra(LinhaCarga(tela, "A-12"), "Revisão parcial"));
        // A-13 has no terms, so the "Com revisados" filter removes its row.
        Assert.DoesNotContain(Todos<Grid>(tela), g => g.Children.Count == 9 && Mostra(g, "A-13"));
        Clicar(Botao(tela, "Todos"));
        Achar<TextBox>(tela, t => t.Watermark!.StartsWith("Buscar livro")).Text = "1986";
        // The search text filters rows; the wait ends once A-12 is gone.
        await Esperar(() => !Todos<Grid>(tela).Any(g => g.Children.Count == 9 && Mostra(g, "A-12")), oQue: "busca");
        Assert.True(Mostra(LinhaCarga(tela, "A-13"), "Nunca exportada"));
        // Clearing the search keeps the next type switch from being filtered by it.
        Achar<TextBox>(tela, t => t.Watermark!.StartsWith("Buscar livro")).Text = "";

        // Casamento: um livro, com um termo revisado e dois por revisar.
        Clicar(Todos<Button>(tela).First(b => TextoDe(b).StartsWith("Casamento (")));
        // One revised term out of three is shown as 33%.
        Assert.True(Mostra(LinhaCarga(tela, "B-7"), "33%"));
        janela.Close();
    }

    [AvaloniaFact]
    public async Task Exporta_a_carga_dos_livros_marcados_e_mostra_a_pasta()
    {
        var servidor = await IniciarServidor();
        var janela = await Entrar(servidor, "master@venus.test", "master123", "Vila Esperança");
        var tela = await AbrirCarga(janela);
        // Ticking a row's checkbox fills the selection bar; the wait below confirms it before
        // exporting.
        Achar<CheckBox>(LinhaCarga(tela, "A-12")).IsChecked = true;
        await Esperar(() => Mostra(tela, "1 livro(s) de nascimento selecionado(s)"), oQue: "barra de seleção");
        Clicar(Botao(tela, "Exportar carga"));
        var f = await DialogoAberto("Carga XML — livro A-12");
        Assert.True(Mostra(f, "3 termo(s) ainda não revisado(s) ficam fora da carga"));
        // Not one missing term has been revised, so the "only missing records" option is disabled.
        Assert.False(Achar<CheckBox>(f).IsEnabled);   // nenhum faltante revisado
        Clicar(Botao(f, "Gerar carga"));
        var pronta = await DialogoAberto("Carga XML pronta");
        Assert.True(Mostra(pronta, "1 registro(s) de 1 livro(s)"));
        Quadro(pronta, "carga-pronta");
        // The block scope restores PATH right after the folder is opened, before the later waits.
        using (var abridor = new AbridorFalso())
        {
            await Responder(pronta, "Mostrar pasta");
            // "Mostrar pasta" must pass the export folder to xdg-open.
            Assert.Equal(ApiCarga.Pasta, await abridor.Aberto());
        }
        // After the export, the row reports the batch as up to date, with its record count, origin
        // and user.
        await Esperar(() => Mostra(LinhaCarga(tela, "A-12"), "Carga em dia"), oQue: "lista depois da carga");
        Assert.True(Mostra(LinhaCarga(tela, "A-12"), "1 reg. · app · Mestre Vênus"));
        Quadro(janela, "carga-exportada");

        // Exactly one XML file was written, and ArquivoCarga.Completo must accept it.
        var arquivo = Assert.Single(Directory.GetFiles(ApiCarga.Pasta, "*.xml"));
        Assert.True(ArquivoCarga.Completo(arquivo));
        var xml = System.Xml.Linq.XDocument.Load(arquivo);
        var registro = Assert.Single(xml.Root!.Elements("REGISTRO"));
        Assert.Equal("4501", registro.Element("NUMERO_TERMO")!.Value);
        var carga = Assert.Single(DoServidor(e => e.Cargas.ToList()));
        // The server records the batch for book 11, with 1 record, by user 1, from origin "app".
        Assert.Equal((11, 1, 1, "app"), (carga.LivroId, carga.Registros, carga.UsuarioId!.Value, carga.Origem));
        janela.Close();
    }

    [AvaloniaFact]
    public async Task Cargas_salvas_abre_a_pasta_das_cargas()
    {
        var servidor = await IniciarServidor();
        var janela = await Entrar(servidor, "master@venus.test", "master123", "Vila Esperança");
        var tela = await AbrirCarga(janela);
        // `using var` keeps the fake opener until the method ends, which is after the window
        // closes.
        using var abridor = new AbridorFalso();
        Clicar(Botao(tela, "Cargas salvas"));
        Assert.Equal(ApiCarga.Pasta, await abridor.Aberto());
        Assert.True(Directory.Exists(ApiCarga.Pasta));
        janela.Close();
    }

    [AvaloniaFact]
    public async Task Carga_so_de_faltantes_e_novidades_depois_da_carga()
    {
        var servidor = await IniciarServidor();
        // O faltante do livro C-3 foi revisado: o livro tem 2 revisados, 1 deles faltante.
        NoServidor(e =>
        {
            // Marking term 1303 revised gives book C-3 two revised terms, one of them a missing
            // one.
            var t = e.AcharTermo(1303)!.Value.Termo;
            (t.Status, t.RevisadoPor, t.RevisadoEm) = ("Revisado", 2, DateTime.Now);
        });
        var janela = await Entrar(servidor, "master@venus.test", "master123", "Vila Esperança");
        var tela = await AbrirCarga(janela);
        // Uma carga é de um tipo só: A-12 (nascimento) com C-3 (óbito) não vai.
        Achar<CheckBox>(LinhaCarga(tela, "A-12")).IsChecked = true;
        Clicar(Todos<Button>(tela).First(b => TextoDe(b).StartsWith("Óbito (")));
        Achar<CheckBox>(LinhaCarga(tela, "C-3")).IsChecked = true;
        // The button text counts the selection across type filters: one birth book and one death
        // book.
        Clicar(Botao(tela, "Exportar 2 livro(s)"));
        // Mixing types is refused by a dialog before anything is sent, as the empty Cargas list
        // confirms.
        await Responder(await DialogoAberto("Tipos diferentes"), "OK");
        Achar<CheckBox>(LinhaCarga(tela, "C-3")).IsChecked = false;
        Assert.Empty(DoServidor(e => e.Cargas.ToList()));

        Assert.True(Mostra(LinhaCarga(tela, "C-3"), "1/1"));
        Clicar(Botao(LinhaCarga(tela, "C-3"), "Exportar"));
        var f = await DialogoAberto("Carga XML — livro C-3");
        // The checkbox is enabled here because C-3 has a revised missing term.
        Achar<CheckBox>(f).IsChecked = true;   // Somente os registros faltantes
        Clicar(Botao(f, "Gerar carga"));
        var pronta = await DialogoAberto("Carga XML pronta");
        Assert.True(Mostra(pronta, "1 registro(s) de 1 livro(s)"));
        await Responder(pronta, "Fechar");
        // Só o faltante foi: o outro revisado continua como novidade.
        await Esperar(() => Mostra(LinhaCarga(tela, "C-3"), "1 novo(s) p/ carga"), oQue: "novidades");
        // The export folder holds only this one file at this point, so it can be read without a
        // name.
        var registro = Assert.Single(System.Xml.Linq.XDocument.Load(Assert.Single(Directory.GetFiles(ApiCarga.Pasta))).Root!.Elements("REGISTRO"));
        // Only the missing term went out, flagged FALTANTE = 1.
        Assert.Equal(("803", "1"), (registro.Element("NUMERO_TERMO")!.Value, registro.Element("FALTANTE")!.Value));

        // Carga completa: em dia; um termo revisado depois volta a ser novidade.
        Clicar(Botao(LinhaCarga(tela, "C-3"), "Exportar"));
        // Without the option, the export takes every revised term, and the row becomes up to date.
        Clicar(Botao(await DialogoAberto("Carga XML — livro C-3"), "Gerar carga"));
        await Responder(await DialogoAberto("Carga XML pronta"), "Fechar");
        await Esperar(() => Mostra(LinhaCarga(tela, "C-3"), "Carga em dia"), oQue: "carga em dia");
        NoServidor(e =>
        {
            // A term revised after a full export counts as new again once the list is reloaded.
            var t = e.AcharTermo(1302)!.Value.Termo;
            (t.Status, t.RevisadoPor, t.RevisadoEm) = ("Revisado", 2, DateTime.Now);
        });
        Clicar(Botao(tela, "Atualizar"));
        await Esperar(() => Mostra(LinhaCarga(tela, "C-3"), "1 novo(s) p/ carga"), oQue: "novo revisado");
        // Two files, one per export; the second did not replace the first.
        Assert.Equal(2, Directory.GetFiles(ApiCarga.Pasta).Length);
        janela.Close();
    }

    // ------------------------------------------------------------------ regras comuns

    [AvaloniaTheory]
    [InlineData("revisor@venus.test", "revisor123", true, false)]   // REVISOR: ganhos, sem carga
    [InlineData("oficial@venus.test", "oficial123", false, false)]  // OFICIAL: nenhum dos dois
    [InlineData("ana@venus.test", "ana123", true, true)]            // ADMIN (cartório 2): os dois
    public async Task Meus_ganhos_e_carga_aparecem_pelo_perfil(string email, string senha, bool ganhos, bool carga)
    {
        var servidor = await IniciarServidor();
        var janela = await Entrar(servidor, email, senha, "Vila Esperança");
        // IsEffectivelyVisible also counts hidden parents, so a button inside a collapsed menu
        // counts as absent.
        Assert.Equal(ganhos, Todos<Button>(janela).Any(b => TextoDe(b) == "Meus ganhos" && b.IsEffectivelyVisible));
        Assert.Equal(carga, Todos<Button>(janela).Any(b => TextoDe(b) == "Carga XML" && b.IsEffectivelyVisible));
        if (carga)
        {
            // Ana é só REVISOR no cartório 1: o menu segue o perfil geral, o Vênus recusa a lista.
            Clicar(Botao(janela, "Carga XML"));
            // The menu follows the general profile, but the server decides per cartório and
            // refuses the list with this message.
            await Esperar(() => Mostra(janela, "Só administradores geram a carga XML."), oQue: "recusa da carga");
        }
        janela.Close();
    }

    /// <summary>Abre a área, volta aos livros e devolve o botão que a reabre (a tela já guardou o cache).</summary>
    private static async Task<Func<Task<Control>>> PrepararArea(JanelaPrincipal janela, string area)
    {
        // Opening the area once while online lets the screen keep its data for the offline part of
        // the test.
        if (area == "ganhos")
        {
            await AbrirGanhos(janela);
            Clicar(Botao(janela, "Livros"));
            // Nothing is awaited here, so the lambda completes right away with the earnings
            // screen.
            return async () => { Clicar(Botao(janela, "Meus ganhos")); return Achar<TelaGanhos>(janela); };
        }
        await AbrirCarga(janela);
        Clicar(Botao(janela, "Livros"));
        return async () =>
        {
            // The carga reopener first waits for the books screen before clicking the menu item.
            await Esperar(() => Todos<TelaLivros>(janela).Any());
            Clicar(Botao(janela, "Carga XML"));
            return Achar<TelaCarga>(janela);
        };
    }

    [AvaloniaTheory]
    [InlineData("ganhos")]
    [InlineData("carga")]
    public async Task Sem_conexao_mostra_o_guardado_e_sessao_vencida_volta_ao_login(string area)
    {
        var servidor = await IniciarServidor();
        // With the lower minimum, Serra Azul would be withdrawable online, so the disabled button
        // below is due only to the lost connection.
        NoServidor(e => e.AcharCartorio(2)!.SaqueMinimo = 0.50m);
        var janela = await Entrar(servidor, "ana@venus.test", "ana123", "Serra Azul");
        var reabrir = await PrepararArea(janela, area);

        // Sem o Vênus: os números guardados aparecem, mas nada de saque ou exportação.
        janela.Ctx.Config.Servidor = $"http://127.0.0.1:{PortaLivre()}";
        // The config now points at a free local port, so reopening fails to connect and falls back
        // to the kept data.
        var tela = await reabrir();
        await Esperar(() => Mostra(tela, "Sem conexão com o Vênus"), oQue: "aviso sem conexão");
        Quadro(janela, "sem-conexao-" + area);
        if (tela is TelaGanhos)
        {
            Assert.True(Mostra(Cartao((TelaGanhos)tela, "Serra Azul"), "R$ 0,60"));
            Assert.False(Botao(Cartao((TelaGanhos)tela, "Serra Azul"), "Solicitar saque").IsEnabled);
            Assert.False(Botao(tela, "Sacar de todos…").IsEnabled);
        }
        else
        {
            // The kept list still shows the row, but exporting is disabled while offline.
            Assert.True(Mostra(LinhaCarga((TelaCarga)tela, "A-5"), "Revisão parcial"));
            Assert.False(Botao(LinhaCarga((TelaCarga)tela, "A-5"), "Exportar").IsEnabled);
        }

        // De volta ao Vênus, mas com a sessão encerrada lá: "Entre novamente" e a tela de login.
        janela.Ctx.Config.Servidor = servidor;
        // The address is right again, but with all sessions cleared the stored token is rejected.
        NoServidor(e => e.Sessoes.Clear());
        Clicar(Botao(tela, "Atualizar"));
        await Responder(await DialogoAberto("Entre novamente"), "OK");
        await Esperar(() => Todos<TelaLogin>(janela).Any(), oQue: "login");
        // Going back to login also clears the stored token, leaving it empty.
        Assert.Equal("", janela.Ctx.Config.Token);
        janela.Close();
    }
}
