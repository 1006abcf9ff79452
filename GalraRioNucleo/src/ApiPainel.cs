/*
 * Typed client for the panel's admin routes. Every call goes through one private GET or POST
 * helper. That helper calls PainelAsync on the current ApiVenus, passing the current cartório id,
 * a route name, an optional query string and, for POST, a JSON body. Reads turn the returned
 * JsonObject into typed results through each type's De method or the JsonPainel and Json helpers.
 * Writes pick their operation with an "action" or "acao" field, so several operations share one
 * route such as "despesas", "saques" or "cobrancas". Undoing a payment posts the same body to
 * "pagamento" as paying zero terms with zero values and an empty note, because "pago" is derived
 * from termosPagos > 0.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace GalraRio.Nucleo
{
    /// <summary>
    /// Ações de administração do painel, pelas rotas do servidor.
    /// </summary>
    public sealed class ApiPainel
    {
        /// <summary>
        /// Called on every request rather than once, so each call uses whichever ApiVenus instance
        /// the factory returns at that moment.
        /// </summary>
        private readonly Func<ApiVenus> _api;
        /// <summary>
        /// Also read per request, so the cartório id sent is whatever this returns when the call is
        /// made.
        /// </summary>
        private readonly Func<int> _cartorio;
        public ApiPainel(Func<ApiVenus> api, Func<int> cartorio) { _api = api; _cartorio = cartorio; }

        /// <summary>
        /// GET sends a null body, and the query is passed on exactly as the caller built it,
        /// already joined with &amp;.
        /// </summary>
        private Task<JsonObject> Get(string api, string query = "", CancellationToken ct = default)
            => _api().PainelAsync(HttpMethod.Get, _cartorio(), api, query, null, ct);
        /// <summary>
        /// Same route and query handling as Get, plus the JSON body.
        /// </summary>
        private Task<JsonObject> Post(string api, JsonObject corpo, string query = "", CancellationToken ct = default)
            => _api().PainelAsync(HttpMethod.Post, _cartorio(), api, query, corpo, ct);

        /// <summary>
        /// Formats with the invariant culture, so the server always gets yyyy-MM-dd. Null becomes
        /// an empty string, so an unset bound is still sent as a key with no value.
        /// </summary>
        private static string D(DateTime? d) => d?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";

        public async Task<DadosPainel> PainelAsync(CancellationToken ct = default)
            => DadosPainel.De(await Get("painel", ct: ct).ConfigureAwait(false));

        /// <summary>
        /// Both bounds are optional. With neither set, the query is "data_ini=&amp;data_fim=", with
        /// both keys present and empty.
        /// </summary>
        public async Task<DadosFinanceiro> FinanceiroAsync(DateTime? inicio = null, DateTime? fim = null, CancellationToken ct = default)
            => DadosFinanceiro.De(await Get("cobrancas", $"data_ini={D(inicio)}&data_fim={D(fim)}", ct).ConfigureAwait(false));

        // ---- Preços -----------------------------------------------------
        public async Task<PrecosPainel> SalvarPrecosAsync(PrecosPainel p, CancellationToken ct = default)
            => PrecosPainel.De((await Post("precos", p.ParaJson(), ct: ct).ConfigureAwait(false))["precos"]);

        // ---- Despesas ---------------------------------------------------
        public async Task<DadosDespesas> DespesasAsync(CancellationToken ct = default)
            => DadosDespesas.De(await Get("despesas", ct: ct).ConfigureAwait(false));

        /// <summary>
        /// Creates an expense with action "criar" and returns the response's "id" as read by
        /// Json.Int. ExcluirDespesaAsync uses the same "despesas" route with action "excluir".
        /// </summary>
        public async Task<int> CriarDespesaAsync(string categoria, string descricao, double valor,
                                                 CancellationToken ct = default)
            => Json.Int(await Post("despesas", new JsonObject
            {
                ["action"] = "criar", ["categoria"] = categoria, ["descricao"] = descricao, ["valor"] = valor
            }, ct: ct).ConfigureAwait(false), "id");

        /// <summary>
        /// Raw passthrough that returns the undecoded JsonObject for any route and query. It serves
        /// callers that need fields the typed methods do not parse.
        /// </summary>
        public Task<JsonObject> BrutoAsync(string api, string query, CancellationToken ct = default)
            => Get(api, query, ct);

        public Task ExcluirDespesaAsync(int id, CancellationToken ct = default)
            => Post("despesas", new JsonObject { ["action"] = "excluir", ["id"] = id }, ct: ct);

        // ---- Livros e votação interna -----------------------------------
        /// <summary>Livros do cartório com os revisores atribuídos.</summary>
        public async Task<LivrosEAtribuicoes> LivrosAsync(CancellationToken ct = default)
            => LivrosEAtribuicoes.De(await Get("app", "acao=livros", ct).ConfigureAwait(false));

        /// <summary>
        /// Atribui (ou retira) revisores de <b>um único livro</b>.
        /// </summary>
        public Task SalvarRevisoresDoLivroAsync(int livroId, IEnumerable<int> userIds, CancellationToken ct = default)
            => Post("livro_revisores", new JsonObject
            {
                ["livro_id"]  = livroId,
                ["user_ids"]  = new JsonArray(userIds.Select(u => (JsonNode)u).ToArray())
            }, ct: ct);

        // ---- Pagamentos -------------------------------------------------
        public async Task<List<LotePagamento>> LotesAsync(CancellationToken ct = default)
            => JsonPainel.Lista(await Get("lotes", ct: ct).ConfigureAwait(false), "lotes").Select(LotePagamento.De).ToList();

        /// <summary>
        /// Deletes a payment batch with action "excluir" on the same "lotes" route that LotesAsync
        /// reads, where LotesAsync takes the list from the "lotes" key.
        /// </summary>
        public Task ExcluirLoteAsync(int id, CancellationToken ct = default)
            => Post("lotes", new JsonObject { ["action"] = "excluir", ["id"] = id }, ct: ct);

        /// <summary>Registra o pagamento de um revisor em um livro.</summary>
        public Task PagarLivroAsync(int livroId, int userId,
                                    int termosPagos, double valorPago, double valorPorTermo, string observacao,
                                    CancellationToken ct = default)
            => Post("pagamento", new JsonObject
            {
                ["livro_id"]        = livroId,
                ["user_id"]         = userId,
                ["pago"]            = termosPagos > 0,
                ["termos_pagos"]    = termosPagos,
                ["valor_pago"]      = Math.Round(valorPago, 2),
                ["valor_por_termo"] = valorPorTermo,
                ["observacao"]      = observacao
            }, ct: ct);

        /// <summary>Desfaz o pagamento de um revisor em um livro.</summary>
        public Task DesfazerPagamentoAsync(int livroId, int userId, CancellationToken ct = default)
            => Post("pagamento", new JsonObject
            {
                ["livro_id"] = livroId, ["user_id"] = userId, ["pago"] = false,
                ["termos_pagos"] = 0, ["valor_pago"] = 0, ["valor_por_termo"] = 0, ["observacao"] = ""
            }, ct: ct);

        /// <summary>
        /// Pays several books for one reviewer in a single request and returns the new batch id
        /// read from "lote_id".
        /// </summary>
        public async Task<int> PagarLoteAsync(int userId, IEnumerable<(int livroId, int? termos)> itens,
                                              bool incluirRi, string observacao, CancellationToken ct = default)
        {
            var lista = new JsonArray();
            // The items are enumerated once, in order, so the array keeps the caller's sequence.
            foreach (var (livroId, termos) in itens)
            {
                var j = new JsonObject { ["livro_id"] = livroId };
                // A null termos leaves the key out instead of sending null. For example, items (7,
                // null) and (8, 3) give [{"livro_id":7},{"livro_id":8,"termos":3}].
                if (termos is { } t) j["termos"] = t;
                lista.Add(j);
            }
            // Batch payment uses the generic "app" route, with "acao" as the selector instead of
            // the "action" key used by the despesas, lotes, saques and cobrancas routes.
            var r = await Post("app", new JsonObject
            {
                ["acao"] = "pagar_lote", ["user_id"] = userId, ["itens"] = lista,
                ["incluir_ri"] = incluirRi, ["observacao"] = observacao
            }, ct: ct).ConfigureAwait(false);
            return Json.Int(r, "lote_id");
        }

        // ---- Saques -----------------------------------------------------
        public async Task<List<SolicitacaoSaque>> SaquesAsync(CancellationToken ct = default)
            => JsonPainel.Lista(await Get("saques", ct: ct).ConfigureAwait(false), "solicitacoes").Select(SolicitacaoSaque.De).ToList();

        /// <summary>
        /// Approving a withdrawal returns a batch id read from "lote_id", the same key
        /// PagarLoteAsync reads. SaquesAsync takes the requests from the "solicitacoes" key.
        /// </summary>
        public async Task<int> AprovarSaqueAsync(int id, string observacao, CancellationToken ct = default)
            => Json.Int(await Post("saques", new JsonObject
            {
                ["action"] = "aprovar", ["id"] = id, ["observacao"] = observacao
            }, ct: ct).ConfigureAwait(false), "lote_id");

        /// <summary>
        /// The rejection reason goes under "observacao", the same field approval uses for its note.
        /// </summary>
        public Task RejeitarSaqueAsync(int id, string motivo, CancellationToken ct = default)
            => Post("saques", new JsonObject { ["action"] = "rejeitar", ["id"] = id, ["observacao"] = motivo }, ct: ct);

        // ---- Cobranças (financeiro do cartório) -------------------------
        /// <summary>Cria a cobrança no servidor e devolve o id.</summary>
        public async Task<int> CriarCobrancaAsync(int termos, double valorPorTermo, int riMatriculas,
                                                  double riValorPorMatricula, string forma,
                                                  double despesas, string observacao, CancellationToken ct = default)
        {
            // imposto_pct is always sent as 0, and the despesas argument is sent as
            // "outros_custos".
            var r = await Post("cobrancas", new JsonObject
            {
                ["action"] = "criar", ["termos_cobrados"] = termos, ["valor_por_termo"] = valorPorTermo,
                ["ri_matriculas_cobradas"] = riMatriculas, ["ri_valor_por_matricula"] = riValorPorMatricula,
                ["imposto_pct"] = 0, ["forma_pagamento"] = forma, ["outros_custos"] = despesas,
                ["observacao"] = observacao
            }, ct: ct).ConfigureAwait(false);
            // The new id comes from "id" when Json.IntOuNull yields a value there, and otherwise
            // from "cobranca_id" via Json.Int.
            return Json.IntOuNull(r, "id") ?? Json.Int(r, "cobranca_id");
        }

        /// <summary>
        /// Generic charge action: the acao string is sent verbatim as "action" and is not checked
        /// here.
        /// </summary>
        public Task CobrancaAcaoAsync(int id, string acao, string observacao = "", CancellationToken ct = default)
            => Post("cobrancas", new JsonObject { ["action"] = acao, ["id"] = id, ["observacao"] = observacao }, ct: ct);

        /// <summary>
        /// Sets a charge's other costs with action "atualizar_despesas", using the same
        /// "outros_custos" field as creation.
        /// </summary>
        public Task AtualizarDespesasCobrancaAsync(int id, double valor, CancellationToken ct = default)
            => Post("cobrancas", new JsonObject
            {
                ["action"] = "atualizar_despesas", ["id"] = id, ["outros_custos"] = valor
            }, ct: ct);

        // ---- Dados para os relatórios impressos -------------------------
        public async Task<DadosComprovante> ComprovanteAsync(int loteId, CancellationToken ct = default)
            => DadosComprovante.De(await Get("app", $"acao=relatorio_lote&id={loteId}", ct).ConfigureAwait(false));

        /// <summary>
        /// Report data comes from the "app" route with acao in the query. This method and
        /// ComprovanteAsync pass the record id as id=.
        /// </summary>
        public async Task<DadosRelatorioCobranca> RelatorioCobrancaAsync(int id, CancellationToken ct = default)
            => DadosRelatorioCobranca.De(await Get("app", $"acao=relatorio_cobranca&id={id}", ct).ConfigureAwait(false));

        /// <summary>
        /// Unlike FinanceiroAsync, both dates are required here, so the query always carries two
        /// formatted bounds.
        /// </summary>
        public async Task<DadosProdutividade> ProdutividadeAsync(DateTime inicio, DateTime fim, CancellationToken ct = default)
            => DadosProdutividade.De(await Get("app", $"acao=produtividade&data_ini={D(inicio)}&data_fim={D(fim)}", ct).ConfigureAwait(false));

        // ---- Manutenção: Resync RI (admin) ------------------------------
        /// <summary>Diagnóstico do pipeline RI.</summary>
        public Task<JsonObject> RiDiagnosticoAsync(CancellationToken ct = default)
            => Get("ri_resync", "action=diagnostico", ct);

        /// <summary>Pede ao servidor a recontabilização do RI.</summary>
        public Task<JsonObject> RiRecontabilizarAsync(CancellationToken ct = default)
            => Get("ri_resync", "action=resync", ct);

        /// <summary>Pede ao servidor a migração dos logs RI já gravados.</summary>
        public Task<JsonObject> RiMigrarLogsAsync(CancellationToken ct = default)
            => Post("ri_migrar", new JsonObject(), ct: ct);

        // ---- Voz do revisor ---------------------------------------------
        public async Task<bool> VozAtivadaAsync(CancellationToken ct = default)
        {
            // The flag is read by key from the generic "config" route, while AtivarVozAsync writes
            // it through the "voz" route.
            var r = await Get("config", "action=get_config&key=voice_notifications_enabled", ct).ConfigureAwait(false);
            // Only the exact string "1" counts as enabled, and every other value gives false.
            return Json.Str(r, "value") == "1";
        }

        /// <summary>
        /// Sends the flag as the number 1 or 0 rather than a JSON boolean, the same form
        /// VozAtivadaAsync compares against.
        /// </summary>
        public Task AtivarVozAsync(bool ativo, CancellationToken ct = default)
            => Post("voz", new JsonObject { ["action"] = "toggle", ["enabled"] = ativo ? 1 : 0 }, ct: ct);

        public async Task<List<(string id, string nome)>> VozesAsync(CancellationToken ct = default)
        {
            var r = await Get("voz", "action=vozes", ct).ConfigureAwait(false);
            // Each entry of "vozes" becomes an (id, name) pair from "voice_id" and "name".
            // EnviarMensagemVozAsync takes such an id as vozId and sends user_id as JSON null when
            // no reviewer is given.
            return JsonPainel.Lista(r, "vozes")
                .Select(v => (Json.Str(v, "voice_id"), Json.Str(v, "name"))).ToList();
        }

        /// <summary>Envia uma mensagem de voz a um revisor ou, sem
        /// <paramref name="userId"/>, a todos.</summary>
        public Task EnviarMensagemVozAsync(string mensagem, string vozId, int? userId, CancellationToken ct = default)
            => Post("voz", new JsonObject
            {
                ["action"] = "enviar", ["message"] = mensagem, ["voice_id"] = vozId,
                ["user_id"] = userId, ["tipo"] = userId.HasValue ? "mensagem_individual" : "mensagem_geral"
            }, ct: ct);
    }
}
