// Stand-in for the Vênus server (NOT the real server), used for development and tests of the
// GalraRio client. Cadastro routes (PROTOCOL §3.A.7): create a book, upload summary, pages with their
// cut terms, the single PDF in parts, finish, and terms registered one by one.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Options;

namespace VenusServidor;

/// <summary>O que um cadastro subiu e não é termo nem imagem do livro: o PDF único e as vistas/miniaturas.</summary>
public sealed class EnvioCadastro
{
    /// <summary>Os bytes do PDF recebidos até agora (completo depois do pdf-concluir).</summary>
    public byte[] Pdf { get; set; } = [];
    public Dictionary<int, byte[]> Vistas { get; set; } = new();
    public Dictionary<int, byte[]> Miniaturas { get; set; } = new();
}

public sealed partial class Estado
{
    /// <summary>Livro → o envio do cadastro dele.</summary>
    public Dictionary<int, EnvioCadastro> Envios { get; set; } = new();

    public EnvioCadastro EnvioDe(int livroId) =>
        Envios.TryGetValue(livroId, out var x) ? x : Envios[livroId] = new EnvioCadastro();
}

public static class RotasCadastro
{
    /// <summary>A imagem da página N no livro, como o cliente a nomeia (pagina_007.jpg).</summary>
    public static string NomePagina(int n) => $"pagina_{n:000}.jpg";

