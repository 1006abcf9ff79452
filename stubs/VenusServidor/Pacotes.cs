// Stand-in for the Vênus server (NOT the real server), used for development and tests of the
// GalraRio client. The JSON shapes the client parses (PROTOCOL §3.A.3, §3.A.4), built from the state.
using System.Text.Json.Nodes;

namespace VenusServidor;

public static class Pacotes
{
    private static JsonArray Lista<T>(IEnumerable<T> itens) =>
        new(itens.Select(i => JsonValue.Create(i) as JsonNode).ToArray());

    /// <summary>
    /// Um termo como o pacote do livro o traz: as colunas, o hash e um valor (texto) por campo
    /// editável do tipo do livro. faltante é booleano JSON; imagens_extras, uma lista de textos.
    /// </summary>
    public static JsonObject Termo(Estado e, Livro l, Termo t)
    {
        var o = new JsonObject
        {
            ["id"] = t.Id,
            ["status"] = t.Status,
            ["faltante"] = t.Faltante,
            ["posicao_na_pagina"] = t.PosicaoNaPagina,
            ["pagina_numero"] = t.PaginaNumero,
            ["imagem_termo"] = t.ImagemTermo,
            ["imagem_termo_verso"] = t.ImagemTermoVerso,
            ["imagens_extras"] = Lista(t.ImagensExtras.Where(x => x.Length > 0)),
            ["texto_bruto"] = t.TextoBruto,
            ["erro_mensagem"] = t.ErroMensagem,
            ["matricula_cnj"] = t.MatriculaCnj,
            ["numero_termo"] = t.NumeroTermo,
            ["folha"] = t.Folha,
            ["hash"] = t.Hash,
            ["revisado_por"] = t.RevisadoPor,
            ["revisado_por_nome"] = t.RevisadoPor is null ? null : e.NomeUsuario(t.RevisadoPor),
            ["revisado_em"] = Apoio.Data(t.RevisadoEm),
        };
        foreach (var campo in CamposTermo.Para(l.TipoLivro))
            if (campo is not ("numero_termo" or "folha")) o[campo] = t.Valor(campo);
        return o;
    }

    /// <summary>Os dados do livro (os do ConfigLivro + status); modo_livre e pdf_unico são booleanos JSON.</summary>
    public static JsonObject DadosLivro(Livro l) => new()
    {
        ["id"] = l.Id,
        ["cartorio_id"] = l.CartorioId,
        ["numero_livro"] = l.NumeroLivro,
        ["tipo_livro"] = l.TipoLivro,
        ["tipo_casamento"] = l.TipoCasamento,
        ["descricao"] = l.Descricao,
        ["ano"] = l.Ano,
        ["status"] = l.Status,
        ["total_paginas"] = l.TotalPaginas,
        ["termos_por_pagina"] = l.TermosPorPagina,
        ["termos_por_folha"] = l.TermosPorFolha,
        ["termo_inicial"] = l.TermoInicial,
        ["folha_inicial"] = l.FolhaInicial,
        ["paginas_por_folha"] = l.PaginasPorFolha,
        ["modo_livre"] = l.ModoLivre,
        ["pdf_unico"] = l.PdfUnico,
    };

    /// <summary>A reserva vista por <paramref name="u"/> (minha = é dele); null quando livre.</summary>
    public static JsonObject? Reserva(Estado e, Livro l, Usuario u) => l.Reserva is not { } r ? null : new JsonObject
    {
        ["minha"] = r.UsuarioId == u.Id,
        ["usuario"] = e.NomeUsuario(r.UsuarioId),
        ["usuario_id"] = r.UsuarioId,
        ["dispositivo"] = r.Dispositivo,
        ["desde"] = Apoio.Data(r.Desde),
        ["ultima_sync"] = Apoio.Data(r.UltimaSync),
    };

    /// <summary>Os contadores da extração (os termos faltantes não contam: não têm imagem).</summary>
    public static JsonObject Extracao(Estado e, Livro l)
    {
        int Conta(string status) => l.Termos.Count(t => !t.Faltante && t.Status == status);
        return new JsonObject
        {
            ["pendentes"] = Conta("Pendente"),
            ["erros"] = Conta("Erro"),
            ["processando"] = Conta("Processando"),
            ["extraidos"] = Conta("Extraido"),
            ["job"] = RotasExtracao.Job(RotasExtracao.Ativa(e, l)), // o trabalho em andamento no servidor (§3.C.5)
        };
    }

    /// <summary>Um item de GET /api/app/livros, com as contagens tiradas dos termos.</summary>
    public static JsonObject EntradaLista(Estado e, Livro l, Usuario u)
    {
        var o = DadosLivro(l);
        o["total_termos"] = l.Termos.Count;
        o["termos_processados"] = l.Termos.Count(t => t.Status is "Extraido" or "Revisado" or "Concluido");
        o["termos_revisados"] = l.Termos.Count(t => t.Revisado);
        o["reserva"] = Reserva(e, l, u);
        o["extracao"] = Extracao(e, l);
        o["atribuido"] = l.Revisores.Contains(u.Id);
        return o;
    }

    /// <summary>
    /// Todas as imagens do livro (páginas e termos) com tamanho e carimbo; uma imagem que um termo
    /// cita mas o servidor não tem vai com existe:false.
    /// </summary>
    public static JsonArray Arquivos(Livro l)
    {
        var lista = new JsonArray();
        foreach (var i in l.Imagens.OrderBy(i => i.Tipo == "pagina" ? 0 : 1).ThenBy(i => i.Arquivo, StringComparer.Ordinal))
            lista.Add(new JsonObject
            {
                ["tipo"] = i.Tipo, ["arquivo"] = i.Arquivo, ["tamanho"] = i.Tamanho, ["modificado"] = i.Modificado,
                ["existe"] = true,
            });
        foreach (var nome in l.Termos.SelectMany(t => t.Imagens()).Distinct().Where(n => l.AcharImagem("termo", n) is null))
            lista.Add(new JsonObject
            {
                ["tipo"] = "termo", ["arquivo"] = nome, ["tamanho"] = 0, ["modificado"] = 0, ["existe"] = false,
            });
        return lista;
    }

    /// <summary>O pacote do livro (reservar / GET livro), que o cliente lê em RepositorioLocal.Importar.</summary>
    public static JsonObject Pacote(Estado e, Livro l, Usuario u) => new()
    {
        ["livro"] = DadosLivro(l),
        ["reserva"] = Reserva(e, l, u),
        ["campos"] = Lista(CamposTermo.Para(l.TipoLivro)),
        ["termos"] = new JsonArray(l.Termos.Select(t => (JsonNode)Termo(e, l, t)).ToArray()),
        ["arquivos"] = Arquivos(l),
    };
}
