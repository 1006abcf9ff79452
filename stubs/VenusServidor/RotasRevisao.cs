// Stand-in for the Vênus server (NOT the real server), used for development and tests of the
// GalraRio client. Review routes: reserve, book package, images, return, term saves, edits, uploads.
using System.Text.Json.Nodes;

namespace VenusServidor;

/// <summary>
/// Registers the review routes under /api/app. Every handler takes the shared lock Estado.Trava and
/// authenticates the caller before touching cartório, livro or termo. The save, edit and
/// image-upload routes also require the caller's reservation, and they set its UltimaSync before
/// calling Salvar. Edits are kept in Livro.Edicoes by op_id, so a repeated op_id answers from the
/// stored record without applying it again. Image bytes are resized after the lock is released, and
/// an uploaded file is read and checked before the lock is taken.
/// </summary>
public static class RotasRevisao
{
    public const long LimiteImagem = 40L * 1024 * 1024;

    public static void MapearRevisao(this WebApplication app, Estado e)
    {
        var api = app.MapGroup("/api/app");

        // §3.A.4: reserva para quem pede e devolve o pacote; reservado por outro = 409 livro_reservado.
        api.MapPost("/reservar", async (HttpContext ctx) =>
        {
            var corpo = await Apoio.CorpoAsync(ctx.Request);
            lock (e.Trava)
            {
                var u = e.Autenticar(ctx);
                var l = e.ExigirLivro(e.ExigirCartorio(u, Apoio.Int(corpo, "cartorio_id")), Apoio.Int(corpo, "livro_id"));
                if (l.Reserva is { } outra && outra.UsuarioId != u.Id)
                    throw Apoio.Falha(409, "livro_reservado", $"Em revisão com {e.NomeUsuario(outra.UsuarioId)}.");
                var dispositivo = Apoio.Str(corpo, "dispositivo");
                if (l.Reserva is null) l.Reserva = new Reserva { UsuarioId = u.Id, Dispositivo = dispositivo, Desde = DateTime.Now };
                else if (dispositivo.Length > 0) l.Reserva.Dispositivo = dispositivo;
                e.Salvar();
                return Apoio.Json(Pacotes.Pacote(e, l, u));
            }
        });

        // O mesmo pacote, só para quem ainda está com a reserva (senão 409 lock_lost).
        api.MapGet("/livro", (HttpContext ctx) =>
        {
            lock (e.Trava)
            {
                var u = e.Autenticar(ctx);
                var l = e.ExigirLivro(e.ExigirCartorio(u, Apoio.Query(ctx.Request, "cartorio_id")),
                    Apoio.Query(ctx.Request, "livro_id"));
                e.ExigirReserva(l, u);
                return Apoio.Json(Pacotes.Pacote(e, l, u));
            }
        });

        // Solta a reserva de quem pede; repetir (ou o livro já com outro) não é erro.
        api.MapPost("/devolver", async (HttpContext ctx) =>
        {
            var corpo = await Apoio.CorpoAsync(ctx.Request);
            lock (e.Trava)
            {
                var u = e.Autenticar(ctx);
                var l = e.ExigirLivro(e.ExigirCartorio(u, Apoio.Int(corpo, "cartorio_id")), Apoio.Int(corpo, "livro_id"));
                if (l.Reserva?.UsuarioId == u.Id)
                {
                    l.Reserva = null;
                    e.Salvar();
                }
                return Apoio.Json(new JsonObject { ["ok"] = true });
            }
        });

        // §3.A.5: os bytes da imagem; largura > 0 reduz mantendo a proporção.
        api.MapGet("/imagem", (HttpContext ctx) =>
        {
            var q = ctx.Request.Query;
            var tipo = q["tipo"].ToString() is { Length: > 0 } t ? t : "termo";
            var arquivo = q["arquivo"].ToString();
            if (tipo is not ("termo" or "pagina")) throw Apoio.Falha(400, "dados_invalidos", "tipo deve ser termo ou pagina.");
            byte[] bytes;
            lock (e.Trava)
            {
                var u = e.Autenticar(ctx);
                var l = e.ExigirLivro(e.ExigirCartorio(u, Apoio.Query(ctx.Request, "cartorio_id")),
                    Apoio.Query(ctx.Request, "livro_id"));
                bytes = (l.AcharImagem(tipo, arquivo)
                         ?? throw Apoio.Falha(404, "imagem_inexistente", $"A imagem {arquivo} não existe neste livro.")).Bytes;
            }
            // Os bytes de uma imagem nunca mudam no lugar (uma troca põe outro array): reduzir fora do lock é seguro.
            var saida = Imagens.Reduzir(bytes, Apoio.Query(ctx.Request, "largura"));
            return Results.Bytes(saida, Imagens.TipoConteudo(saida) ?? "application/octet-stream");
        });

        // §3.A.6 SalvarLote: conflito pelo hash_base; senão grava, marca Revisado e devolve o termo novo.
        api.MapPost("/termos/salvar", async (HttpContext ctx) =>
        {
            var corpo = await Apoio.CorpoAsync(ctx.Request);
            lock (e.Trava)
            {
                var u = e.Autenticar(ctx);
                var itens = (corpo["itens"] as JsonArray ?? throw Apoio.Falha(400, "dados_invalidos", "Faltam os itens."))
                    .OfType<JsonObject>().ToList();
                // Sem livro_id, o livro sai do primeiro termo (os ids de termo são únicos no servidor).
                var livroId = Apoio.Int(corpo, "livro_id");
                if (livroId <= 0 && itens.Count > 0 && e.AcharTermo(Apoio.Int(itens[0], "id")) is { } achado)
                    livroId = achado.Livro.Id;
                var cartorioId = Apoio.Int(corpo, "cartorio_id", e.AcharLivro(livroId)?.CartorioId ?? 0);
                var c = e.ExigirCartorio(u, cartorioId);
                var l = e.ExigirLivro(c, livroId);
                var reserva = e.ExigirReserva(l, u);
                var agora = DateTime.Now;
                var resultados = new JsonArray();
                foreach (var item in itens)
                {
                    var id = Apoio.Int(item, "id");
                    var r = new JsonObject { ["id"] = id, ["ok"] = false, ["conflito"] = false, ["mensagem"] = "" };
                    resultados.Add(r);
                    if (l.AcharTermo(l.Resolver(id, u.Id)) is not { } t)
                    {
                        r["mensagem"] = "Este termo não existe mais no servidor.";
                        continue;
                    }
                    if (Apoio.Str(item, "hash_base") != t.Hash)
                    {
                        r["conflito"] = true;
                        r["mensagem"] = "O termo foi alterado no servidor depois do download.";
                        r["termo"] = Pacotes.Termo(e, l, t);
                        continue;
                    }
                    if (item["campos"] is JsonObject campos)
                        foreach (var (campo, valor) in campos) t.DefinirCampo(campo, Apoio.Texto(valor), l);
                    t.Status = "Revisado";
                    t.RevisadoPor = u.Id;
                    t.RevisadoEm = agora;
                    t.MatriculaCnj = MatriculaCnj.Calcular(c, l, t);
                    t.Tocar();
                    e.Revisoes.Add(new RegistroRevisao
                    {
                        TermoId = t.Id, LivroId = l.Id, CartorioId = c.Id, UsuarioId = u.Id, TipoLivro = l.TipoLivro, Em = agora,
                    });
                    r["ok"] = true;
                    r["termo"] = Pacotes.Termo(e, l, t);
                }
                reserva.UltimaSync = agora;
                e.Salvar();
                return Apoio.Json(new JsonObject { ["ok"] = true, ["resultados"] = resultados });
            }
        });

        // §3.A.6 SalvarDetalhe: uma edição do livro, idempotente pelo op_id; responde os dois contratos.
        api.MapPost("/termos/edicao", async (HttpContext ctx) =>
        {
            var corpo = await Apoio.CorpoAsync(ctx.Request);
            lock (e.Trava)
            {
                var u = e.Autenticar(ctx);
                var c = e.ExigirCartorio(u, Apoio.Int(corpo, "cartorio_id"));
                var l = e.ExigirLivro(c, Apoio.Int(corpo, "livro_id"));
                var reserva = e.ExigirReserva(l, u);
                var opId = Apoio.Str(corpo, "op_id");
                if (opId.Length == 0) throw Apoio.Falha(400, "dados_invalidos", "Edição sem op_id.");
                if (!l.Edicoes.TryGetValue(opId, out var registro))
                {
                    registro = AplicarEdicao(e, c, l, u, opId, Apoio.Str(corpo, "tipo"), corpo);
                    l.Edicoes[opId] = registro;
                    reserva.UltimaSync = DateTime.Now;
                    e.Salvar();
                }
                return Apoio.Json(RespostaEdicao(e, l, registro, Apoio.Int(corpo, "termo_id")));
            }
        });

        // §3.A.6 SalvarImagem: guarda o arquivo com o nome dado e o liga ao termo (frente, verso ou extra).
        api.MapPost("/termos/imagem", async (HttpContext ctx) =>
        {
            var form = await Apoio.FormularioAsync(ctx.Request);
            var arquivo = form.Files.GetFile("arquivo") ?? throw Apoio.Falha(400, "dados_invalidos", "Falta o arquivo da imagem.");
            if (arquivo.Length > LimiteImagem) throw Apoio.Falha(413, "arquivo_grande", "A imagem passa de 40 MB.");
            var bytes = new byte[arquivo.Length];
            await using (var s = arquivo.OpenReadStream()) await s.ReadExactlyAsync(bytes, ctx.RequestAborted);
            var conteudo = Imagens.TipoConteudo(bytes)
                           ?? throw Apoio.Falha(400, "dados_invalidos", "O arquivo enviado não é uma imagem JPEG, PNG ou WEBP.");
            var face = form["face"].ToString() is { Length: > 0 } f ? f : "frente";
            if (face is not ("frente" or "verso" or "extra"))
                throw Apoio.Falha(400, "dados_invalidos", "face deve ser frente, verso ou extra.");
            lock (e.Trava)
            {
                var u = e.Autenticar(ctx);
                var l = e.ExigirLivro(e.ExigirCartorio(u, Apoio.Campo(form, "cartorio_id")), Apoio.Campo(form, "livro_id"));
                var reserva = e.ExigirReserva(l, u);
                var termoId = Apoio.Campo(form, "termo_id");
                var t = l.AcharTermo(l.Resolver(termoId, u.Id))
                        ?? throw Apoio.Falha(404, "termo_inexistente", $"O termo {termoId} não existe neste livro.");
                var nome = NomeArquivo(form["nome"].ToString());
                if (nome.Length == 0)
                    nome = $"termo_app_{t.Id}_{Guid.NewGuid().ToString("N")[..12]}" + (conteudo == "image/png" ? ".png" : conteudo == "image/webp" ? ".webp" : ".jpg");
                var img = l.GuardarImagem("termo", nome, bytes, form["descricao"].ToString());
                if (face == "extra") { if (!t.ImagensExtras.Contains(nome)) t.ImagensExtras.Add(nome); }
                else if (face == "verso" && !string.IsNullOrEmpty(t.ImagemTermo)) t.ImagemTermoVerso = nome;
                else t.ImagemTermo = nome;
                t.AtualizadoEm = reserva.UltimaSync = DateTime.Now;
                e.Salvar();
                return Apoio.Json(new JsonObject
                {
                    ["ok"] = true,
                    ["termo"] = Pacotes.Termo(e, l, t),
                    ["arquivo"] = new JsonObject
                    {
                        ["tipo"] = img.Tipo, ["arquivo"] = img.Arquivo, ["tamanho"] = img.Tamanho, ["modificado"] = img.Modificado,
                    },
                });
            }
        });
    }