    /// <summary>As páginas cuja imagem o livro já tem.</summary>
    public static SortedSet<int> Paginas(Livro l) => new(l.Imagens
        .Where(i => i.Tipo == "pagina")
        .Select(i => Regex.Match(i.Arquivo, @"^pagina_(\d+)\.jpg$"))
        .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)));

    /// <summary>Os problemas do ConfigLivro.Validar do cliente, para o livro pedido.</summary>
    private static List<string> Validar(Livro l)
    {
        var probs = new List<string>();
        var num = l.NumeroLivro.Trim();
        if (num.Length == 0) probs.Add("Informe o número do livro.");
        else if (!Regex.IsMatch(num, @"^[a-zA-Z0-9_\-\. ]{1,20}$"))
            probs.Add("Número do livro: use só letras, números, - e _ (até 20 caracteres).");
        if (l.TipoLivro is not ("NASCIMENTO" or "CASAMENTO" or "OBITO")) probs.Add("Tipo de livro inválido.");
        if (l.TipoLivro == "CASAMENTO" && l.TipoCasamento is not ("CIVIL" or "RELIGIOSO"))
            probs.Add("Escolha o tipo de casamento (civil ou religioso).");
        if (l.Ano is < 1800 or > 2100) probs.Add("Ano do livro inválido.");
        if (l.TermoInicial < 1 || l.FolhaInicial < 1) probs.Add("Termo e folha iniciais devem ser maiores que zero.");
        if (l.PdfUnico)
        {
            if (l.PaginasPorFolha is < 1 or > 4) probs.Add("Páginas por folha deve ser de 1 a 4.");
        }
        else
        {
            if (l.ModoLivre ? l.TermosPorPagina is < 1 or > 4 : l.TermosPorPagina is < 1 or > 3)
                probs.Add(l.ModoLivre ? "Termos por imagem deve ser de 1 a 4." : "Termos por página deve ser 1, 2 ou 3.");
            if (l.TermosPorFolha < 1) probs.Add("Contagem de folha inválida.");
        }
        return probs;
    }

    /// <summary>Quem pede precisa poder cadastrar e ser do cartório; devolve o livro (dentro do lock).</summary>
    private static Livro LivroDoCadastro(Estado e, HttpContext ctx, int cartorioId, int livroId)
    {
        var u = e.Autenticar(ctx);
        var c = e.ExigirCartorio(u, cartorioId);
        if (!u.PodeCadastrar) throw Apoio.Falha(403, "sem_permissao", "Você não tem permissão para cadastrar livros.");
        return e.ExigirLivro(c, livroId);
    }

    private static async Task<Dictionary<string, byte[]>> ArquivosAsync(IFormCollection form, CancellationToken ct)
    {
        var arquivos = new Dictionary<string, byte[]>();
        foreach (var f in form.Files)
        {
            using var ms = new MemoryStream();
            await f.CopyToAsync(ms, ct);
            arquivos[f.Name] = ms.ToArray();
        }
        return arquivos;
    }

    private static Termo NovoTermo(Estado e, string numero, string folha) => new()
    {
        Id = e.NovoId("termo"), NumeroTermo = numero, Folha = folha, Status = "Pendente",
    };

    public static void MapearCadastro(this WebApplication app, Estado e)
    {
        var api = app.MapGroup("/api/app/cadastro");

        // Cria o livro (vazio) com os dados do ConfigLivro.
        api.MapPost("/livro", async (HttpContext ctx) =>
        {
            var corpo = await Apoio.CorpoAsync(ctx.Request);
            lock (e.Trava)
            {
                var u = e.Autenticar(ctx);
                var c = e.ExigirCartorio(u, Apoio.Int(corpo, "cartorio_id"));
                if (!u.PodeCadastrar) throw Apoio.Falha(403, "sem_permissao", "Você não tem permissão para cadastrar livros.");
                var l = new Livro
                {
                    CartorioId = c.Id,
                    TipoLivro = Apoio.Str(corpo, "tipo_livro", "NASCIMENTO"),
                    TipoCasamento = Apoio.StrOuNull(corpo, "tipo_casamento"),
                    NumeroLivro = Apoio.Str(corpo, "numero_livro"),
                    Descricao = Apoio.Str(corpo, "descricao"),
                    Ano = Apoio.IntOuNull(corpo, "ano"),
                    TermosPorPagina = Apoio.Int(corpo, "termos_por_pagina", 2),
                    TermosPorFolha = Apoio.Int(corpo, "termos_por_folha", 4),
                    TermoInicial = Apoio.Int(corpo, "termo_inicial", 1),
                    FolhaInicial = Apoio.Int(corpo, "folha_inicial", 1),
                    ModoLivre = Apoio.Bool(corpo, "modo_livre"),
                    PdfUnico = Apoio.Bool(corpo, "pdf_unico"),
                    PaginasPorFolha = Apoio.Int(corpo, "paginas_por_folha", 2),
                    Status = "Aguardando conteúdo",
                };
                if (Validar(l) is { Count: > 0 } probs) throw Apoio.Falha(400, "dados_invalidos", string.Join("\n", probs));
                l.Id = e.NovoId("livro");
                e.Livros.Add(l);
                e.Salvar();
                return Apoio.Json(new JsonObject { ["livro_id"] = l.Id });
            }
        });

        // O que o Vênus já tem deste livro, para o envio continuar de onde parou.
        api.MapGet("/resumo", (HttpContext ctx) =>
        {
            var limite = ctx.RequestServices.GetRequiredService<IOptions<KestrelServerOptions>>().Value.Limits.MaxRequestBodySize;
            lock (e.Trava)
            {
                var l = LivroDoCadastro(e, ctx, Apoio.Query(ctx.Request, "cartorio_id"), Apoio.Query(ctx.Request, "livro_id"));
                var envio = e.EnvioDe(l.Id);
                static JsonArray Lista(IEnumerable<int> ns) => new(ns.Select(n => (JsonNode)n).ToArray());
                return Apoio.Json(new JsonObject
                {
                    ["total_termos"] = l.Termos.Count,
                    ["pdf_tamanho"] = l.PdfTamanho,
                    ["pdf_parcial"] = envio.Pdf.LongLength,
                    ["limite_envio"] = limite ?? 0,
                    ["paginas_enviadas"] = Lista(Paginas(l)),
                    ["paginas_com_termos"] = Lista(l.Termos.Where(t => t.PaginaNumero is not null)
                        .Select(t => t.PaginaNumero!.Value).Distinct().Order()),
                    ["miniaturas_enviadas"] = Lista(envio.Vistas.Keys.Where(envio.Miniaturas.ContainsKey).Order()),
                    ["recursos"] = new JsonArray("copiar_imagens", "paginas_simultaneas"),
                });
            }
        });

        // Uma página (multipart) e os termos recortados dela; a página já guardada não cria nada de novo.
        api.MapPost("/pagina", async (HttpContext ctx) =>
        {
            var form = await Apoio.FormularioAsync(ctx.Request);
            var arquivos = await ArquivosAsync(form, ctx.RequestAborted);
            var n = Apoio.Campo(form, "pagina");
            var copia = form["pagina_copia"].ToString();
            JsonArray itens;
            try { itens = form["termos"].ToString() is { Length: > 0 } s ? JsonNode.Parse(s) as JsonArray ?? [] : []; }
            catch (JsonException) { throw Apoio.Falha(400, "dados_invalidos", "A lista de termos não é JSON."); }
            if (n < 1) throw Apoio.Falha(400, "dados_invalidos", "Número de página inválido.");
            lock (e.Trava)
            {
                var l = LivroDoCadastro(e, ctx, Apoio.Campo(form, "cartorio_id"), Apoio.Campo(form, "livro_id"));
                var nome = NomePagina(n);
                var daPagina = l.Termos.Where(t => t.PaginaNumero == n).ToList();
                if (l.AcharImagem("pagina", nome) is not null && (itens.Count == 0 || daPagina.Count > 0))
                    return Apoio.Json(new JsonObject
                    {
                        ["termos_criados"] = 0, ["ja_existia"] = true,
                        ["termo_ids"] = new JsonArray(daPagina.Select(t => (JsonNode)t.Id).ToArray()),
                    });

                byte[] pagina;
                if (copia.Length > 0)
                    pagina = l.AcharImagem("termo", copia)?.Bytes
                             ?? throw Apoio.Falha(409, "copia_ausente", $"O Vênus não tem a imagem {copia} para copiar.");
                else
                    pagina = arquivos.GetValueOrDefault("pagina")
                             ?? throw Apoio.Falha(400, "dados_invalidos", "Falta a imagem da página.");
                byte[] Parte(string? campo) => campo is not null && arquivos.TryGetValue(campo, out var b) ? b
                    : throw Apoio.Falha(400, "dados_invalidos", $"Falta a imagem {campo} de um termo.");
                // Tudo conferido antes de gravar: um pedido recusado não deixa nada pela metade.
                var novos = itens.OfType<JsonObject>().Select(i => (Item: i,
                    Frente: Apoio.Str(i, "copia") == "pagina" ? pagina : Parte(Apoio.StrOuNull(i, "campo")),
                    Verso: Apoio.StrOuNull(i, "verso_campo") is { } vc ? Parte(vc) : null)).ToList();

                l.GuardarImagem("pagina", nome, pagina);
                var envio = e.EnvioDe(l.Id);
                if (arquivos.TryGetValue("view", out var view)) envio.Vistas[n] = view;
                if (arquivos.TryGetValue("mini", out var mini)) envio.Miniaturas[n] = mini;
                var ids = new JsonArray();
                // Os termos entram na ordem das páginas do livro, mesmo com páginas chegando em paralelo.
                var posicao = l.Termos.FindLastIndex(x => x.PaginaNumero <= n) + 1;
                foreach (var (item, frente, verso) in novos)
                {
                    var t = NovoTermo(e, Apoio.Str(item, "numero_termo"), Apoio.Str(item, "folha"));
                    t.PosicaoNaPagina = Apoio.StrOuNull(item, "posicao");
                    t.PaginaNumero = n;
                    t.ImagemTermo = Apoio.Str(item, "arquivo");
                    l.GuardarImagem("termo", t.ImagemTermo, frente);
                    if (verso is not null)
                    {
                        t.ImagemTermoVerso = Apoio.Str(item, "verso_arquivo");
                        l.GuardarImagem("termo", t.ImagemTermoVerso, verso);
                    }
                    t.Tocar();
                    l.Termos.Insert(posicao++, t);
                    ids.Add(t.Id);
                }
                e.Salvar();
                return Apoio.Json(new JsonObject { ["termos_criados"] = novos.Count, ["ja_existia"] = false, ["termo_ids"] = ids });
            }
        });

        // Fim do envio: o livro passa a contar as páginas que o Vênus tem.
        api.MapPost("/finalizar", async (HttpContext ctx) =>
        {
            var corpo = await Apoio.CorpoAsync(ctx.Request);
            lock (e.Trava)
            {
                var l = LivroDoCadastro(e, ctx, Apoio.Int(corpo, "cartorio_id"), Apoio.Int(corpo, "livro_id"));
                l.TotalPaginas = Paginas(l).Count;
                if (l.Termos.Count > 0) l.Status = "Em revisão";
                e.Salvar();
                return Apoio.Json(new JsonObject { ["total_paginas"] = l.TotalPaginas, ["total_termos"] = l.Termos.Count });
            }
        });

        // Um pedaço do PDF único: só entra no fim do que já chegou (offset 0 recomeça); responde o tamanho guardado.
        api.MapPost("/pdf-parte", async (HttpContext ctx) =>
        {
            using var ms = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(ms, ctx.RequestAborted);
            var offset = long.TryParse(ctx.Request.Query["offset"], out var o) ? o : -1;
            lock (e.Trava)
            {
                var l = LivroDoCadastro(e, ctx, Apoio.Query(ctx.Request, "cartorio_id"), Apoio.Query(ctx.Request, "livro_id"));
                var envio = e.EnvioDe(l.Id);
                if (offset == 0 && envio.Pdf.Length > 0)
                {
                    envio.Pdf = [];
                    l.PdfTamanho = 0;
                }
                if (offset == envio.Pdf.LongLength && ms.Length > 0)
                {
                    envio.Pdf = [.. envio.Pdf, .. ms.ToArray()];
                    e.Salvar();
                }
                return Apoio.Json(new JsonObject { ["offset"] = envio.Pdf.LongLength });
            }
        });

        // O PDF único chegou inteiro: guarda nome, tamanho e páginas no livro.
        api.MapPost("/pdf-concluir", async (HttpContext ctx) =>
        {
            var corpo = await Apoio.CorpoAsync(ctx.Request);
            lock (e.Trava)
            {
                var l = LivroDoCadastro(e, ctx, Apoio.Int(corpo, "cartorio_id"), Apoio.Int(corpo, "livro_id"));
                var envio = e.EnvioDe(l.Id);
                var tamanho = long.TryParse(Apoio.Str(corpo, "tamanho"), out var t) ? t : -1;
                if (tamanho != envio.Pdf.LongLength)
                    throw Apoio.Falha(409, "pdf_incompleto",
                        $"O Vênus recebeu {envio.Pdf.LongLength} de {tamanho} bytes do PDF. Continue o envio.");
                l.PdfUnico = true;
                l.PdfNome = Apoio.Str(corpo, "nome", "livro.pdf");
                l.PdfTamanho = tamanho;
                l.TotalPaginas = Apoio.Int(corpo, "total_paginas");
                e.Salvar();
                return Apoio.Json(new JsonObject { ["ok"] = true });
            }
        });

        // Um termo cadastrado à mão: imagem0 frente, imagem1 verso, as outras extras.
        api.MapPost("/termo-manual", async (HttpContext ctx) =>
        {
            var form = await Apoio.FormularioAsync(ctx.Request);
            var arquivos = await ArquivosAsync(form, ctx.RequestAborted);
            var numero = form["numero_termo"].ToString().Trim();
            var folha = form["folha"].ToString().Trim();
            var imagens = Enumerable.Range(0, arquivos.Count).TakeWhile(i => arquivos.ContainsKey("imagem" + i))
                .Select(i => arquivos["imagem" + i]).ToList();
            if (numero.Length == 0) throw Apoio.Falha(400, "dados_invalidos", "Informe o número do termo.");
            if (imagens.Count == 0) throw Apoio.Falha(400, "dados_invalidos", "Envie pelo menos a imagem da frente.");
            lock (e.Trava)
            {
                var l = LivroDoCadastro(e, ctx, Apoio.Campo(form, "cartorio_id"), Apoio.Campo(form, "livro_id"));
                if (l.Termos.Any(x => string.Equals(x.NumeroTermo, numero, StringComparison.OrdinalIgnoreCase)))
                    throw Apoio.Falha(409, "termo_existente", $"O termo {numero} já existe neste livro.");
                var t = NovoTermo(e, numero, folha);
                t.PosicaoNaPagina = "inteira";
                for (var i = 0; i < imagens.Count; i++)
                {
                    var nome = $"termo_{t.Id}_" + (i == 0 ? "frente" : i == 1 ? "verso" : $"extra{i - 1}") + ".jpg";
                    l.GuardarImagem("termo", nome, imagens[i]);
                    if (i == 0) t.ImagemTermo = nome;
                    else if (i == 1) t.ImagemTermoVerso = nome;
                    else t.ImagensExtras.Add(nome);
                }
                t.Tocar();
                l.Termos.Add(t);
                if (l.Status == "Aguardando conteúdo") l.Status = "Em revisão";
                e.Salvar();
                return Apoio.Json(new JsonObject { ["termo_id"] = t.Id });
            }
        });
    }
}
