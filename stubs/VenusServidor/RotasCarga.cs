// Stand-in for the Vênus server (NOT the real server), used for development and tests of the
// GalraRio client. XML carga routes (PROTOCOL §3.A.8): the export readiness of each book and the
// carga file, built from the books' reviewed terms. The inner XML layout is the stand-in's own
// (one element per record, one child per term field), not the CRC schema, which the client lacks.
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;

namespace VenusServidor;

public static class RotasCarga
{
    public static void MapearCarga(this WebApplication app, Estado e)
    {
        var api = app.MapGroup("/api/app/carga");

        // Só ADMIN do cartório ou MASTER.
        api.MapGet("/livros", (HttpContext ctx) =>
        {
            lock (e.Trava)
            {
                var u = e.Autenticar(ctx);
                var c = e.ExigirCartorio(u, Apoio.Query(ctx.Request, "cartorio_id"));
                Apoio.ExigirAdmin(u, c, "Só administradores geram a carga XML.");
                return Apoio.Json(new JsonObject
                {
                    ["cns"] = c.Cns,
                    ["gerado_em"] = Apoio.Data(DateTime.Now),
                    ["livros"] = new JsonArray(e.Livros.Where(l => l.CartorioId == c.Id)
                        .Select(l => (JsonNode)Entrada(e, l)).ToArray()),
                });
            }
        });

        // {"tipo","livro_ids":[…],"faltantes":bool} → o arquivo, com X-Registros e X-Livros; registra a carga.
        api.MapPost("/gerar", async (HttpContext ctx) =>
        {
            var corpo = await Apoio.CorpoAsync(ctx.Request);
            byte[] xml;
            string nome;
            int registros, livros;
            lock (e.Trava)
            {
                var u = e.Autenticar(ctx);
                var c = e.ExigirCartorio(u, Apoio.Query(ctx.Request, "cartorio_id"));
                Apoio.ExigirAdmin(u, c, "Só administradores geram a carga XML.");
                var tipo = Apoio.Str(corpo, "tipo");
                var tipoLivro = tipo switch
                {
                    "nascimento" => "NASCIMENTO", "casamento" => "CASAMENTO", "obito" => "OBITO",
                    _ => throw Apoio.Falha(400, "dados_invalidos", "tipo deve ser nascimento, casamento ou obito."),
                };
                var ids = (corpo["livro_ids"] as JsonArray)?.Select(n => Apoio.ParaInt(Apoio.Texto(n)) ?? 0).Distinct().ToList() ?? [];
                if (ids.Count == 0) throw Apoio.Falha(400, "dados_invalidos", "Selecione ao menos um livro.");
                var escolhidos = ids.Select(id => e.ExigirLivro(c, id)).ToList();
                if (escolhidos.Any(l => l.TipoLivro != tipoLivro))
                    throw Apoio.Falha(400, "dados_invalidos", "Uma carga reúne livros de um único tipo (nascimento, casamento ou óbito).");
                var faltantes = Apoio.Bool(corpo, "faltantes");
                var porLivro = escolhidos
                    .Select(l => (Livro: l, Termos: l.Termos.Where(t => t.Revisado && (!faltantes || t.Faltante)).ToList()))
                    .Where(x => x.Termos.Count > 0).ToList();
                registros = porLivro.Sum(x => x.Termos.Count);
                if (registros == 0)
                    throw Apoio.Falha(422, "sem_registros", faltantes
                        ? "Nenhum faltante revisado nestes livros." : "Nenhum termo revisado nestes livros.");
                livros = porLivro.Count;
                var agora = DateTime.Now;
                xml = Gerar(c, tipo, faltantes, agora, porLivro, registros);
                foreach (var (l, termos) in porLivro)
                    e.Cargas.Add(new RegistroCarga
                    {
                        LivroId = l.Id, Em = agora, Registros = termos.Count, Origem = "app", UsuarioId = u.Id,
                        Termos = termos.Select(t => t.Id).ToList(),
                    });
                e.Salvar();
                nome = $"carga_{tipo}_{c.Cns}_{agora:yyyyMMdd_HHmmss}.xml";
            }
            ctx.Response.Headers["X-Registros"] = registros.ToString();
            ctx.Response.Headers["X-Livros"] = livros.ToString();
            return Results.File(xml, "application/xml", nome);
        });
    }

