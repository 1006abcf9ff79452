using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalraRio.Nucleo
{
    /// <summary>Uma alteração de cadastro do painel à espera de envio ao servidor.</summary>
    public sealed class OperacaoPainel
    {
        /// <summary>
        /// Generated locally so an operation keeps one identity through retries and moves between
        /// queues.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>Identificador provisório do registro criado antes do envio.</summary>
        public int? IdProvisorio { get; set; }

        /// <summary>Rótulo da operação na fila de envio.</summary>
        public string Tipo { get; set; } = "";

        /// <summary>Corpo JSON da operação.</summary>
        public JsonObject Dados { get; set; } = [];

        /// <summary>Linha exibida na fila.</summary>
        public string Descricao { get; set; } = "";

        /// <summary>
        /// Local time, not UTC.
        /// </summary>
        public DateTime CriadaEm { get; set; } = DateTime.Now;

        /// <summary>Número de tentativas de envio.</summary>
        public int Tentativas { get; set; }

        /// <summary>
        /// Last failure message and time; null until a send fails.
        /// </summary>
        public string? Erro { get; set; }
        public DateTime? FalhouEm { get; set; }
    }

    /// <summary>Snapshot local, em JSON, dos dados do painel.</summary>
    public sealed class DadosPainelLocal
    {
        public JsonObject? Painel { get; set; }
        /// <summary>
        /// Keyed by period, so different date ranges are cached separately.
        /// </summary>
        public Dictionary<string, JsonObject> Financeiro { get; set; } = [];
        public JsonObject? Lotes { get; set; }
        public JsonObject? Saques { get; set; }
        public JsonObject? Livros { get; set; }
        /// <summary>Produtividade guardada por período.</summary>
        public Dictionary<string, JsonObject> Produtividade { get; set; } = [];
        public JsonObject? Despesas { get; set; }
        public bool? Voz { get; set; }
        /// <summary>
        /// Each entry holds a voice's id and name as a string array, since tuples are not stored in
        /// the JSON snapshot.
        /// </summary>
        public List<string[]> Vozes { get; set; } = [];
        public DateTime? SincronizadoEm { get; set; }
    }

    /// <summary>
    /// Fila local de alterações do painel. Registros criados antes do envio
    /// ganham identificadores provisórios, negativos, e o mapa relaciona esse
    /// identificador ao definitivo.
    /// </summary>
    public sealed class FilaPainelLocal
    {
        /// <summary>Operações pendentes, em ordem de criação.</summary>
        public List<OperacaoPainel> Pendentes { get; set; } = [];

        /// <summary>Operações que o servidor recusou.</summary>
        public List<OperacaoPainel> Recusadas { get; set; } = [];

        /// <summary>
        /// Maps a provisional negative id to the server's final id once the create is sent.
        /// </summary>
        public Dictionary<int, int> Mapa { get; set; } = [];
        /// <summary>
        /// Counts down from -1 so provisional ids never collide with positive server ids.
        /// </summary>
        public int ProximoProvisorio { get; set; } = -1;
    }

    /// <summary>Dados do painel em memória.</summary>
    public sealed class EstadoPainel
    {
        public DadosPainel? Painel { get; set; }
        public DadosFinanceiro? Financeiro { get; set; }
        /// <summary>Financeiro guardado por período.</summary>
        public Dictionary<string, DadosFinanceiro> FinanceiroPorPeriodo { get; set; } = [];
        public List<LotePagamento> Lotes { get; set; } = [];
        public List<SolicitacaoSaque> Saques { get; set; } = [];
        public LivrosEAtribuicoes? Livros { get; set; }
        public DadosDespesas? Despesas { get; set; }
        public bool? Voz { get; set; }
        public List<(string id, string nome)> Vozes { get; set; } = [];
        // Identificadores apenas locais de registros que ainda aguardam envio.
        public HashSet<int> Provisorios { get; } = [];
        /// <summary>
        /// Only Painel decides emptiness; other fields may already be filled while this is still
        /// true.
        /// </summary>
        public bool Vazio => Painel is null;
    }

}
