// Stand-in for the Vênus server (NOT the real server), used for development and tests of the
// GalraRio client. Session routes: discovery, login, logout, municipalities, the book list.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace VenusServidor;

/// <summary>
/// Registers the session routes under /api/app: version discovery without authentication; login,
/// which matches the e-mail ignoring case, compares the password exactly and issues a 64-character
/// lower-case hex token from 32 random bytes; logout, which removes that token's sessions; and
/// authenticated lists of municipalities and of the cartório's books.
/// </summary>
public static class RotasSessao
{
    public static void MapearSessao(this WebApplication app, Estado e)
    {
        var api = app.MapGroup("/api/app");

        // PROTOCOL §3.A.1: o que DescobrirServidorAsync procura.
        api.MapGet("/versao", () =>
        {
            lock (e.Trava) return Apoio.Json(new JsonObject { ["app"] = "venus", ["versao"] = e.Versao });
        });

        // §3.A.2 / §2
        api.MapPost("/login", async (HttpContext ctx) =>
        {
            var corpo = await Apoio.CorpoAsync(ctx.Request);
            var email = Apoio.Str(corpo, "email").Trim();
            var senha = Apoio.Str(corpo, "senha");
            if (email.Length == 0 || senha.Length == 0)
                throw Apoio.Falha(400, "dados_invalidos", "Informe o e-mail e a senha.");
            lock (e.Trava)
            {
                var u = e.Usuarios.FirstOrDefault(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));
                if (u is null || u.Senha != senha)
                    throw Apoio.Falha(401, "credenciais_invalidas", "E-mail ou senha incorretos.");
                var agora = DateTime.Now;
                var sessao = new Sessao
                {
                    Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)), UsuarioId = u.Id,
                    Dispositivo = Apoio.Str(corpo, "dispositivo"), VersaoApp = Apoio.Str(corpo, "versao_app"),
                    CriadaEm = agora, UltimoUso = agora,
                };
                e.Sessoes.Add(sessao);
                e.Salvar();
                return Apoio.Json(new JsonObject
                {
                    ["token"] = sessao.Token,
                    ["usuario"] = new JsonObject
                    {
                        ["id"] = u.Id, ["nome"] = u.Nome, ["email"] = u.Email, ["perfil"] = u.PerfilGeral(),
                        ["pode_cadastrar"] = u.PodeCadastrar,
                    },
                    ["cartorios"] = new JsonArray(e.CartoriosDe(u).Select(c => (JsonNode)new JsonObject
                    {
                        ["id"] = c.Id, ["nome"] = c.Nome, ["cns"] = c.Cns, ["perfil"] = u.PapelEm(c.Id),
                    }).ToArray()),
                });
            }
        });

        // Encerra o token (um token já morto também responde ok: sair sempre funciona).
        api.MapPost("/logout", (HttpContext ctx) =>
        {
            var cab = ctx.Request.Headers.Authorization.ToString();
            var token = cab.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? cab[7..].Trim() : "";
            lock (e.Trava)
            {
                if (e.Sessoes.RemoveAll(s => s.Token == token) > 0) e.Salvar();
                return Apoio.Json(new JsonObject { ["ok"] = true });
            }
        });

        // §3.A.9: a lista precisa ter mais de 1000 municípios, senão o cliente a descarta.
        api.MapGet("/cidades", (HttpContext ctx) =>
        {
            lock (e.Trava)
            {
                e.Autenticar(ctx);
                return Apoio.Json(new JsonObject
                {
                    ["cidades"] = new JsonArray(e.Cidades.Select(m => (JsonNode)new JsonObject
                    {
                        ["id"] = m.Id, ["nome"] = m.Nome, ["uf"] = m.Uf, ["label"] = m.Label,
                    }).ToArray()),
                });
            }
        });

        // §3.A.3: os livros do cartório, com contagens e reserva vistas por quem pede.
        api.MapGet("/livros", (HttpContext ctx) =>
        {
            lock (e.Trava)
            {
                var u = e.Autenticar(ctx);
                var c = e.ExigirCartorio(u, Apoio.Query(ctx.Request, "cartorio_id"));
                return Apoio.Json(new JsonObject
                {
                    ["pode_cadastrar"] = u.PodeCadastrar,
                    ["livros"] = new JsonArray(e.Livros.Where(l => l.CartorioId == c.Id)
                        .Select(l => (JsonNode)Pacotes.EntradaLista(e, l, u)).ToArray()),
                });
            }
        });
    }
}