    /// <summary>Um livro da lista da carga; novos = revisados que ainda não entraram em nenhuma carga.</summary>
    private static JsonObject Entrada(Estado e, Livro l)
    {
        int Conta(Func<Termo, bool> f) => l.Termos.Count(f);
        var cargas = e.Cargas.Where(x => x.LivroId == l.Id).ToList();
        var exportados = cargas.SelectMany(x => x.Termos).ToHashSet();
        var ultima = cargas.LastOrDefault();
        return new JsonObject
        {
            ["id"] = l.Id, ["numero_livro"] = l.NumeroLivro, ["tipo_livro"] = l.TipoLivro, ["tipo_casamento"] = l.TipoCasamento,
            ["ano"] = l.Ano, ["descricao"] = l.Descricao, ["status"] = l.Status,
            ["termos"] = l.Termos.Count,
            ["revisados"] = Conta(t => t.Revisado),
            ["faltantes"] = Conta(t => t.Faltante),
            ["faltantes_revisados"] = Conta(t => t.Faltante && t.Revisado),
            ["extraidos"] = Conta(t => t.Status == "Extraido"),
            ["pendentes"] = Conta(t => !t.Faltante && t.Status == "Pendente"),
            ["erros"] = Conta(t => !t.Faltante && t.Status == "Erro"),
            ["ultima_carga"] = ultima is null ? null : new JsonObject
            {
                ["em"] = Apoio.Data(ultima.Em), ["registros"] = ultima.Registros, ["origem"] = ultima.Origem,
                ["usuario"] = ultima.UsuarioId is null ? null : e.NomeUsuario(ultima.UsuarioId),
                ["novos"] = Conta(t => t.Revisado && !exportados.Contains(t.Id)),
            },
        };
    }

    /// <summary>O XML no layout do stand-in: CABECALHO e um REGISTRO por termo, com um elemento por campo.</summary>
    private static byte[] Gerar(Cartorio c, string tipo, bool faltantes, DateTime agora,
        List<(Livro Livro, List<Termo> Termos)> porLivro, int registros)
    {
        var saida = new MemoryStream();
        using (var w = XmlWriter.Create(saida, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) }))
        {
            w.WriteStartDocument();
            w.WriteComment(" Stand-in do Vênus: layout próprio do stand-in (um REGISTRO por termo, um elemento por campo), não o esquema da CRC. ");
            w.WriteStartElement("CARGAREGISTROS");
            w.WriteStartElement("CABECALHO");
            w.WriteElementString("CNS", c.Cns);
            w.WriteElementString("CARTORIO", c.Nome);
            w.WriteElementString("TIPO", tipo);
            w.WriteElementString("SOMENTE_FALTANTES", faltantes ? "1" : "0");
            w.WriteElementString("GERADO_EM", Apoio.Data(agora));
            w.WriteElementString("REGISTROS", registros.ToString());
            w.WriteElementString("LIVROS", porLivro.Count.ToString());
            w.WriteEndElement();
            foreach (var (l, termos) in porLivro)
                foreach (var t in termos)
                {
                    w.WriteStartElement("REGISTRO");
                    w.WriteElementString("LIVRO", l.NumeroLivro);
                    w.WriteElementString("TIPO_CASAMENTO", l.TipoCasamento ?? "");
                    w.WriteElementString("TERMO_ID", t.Id.ToString());
                    w.WriteElementString("FALTANTE", t.Faltante ? "1" : "0");
                    w.WriteElementString("MATRICULA_CNJ", t.MatriculaCnj ?? "");
                    foreach (var campo in CamposTermo.Para(l.TipoLivro))
                        w.WriteElementString(campo.ToUpperInvariant(), t.Valor(campo));
                    w.WriteEndElement();
                }
            w.WriteEndElement();
            w.WriteEndDocument();
        }
        return saida.ToArray();
    }
}