    /// <summary>Só o nome do arquivo, sem pastas nem caracteres que não cabem num nome.</summary>
    public static string NomeArquivo(string nome)
    {
        var n = Path.GetFileName((nome ?? "").Replace('\\', '/')).Trim();
        foreach (var ch in Path.GetInvalidFileNameChars()) n = n.Replace(ch, '_');
        return n is "." or ".." ? "" : n;
    }

    /// <summary>
    /// Aplica uma edição (numeracao, excluir, inserir, faces, campos, livro). Tudo é conferido antes
    /// de mudar qualquer coisa, então uma recusa não deixa a edição pela metade.
    /// </summary>
    private static RegistroEdicao AplicarEdicao(Estado e, Cartorio c, Livro l, Usuario u, string opId, string tipo, JsonObject corpo)
    {
        var reg = new RegistroEdicao { OpId = opId, Tipo = tipo, UsuarioId = u.Id, Em = DateTime.Now };
        var itens = (corpo["itens"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new();
        Termo Exigir(JsonObject item) => l.AcharTermo(l.Resolver(Apoio.Int(item, "id"), u.Id))
            ?? throw Apoio.Falha(404, "termo_inexistente", $"O termo {Apoio.Int(item, "id")} não existe neste livro.");
        void Marcar(Termo t)
        {
            if (!reg.Termos.Contains(t.Id)) reg.Termos.Add(t.Id);
            if (!t.OpsAplicadas.Contains(opId)) t.OpsAplicadas.Add(opId);
        }
        // Campos mudados: nova versão (hash) e, se o termo já tem matrícula, matrícula recalculada.
        void Mudou(Termo t)
        {
            if (t.MatriculaCnj is not null) t.MatriculaCnj = MatriculaCnj.Calcular(c, l, t);
            t.Tocar();
        }

        switch (tipo)
        {
            case "numeracao":
                foreach (var (t, item) in itens.Select(i => (Exigir(i), i)).ToList())
                {
                    var mudou = t.DefinirCampo("numero_termo", Apoio.Str(item, "numero_termo"), l);
                    mudou |= t.DefinirCampo("folha", Apoio.Str(item, "folha"), l);
                    if (mudou) Mudou(t);
                    Marcar(t);
                }
                break;

            case "excluir":
                foreach (var id in (corpo["ids"] as JsonArray ?? new()).Select(n => Apoio.ParaInt(Apoio.Texto(n)) ?? 0))
                    if (l.AcharTermo(l.Resolver(id, u.Id)) is { } t)
                    {
                        l.Termos.Remove(t);
                        reg.Removidos.Add(t.Id);
                    }
                break;

            case "inserir":
                foreach (var item in itens)
                {
                    var temp = Apoio.Int(item, "temp_id");
                    var referencia = l.AcharTermo(l.Resolver(Apoio.Int(item, "referencia_id"), u.Id));
                    var novo = new Termo
                    {
                        Id = e.NovoId("termo"), NumeroTermo = Apoio.Str(item, "numero_termo"), Folha = Apoio.Str(item, "folha"),
                        Status = "Pendente", PaginaNumero = referencia?.PaginaNumero, PosicaoNaPagina = "inteira",
                    };
                    foreach (var campo in CamposTermo.Para(l.TipoLivro).Where(x => x is not ("numero_termo" or "folha")))
                        novo.Campos[campo] = "";
                    novo.Tocar();
                    l.Termos.Insert(referencia is null ? l.Termos.Count : l.Termos.IndexOf(referencia) + 1, novo);
                    if (temp < 0)
                    {
                        l.IdsProvisorios[$"{u.Id}:{temp}"] = novo.Id;
                        reg.Mapa[temp] = novo.Id;
                    }
                    Marcar(novo);
                }
                break;

            case "faces":
                var faces = itens.Select(i => (t: Exigir(i), frente: Apoio.StrOuNull(i, "frente"), verso: Apoio.StrOuNull(i, "verso"))).ToList();
                foreach (var nome in faces.SelectMany(x => new[] { x.frente, x.verso }).OfType<string>())
                    if (l.AcharImagem("termo", nome) is null)
                        throw Apoio.Falha(404, "imagem_inexistente", $"A imagem {nome} não existe neste livro.");
                foreach (var (t, frente, verso) in faces)
                {
                    t.ImagemTermo = string.IsNullOrEmpty(frente) ? null : frente;
                    t.ImagemTermoVerso = string.IsNullOrEmpty(verso) ? null : verso;
                    t.AtualizadoEm = DateTime.Now;
                    Marcar(t);
                }
                break;

            case "campos":
                foreach (var (t, item) in itens.Select(i => (Exigir(i), i)).ToList())
                {
                    var mudou = false;
                    if (item["campos"] is JsonObject campos)
                        foreach (var (campo, valor) in campos) mudou |= t.DefinirCampo(campo, Apoio.Texto(valor), l);
                    if (mudou) Mudou(t);
                    Marcar(t);
                }
                break;

            case "livro":
                var dados = corpo["dados"] as JsonObject ?? new JsonObject();
                if (dados.ContainsKey("descricao") || dados.ContainsKey("ano"))
                    Apoio.ExigirAdmin(u, c, "Só administradores podem mudar a descrição e o ano do livro.");
                var ano = dados.ContainsKey("ano") ? Apoio.IntOuNull(dados, "ano") : l.Ano;
                if (ano is < 1800 or > 2100) throw Apoio.Falha(400, "dados_invalidos", "Ano do livro inválido.");
                int Positivo(string chave, int atual) => !dados.ContainsKey(chave) ? atual
                    : Apoio.IntOuNull(dados, chave) is { } v and >= 1 ? v
                    : throw Apoio.Falha(400, "dados_invalidos", $"{chave} deve ser maior que zero.");
                var termoInicial = Positivo("termo_inicial", l.TermoInicial);
                var folhaInicial = Positivo("folha_inicial", l.FolhaInicial);
                var termosPorFolha = Positivo("termos_por_folha", l.TermosPorFolha);
                if (dados.ContainsKey("descricao")) l.Descricao = Apoio.Str(dados, "descricao");
                (l.Ano, l.TermoInicial, l.FolhaInicial, l.TermosPorFolha) = (ano, termoInicial, folhaInicial, termosPorFolha);
                break;

            default:
                throw Apoio.Falha(400, "dados_invalidos", $"Tipo de edição desconhecido: '{tipo}'.");
        }
        return reg;
    }

    /// <summary>
    /// A resposta de uma edição nos dois contratos do cliente: <c>termo</c> (o afetado; usado por
    /// ServicoSincronizacao) e resultados/removidos/termos/livro (EdicaoLivro.AplicarResposta).
    /// Os termos saem do estado atual, então repetir o op_id devolve dados frescos.
    /// </summary>
    private static JsonObject RespostaEdicao(Estado e, Livro l, RegistroEdicao reg, int termoId)
    {
        var termos = reg.Termos.Select(l.AcharTermo).OfType<Termo>().ToList();
        var idPrincipal = l.Resolver(termoId, reg.UsuarioId);
        var principal = termos.FirstOrDefault(t => t.Id == idPrincipal) ?? termos.FirstOrDefault();
        var mapa = new JsonObject();
        foreach (var (de, para) in reg.Mapa) mapa[de.ToString()] = para;
        var resposta = new JsonObject
        {
            ["ok"] = true,
            ["resultados"] = new JsonArray(new JsonObject
            {
                ["op_id"] = reg.OpId, ["ok"] = true, ["nao_processada"] = false, ["mapa"] = mapa, ["mensagem"] = "",
            }),
            ["removidos"] = new JsonArray(reg.Removidos.Select(id => (JsonNode)id).ToArray()),
            ["termos"] = new JsonArray(termos.Select(t => (JsonNode)Pacotes.Termo(e, l, t)).ToArray()),
            ["livro"] = new JsonObject
            {
                ["descricao"] = l.Descricao, ["ano"] = l.Ano, ["termo_inicial"] = l.TermoInicial,
                ["folha_inicial"] = l.FolhaInicial, ["termos_por_folha"] = l.TermosPorFolha,
            },
        };
        if (principal is not null) resposta["termo"] = Pacotes.Termo(e, l, principal);
        return resposta;
    }
}
