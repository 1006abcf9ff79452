// Stand-in for the Vênus server (NOT the real server), used for development and tests of the
// GalraRio client. Start: dotnet run --project stubs/VenusServidor -- --urls http://127.0.0.1:5080
// Options: --dados <pasta> keeps the state in <pasta>/estado.json between runs.
using VenusServidor;

Servidor.Construir(args).Run();

namespace VenusServidor
{
    public static class Servidor
    {
        /// <summary>
        /// Monta o stand-in (sem iniciar). Sem <c>--urls</c>, escuta em http://127.0.0.1:5080. Um teste
        /// pode passar <c>--urls http://127.0.0.1:0</c>, chamar StartAsync e ler o endereço em app.Urls.
        /// <paramref name="arquivoDados"/> troca a semente (padrão: o dados.json ao lado do programa).
        /// </summary>
        public static WebApplication Construir(string[] args, string? arquivoDados = null)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args, ContentRootPath = AppContext.BaseDirectory,
            });
            if (string.IsNullOrWhiteSpace(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
            builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 64L * 1024 * 1024);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

            var estado = Estado.Carregar(arquivoDados, builder.Configuration["dados"]);
            builder.Services.AddSingleton(estado);

            var app = builder.Build();
            app.UsarEnvelopeDeErros();
            app.MapearSessao(estado);
            app.MapearRevisao(estado);
            app.MapearPainel(estado);
            app.MapearGanhos(estado);
            app.MapearCadastro(estado);
            app.MapearExtracao(estado);
            app.MapFallback((HttpContext ctx) => Apoio.Erro(404, "rota_inexistente",
                $"O stand-in do Vênus não conhece {ctx.Request.Method} {ctx.Request.Path}."));
            app.Logger.LogInformation("Stand-in do Vênus {Versao}: {Usuarios} usuários, {Livros} livros, {Cidades} municípios.",
                estado.Versao, estado.Usuarios.Count, estado.Livros.Count, estado.Cidades.Count);
            return app;
        }
    }
}
