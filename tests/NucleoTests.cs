/*
 * Tests client rules that need no test server: offline license checking against a key pair made in
 * the test, and rejection of badly typed keys. Also covered are the Pix BR Code with its CRC, PDF
 * text metrics and file structure, number parsing of panel JSON, and how ApiVenus turns HTTP error
 * replies into ErroApi values. Only the last test opens a socket, through a local HttpListener
 * that replies from a fixed queue.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using GalraRio.Nucleo;
using GalraRio.Nucleo.Pdf;
using Xunit;

namespace GalraRio.Tests;

/// <summary>Regras do núcleo que não precisam de servidor: licença, Pix, PDF e os erros da API.</summary>
public class NucleoTests
{
    // ------------------------------------------------------------------ licença

    /// <summary>A licença assinada com uma chave feita pelo próprio teste (nunca a do produto).</summary>
    private static string Licenca(ECDsa chave, string maquina, DateTime renovarAte, string? validade = null,
        string software = "venusocr")
    {
        // Each field can be varied by the caller, so one call breaks exactly one rule and each
        // assert in the test below can expect a single Situacao.
        var corpo = new JsonObject
        {
            ["v"] = 1, ["id"] = 7, ["software"] = software, ["chave_final"] = "XXXX",
            ["cliente"] = new JsonObject { ["nome"] = "Cartório de Teste" }, ["plano"] = "anual",
            ["validade"] = validade, ["estacoes"] = 1, ["maquina"] = maquina,
            ["emitida_em"] = "2026-01-01T00:00:00Z", ["renovar_ate"] = renovarAte.ToString("yyyy-MM-ddTHH:mm:ssZ"),
        };
        // Base64url without padding: '=' is removed and '+' and '/' become '-' and '_', so the
        // token travels as plain text.
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var payload = B64(Encoding.UTF8.GetBytes(corpo.ToJsonString()));
        // The signature covers the ASCII bytes of the encoded payload, not the JSON itself, in DER
        // sequence form; the token is payload, a dot, then the encoded signature.
        var assinatura = chave.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
        return payload + "." + B64(assinatura);
    }

    [Fact]
    public void Licenca_conferida_offline_com_a_chave_do_teste()
    {
        using var chave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var outra = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var agora = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        // Machine id and clock are injected, so IdMaquina is stable and every check sees the same
        // now; the data folder is unique per run so nothing carries over between tests.
        var ativ = new AtivacaoEvvoTro(chavePublicaPem: chave.ExportSubjectPublicKeyInfoPem(),
            urlBase: "http://127.0.0.1:9", pastaDados: Path.Combine(Path.GetTempPath(), "galra-lic-" + Guid.NewGuid()),
            idBrutoMaquina: () => "maquina-a", agoraUtc: () => agora);
        var maquina = ativ.IdMaquina();

        var ok = ativ.Conferir(Licenca(chave, maquina, agora.AddDays(20)), null);
        Assert.Equal(SituacaoLicenca.Valida, ok.Situacao);
        Assert.Equal("Cartório de Teste", ok.Licenca!.ClienteNome);

        Assert.Equal(SituacaoLicenca.SemLicenca, ativ.Conferir(null, null).Situacao);
        Assert.Equal(SituacaoLicenca.AssinaturaInvalida, ativ.Conferir(Licenca(outra, maquina, agora.AddDays(20)), null).Situacao);
        Assert.Equal(SituacaoLicenca.OutroComputador, ativ.Conferir(Licenca(chave, "outra", agora.AddDays(20)), null).Situacao);
        Assert.Equal(SituacaoLicenca.OutroSoftware,
            ativ.Conferir(Licenca(chave, maquina, agora.AddDays(20), software: "outro"), null).Situacao);
        // The validade given is the day before now, so the license counts as expired even though
        // renovar_ate is still twenty days ahead.
        Assert.Equal(SituacaoLicenca.Vencida, ativ.Conferir(Licenca(chave, maquina, agora.AddDays(20), "2026-05-31"), null).Situacao);
        // renovar_ate one hour in the past while validade is null gives a late renewal rather than
        // expiry.
        Assert.Equal(SituacaoLicenca.RenovacaoAtrasada, ativ.Conferir(Licenca(chave, maquina, agora.AddHours(-1)), null).Situacao);
        // The second argument is a time already seen that lies three days after now, so the clock
        // is judged to have gone backwards.
        Assert.Equal(SituacaoLicenca.RelogioAtrasado,
            ativ.Conferir(Licenca(chave, maquina, agora.AddDays(20)), agora.AddDays(3)).Situacao);
    }

    [Theory]
    [InlineData("")]
    [InlineData("ABC-12345-67890-ABCDE-FGHJK")]   // outro prefixo
    [InlineData("VOC-12345-67890-ABCDE-FGHJ")]    // falta um caractere
    [InlineData("VOC-12345-67890-ABCDE-FGHJU")]   // U não está no alfabeto
    public void Chave_com_erro_de_digitacao_e_recusada(string chave)
    {
        // No url or folder is used here: NormalizarChave works on the text alone and returns null
        // on any format failure.
        var ativ = new AtivacaoEvvoTro(urlBase: "http://127.0.0.1:9", pastaDados: Path.GetTempPath());
        Assert.Null(ativ.NormalizarChave(chave));
    }

    // ------------------------------------------------------------------ Pix e PDF

    [Fact]
    public void Pix_monta_o_br_code_com_crc()
    {
        // 0x29B1 is the standard check value of CRC-16/CCITT-FALSE for the text 123456789, which
        // pins the polynomial and start value Pix needs.
        Assert.Equal(0x29B1, Pix.Crc16("123456789"));
        var p = Pix.Payload("12345678901", "José da Silva Pereira Júnior Neto", "São Paulo", 150.5, "cob-12");
        Assert.StartsWith("000201", p);
        Assert.Contains("0014br.gov.bcb.pix011112345678901", p);
        // Each asserted piece is tag, two-digit length, value: 54 06 holds the amount with two
        // decimals, and 59 25 the name upper-cased without accents and cut to 25 characters. 60 09
        // is the city, and 62 09 wraps sub-tag 05 05 holding the id with its hyphen dropped.
        Assert.Contains("5406150.50", p);
        Assert.Contains("5925JOSE DA SILVA PEREIRA JUN6009", p);
        Assert.Contains("6009SAO PAULO", p);
        Assert.Contains("62090505cob12", p);
        // The last four characters are the CRC, in upper-case hex, of everything before them, so
        // the code checks itself.
        Assert.Equal(Pix.Crc16(p[..^4]).ToString("X4"), p[^4..]);
    }

    [Fact]
    public void Metrica_mede_quebra_e_encurta()
    {
        Assert.Equal(22.78f, MetricaPdf.Largura("Hello", FontePdf.Normal, 10), 2);
        Assert.Equal(MetricaPdf.Largura("Hello", FontePdf.Normal, 10), MetricaPdf.Largura("Hello", FontePdf.Italico, 10));
        // Mono gives 30 for five characters at size 10, that is 0.6 of the size per character.
        Assert.Equal(30f, MetricaPdf.Largura("Hello", FontePdf.Mono, 10), 2);
        // Characters map to single-byte WinAnsi codes: the ellipsis to 0x85, Latin-1 letters to
        // their own byte, anything else to '?'.
        Assert.Equal(0x85, MetricaPdf.Codigo('…'));
        Assert.Equal((byte)'ç', MetricaPdf.Codigo('ç'));
        Assert.Equal((byte)'?', MetricaPdf.Codigo('\u4E2D'));

        // The text ends in a long unbroken run, so Quebrar must split inside a word to keep every
        // line within 120.
        var texto = "O revisor conferiu os termos do livro e pediu o pagamento 00020126580014BR.GOV.BCB.PIX0136123e4567e89b12d3a456426614174000";
        var linhas = MetricaPdf.Quebrar(texto, FontePdf.Normal, 9, 120);
        Assert.True(linhas.Count > 3);
        Assert.All(linhas, l => Assert.True(MetricaPdf.Largura(l, FontePdf.Normal, 9) <= 120, l));
        // With spaces removed, the lines concatenate back to the input, so wrapping loses no
        // characters.
        Assert.Equal(texto.Replace(" ", ""), string.Concat(linhas).Replace(" ", ""));
        // An empty line between two newlines is kept as an empty string.
        Assert.Equal(["a", "", "b"], MetricaPdf.Quebrar("a\n\nb", FontePdf.Normal, 9, 100));

        // Encurtar cuts the text to fit 80 and appends an ellipsis; text that already fits comes
        // back unchanged.
        var curto = MetricaPdf.Encurtar(texto, FontePdf.Negrito, 9, 80);
        Assert.EndsWith("…", curto);
        Assert.True(MetricaPdf.Largura(curto, FontePdf.Negrito, 9) <= 80);
        Assert.Equal("curto", MetricaPdf.Encurtar("curto", FontePdf.Negrito, 9, 80));
    }

    [Fact]
    public void Comprovante_gera_um_pdf_bem_formado()
    {
        var d = DadosComprovante.De(JsonNode.Parse("""
            {"lote":{"id":12,"user_id":3,"user_nome":"Rita Revisora","user_role":"REVISOR","valor_total":30.5,
                     "valor_por_termo":0.25,"qtd_termos":122,"qtd_livros":2,"criado_por_nome":"Marta","created_at":"2026-11-02 10:00:00"},
             "livros":[{"tipo":"NASCIMENTO","numero":"12","ano":"1950","termos":100,"valor":25},
                       {"tipo":"CASAMENTO","tipo_casamento":"RELIGIOSO","numero":"3","ano":"1961","termos":22,"valor":5.5}],
             "ri":{"ri_matriculas":2,"ri_preco":1,"ri_valor":2},"ri_matriculas":[{"numero":"881","tipo":"normal"}],
             "cartorio":{"nome":"Cartório do 1º Ofício — São João","cns":"123456"}}
            """)!.AsObject());
        Assert.Equal(100, d.Livros[0].Termos);
        // RevisaoTests.Jpeg supplies a small JPEG, so the receipt must embed an image object.
        var pdf = RelatoriosPainel.Comprovante(d, "Marta", RevisaoTests.Jpeg(40, 40));
        // Latin1 maps each byte to one char, so string indexes below equal byte offsets in the
        // file.
        var texto = Encoding.Latin1.GetString(pdf);
        Assert.StartsWith("%PDF-1.4", texto);
        Assert.EndsWith("%%EOF", texto.TrimEnd());
        Assert.Contains("/Subtype /Image", texto);
        // Split yields one more piece than there are matches, so equal lengths mean every stream
        // header has a matching endstream and endobj.
        Assert.Equal(texto.Split("\nstream\n").Length, texto.Split("\nendstream\nendobj\n").Length);
        // Every xref entry points at the start of its own object.
        var xref = texto.LastIndexOf("\nxref\n", StringComparison.Ordinal) + 1;
        // startxref is nine characters plus its newline, hence +10; the number that follows must
        // equal where the xref section starts.
        Assert.Equal(xref, int.Parse(texto[(texto.LastIndexOf("startxref", StringComparison.Ordinal) + 10)..].Split('\n')[0]));
        var linhas = texto[xref..].Split('\n');
        // linhas[0] is 'xref' and linhas[1] the subsection header '0 N', so N is the object count
        // including the free object 0.
        var total = int.Parse(linhas[1].Split(' ')[1]);
        for (var i = 1; i < total; i++)
        {
            // Each entry's first ten characters hold the byte offset; entry i sits at linhas[2 +
            // i] because linhas[2] is the free entry of object 0.
            var offset = int.Parse(linhas[2 + i][..10]);
            Assert.StartsWith($"{i} 0 obj", texto[offset..]);
        }
    }

    [Fact]
    public void Relatorio_mostra_no_topo_a_data_de_emissao_dada()
    {
        var rel = new RelatorioPdf("Relatório", "RELATÓRIO", "Cartório", RelatorioPdf.Azul) { EmitidoEm = new DateTime(2026, 2, 1, 10, 0, 0) };
        // TextoPdf inflates the page streams, so the given time can be found as the operand of a
        // Tj operator, formatted day/month/year hours:minutes.
        Assert.Contains("(01/02/2026 10:00) Tj", PainelTests.TextoPdf(rel.Concluir()));
    }

    /// <summary>Os números do painel vêm com ponto; o relatório da cobrança separa os termos cobrados dos revisados.</summary>
    [Fact]
    public void Painel_le_os_numeros_e_o_relatorio_da_cobranca_como_o_Venus_os_manda()
    {
        var o = JsonNode.Parse("""{"a":"12.5","b":"12,5"}""");
        // Dec reads dot-decimal strings; the comma form is not parsed and the default 7 comes
        // back.
        Assert.Equal((12.5, 7), (JsonPainel.Dec(o, "a", 7), JsonPainel.Dec(o, "b", 7)));
        var r = DadosRelatorioCobranca.De(JsonNode.Parse("""
            {"cobranca":{"id":1},"livros":[{"numero_livro":"12","termos_novos":2,"revisados":5,"total_termos":10}],"cartorio":{"nome":"C"}}
            """)!.AsObject());
        // termos_novos becomes Cobrados, revisados becomes Revisados and total_termos becomes
        // Total.
        Assert.Equal((2, 5, 10), (r.Livros[0].Cobrados, r.Livros[0].Revisados, r.Livros[0].Total));
    }

    // ------------------------------------------------------------------ ApiVenus e os erros

    [Fact]
    public async Task ApiVenus_traduz_as_respostas_de_erro()
    {
        var porta = Apoio.PortaLivre();
        using var ouvinte = new HttpListener();
        ouvinte.Prefixes.Add($"http://127.0.0.1:{porta}/");
        ouvinte.Start();
        // One reply per request, served in this order; each Erro() call below makes exactly one
        // LivrosAsync request, so the asserts line up with the queue.
        var respostas = new Queue<(int status, string corpo)>(new[]
        {
            (401, "{\"ok\":false,\"erro\":{\"codigo\":\"qualquer\",\"mensagem\":\"Sessão vencida.\"}}"),
            (429, "{}"),
            (503, "<html>fora do ar</html>"),
            (409, "{\"ok\":false,\"erro\":{\"codigo\":\"livro_reservado\",\"mensagem\":\"Em revisão com Ana.\"}}"),
            (404, "não é json"),
            (200, "[1,2]"),
        });
        string? autorizacao = null;
        var servidor = Task.Run(async () =>
        {
            while (respostas.Count > 0)
            {
                var ctx = await ouvinte.GetContextAsync();
                autorizacao = ctx.Request.Headers["Authorization"];
                var (status, corpo) = respostas.Dequeue();
                var b = Encoding.UTF8.GetBytes(corpo);
                ctx.Response.StatusCode = status;
                await ctx.Response.OutputStream.WriteAsync(b);
                ctx.Response.Close();
            }
        });
        var api = new ApiVenus($"http://127.0.0.1:{porta}", "tok123");
        async Task<ErroApi> Erro() => await Assert.ThrowsAsync<ErroApi>(() => api.LivrosAsync(1));

        var e = await Erro();
        // A 401 becomes token_invalido whatever code the body gives, while the body's message is
        // kept.
        Assert.Equal(("token_invalido", 401, "Sessão vencida."), (e.Codigo, e.Status, e.Message));
        Assert.Equal("Bearer tok123", autorizacao);
        // 429 and 503 both count as SemConexao; the 503 with an HTML body still maps to
        // erro_interno.
        Assert.True((await Erro()) is { Codigo: "muitas_requisicoes", SemConexao: true });
        Assert.True((await Erro()) is { Codigo: "erro_interno", Status: 503, SemConexao: true });
        e = await Erro();
        Assert.Equal(("livro_reservado", "Em revisão com Ana."), (e.Codigo, e.Message));
        Assert.False(e.SemConexao);
        // A non-JSON 404 body and a 200 whose body is an array both give resposta_invalida.
        Assert.True((await Erro()) is { Codigo: "resposta_invalida", SemConexao: false });
        Assert.True((await Erro()) is { Codigo: "resposta_invalida" });
        await servidor;
        ouvinte.Stop();

        // Nobody listening: no connection, and discovery finds nothing.
        var semNinguem = new ApiVenus($"http://127.0.0.1:{porta}", "");
        // With the listener stopped, the port refuses connections: sem_conexao for the call and
        // null from discovery.
        Assert.True((await Assert.ThrowsAsync<ErroApi>(() => semNinguem.LivrosAsync(1))) is { Codigo: "sem_conexao", SemConexao: true });
        Assert.Null(await ApiVenus.DescobrirServidorAsync($"127.0.0.1:{porta}"));
    }

    [Theory]
    [InlineData("servidor.example", "https://servidor.example")]
    [InlineData(" https://servidor.example/ocr/public/ ", "https://servidor.example/ocr/public")]
    [InlineData("http://127.0.0.1:5080/login.php?x=1", "http://127.0.0.1:5080")]
    [InlineData("https://servidor.example/app/public/login.php", "https://servidor.example/app/public")]
    public void NormalizarServidor_da_a_raiz_web(string digitado, string esperado)
    {
        // The second assert shows that the normalized form maps to itself, so NormalizarServidor
        // can be applied twice.
        Assert.Equal(esperado, ApiVenus.NormalizarServidor(digitado));
        Assert.Equal(esperado, ApiVenus.NormalizarServidor(esperado));
    }
}
