/*
 * Builds two tabs of the panel. The books tab lists each book with a checkbox, a progress bar and
 * reviewer pills, filters the rows with chips and a title search, and assigns or removes reviewers
 * in bulk for the checked books. The charges tab sums what is still uncharged, shows the period
 * totals and gives each charge a row with its actions. Both methods read _livros, _fin and _painel
 * through null-forgiving access, so these fields must be loaded before either tab is built. The
 * active book filter is kept in _filtros, so a rebuilt tab opens with the same filter and search.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalraRio.Nucleo;

namespace GalraRio.Telas.Painel;

/// <summary>O painel de controle: revisores × livros × termos revisados × pagamentos, tudo ligado.</summary>
public sealed partial class TelaPainel : UserControl
{
  // ── Aba Livros ──────────────────────────────────────────────────────
  private Control AbaLivros()
  {
    // Requires _livros to be loaded; the null-forgiving operator only silences the compiler.
    var dados = _livros!;
    // Refresh closures from an earlier build would point at discarded controls, so the map is
    // emptied before it is filled again.
    _linhasLivros.Clear();
    var conteudo = Ui.Coluna(14);

    // Any stored value other than the three known keys falls to the default arm of the switch in
    // Repintar, which shows every book.
    var filtro = _filtros.GetValueOrDefault("livros", "todos");
    var busca = new TextBox { Watermark = "Buscar livro…", Width = 240,
      Text = _filtros.GetValueOrDefault("livros_busca", "") };

    // ToDictionary throws if two reviewers share an Id. Reviewer ids that are missing from this
    // map are skipped when the pills are drawn.
    var nomes = dados.Revisores.ToDictionary((UsuarioPainel u) => u.Id, u => u);
    // The selection belongs to this build only, so rebuilding the tab clears every checkbox.
    var selecionados = new HashSet<int>();
    var linhas = new List<(LivroCartorio Livro, Control Linha, CheckBox Marca)>();
    var contagem = Ui.Secundario("", 12);
    var barraSelecao = Ui.Linha(8);

    var lista = Ui.Coluna(6);
    lista.Children.Add(PainelUi.Linha("Auto,2*,1.5*,2.5*,Auto",
      new Border { Width = 20 },
      PainelUi.CabecalhoCelula("Livro"), PainelUi.CabecalhoCelula("Revisão"),
      PainelUi.CabecalhoCelula("Revisores"), new Border { Width = 110 }
    ));
    foreach (var l in dados.Livros)
    {
      var revisoresDoLivro = dados.RevisoresDo(l.Id);
      var marca = new CheckBox();
      var id = l.Id;
      // Keeps the selection set in step with the checkbox, then repaints so the selection counter
      // updates.
      marca.IsCheckedChanged += (_, _) =>
      {
        if (marca.IsChecked == true) selecionados.Add(id); else selecionados.Remove(id);
        Repintar();
      };
      var pessoas = new WrapPanel { Orientation = Orientation.Horizontal };
      // When ids is empty it adds a single warning pill. If every id is unknown, no pill is drawn
      // at all.
      void Atualizar(System.Collections.Generic.List<int> ids)
      {
        if (ids.Count == 0)
          pessoas.Children.Add(Ui.Pilula("Sem revisor", Tema.CorAviso));
        foreach (var id in ids)
          if (nomes.TryGetValue(id, out var u))
            pessoas.Children.Add(Ui.Pilula(u.Nome, PainelUi.CorPapel(u.Role)));
      }
      Atualizar(revisoresDoLivro);

      var botaoRevisores = Ui.BotaoIcone(Icones.Painel, "Revisores…", () => RevisoresDoLivroAsync(l),
        dica: "Escolher quem revisa este livro");
      botaoRevisores.Width = 110;

      // The warning border depends on the reviewer count when the tab is built. The refresh
      // closure below redraws only the checkbox and the pills.
      var item = PainelUi.ItemLista(PainelUi.Linha("Auto,2*,1.5*,2.5*,Auto",
        marca,
        // título + tipo do livro
        Ui.Coluna(0, Ui.Linha(6, Icones.Criar(Tema.IconeTipo(l.TipoLivro), 14, new SolidColorBrush(Tema.CorTipo(l.TipoLivro)), 2),
                 PainelUi.Celula(l.Titulo, negrito: true, tamanho: 12.5)),
           Ui.Secundario((l.Ano.HasValue ? $"{l.Ano} · " : "") + (string.IsNullOrEmpty(l.Descricao) ? l.Status : l.Descricao), 11)),
        PainelUi.Barra(l.Progresso, l.Progresso >= 1 ? Tema.CorSucesso : Tema.CorMarca, N(l.Revisados) + "/" + N(l.TotalTermos)),
        pessoas,
        botaoRevisores
      ), revisoresDoLivro.Count == 0 ? Tema.CorAviso : null);

      // Stored under the book id, this closure asks RevisoresDo again, so it shows the current
      // reviewers. It clears the pills first, because it reuses the existing panel.
      _linhasLivros[id] = () =>
      {
        // Setting IsChecked raises IsCheckedChanged when the value changes, and that handler
        // repaints.
        marca.IsChecked = selecionados.Contains(l.Id);
        pessoas.Children.Clear();
        var ids = dados.RevisoresDo(l.Id);
        if (ids.Count == 0)
          pessoas.Children.Add(Ui.Pilula("Sem revisor", Tema.CorAviso));
        foreach (var id in ids)
          if (nomes.TryGetValue(id, out var u))
            pessoas.Children.Add(Ui.Pilula(u.Nome, PainelUi.CorPapel(u.Role)));
      };
      linhas.Add((l, item, marca));
      lista.Children.Add(item);
    }

    void Repintar()
    {
      foreach (var (l, item, _) in linhas)
      {
        var visivel = filtro switch
        { "concluidos" => l.TotalTermos > 0 && l.Revisados >= l.TotalTermos,
          "andamento" => dados.RevisoresDo(l.Id).Count > 0 && l.TotalTermos > 0 && l.Revisados < l.TotalTermos,
          "sem" => dados.RevisoresDo(l.Id).Count == 0,
          _ => true };
        if (visivel && !string.IsNullOrWhiteSpace(busca.Text))
          visivel = l.Titulo.Contains(busca.Text, StringComparison.OrdinalIgnoreCase);
        item.IsVisible = visivel;
      }
      // The count includes selected books that the current filter hides.
      contagem.Text = selecionados.Count == 0 ? "Selecione os livros que receberão o revisor."
        : selecionados.Count + " livro(s) selecionado(s)";
    }
    busca.TextChanged += (_, _) => Repintar();

    // filtros rápidos (chips) + busca
    var chips = Ui.Linha(6);
    // The counts in the chip labels are computed once, when the tab is built.
    foreach (var (k, r) in new[] { ("todos", $"Todos ({dados.Livros.Count})"),
      ("sem", $"Sem revisor atribuído ({dados.Livros.Count(l => dados.RevisoresDo(l.Id).Count == 0)})"),
      ("andamento", "Em revisão"), ("concluidos", "Concluídos") })
    {
      // The chip changes the captured filter local, stores it in _filtros so rebuilding the tab
      // keeps it, moves the "ativo" class to itself and repaints.
      Button? b = null;
      // b starts as null so the lambda can capture it. By the time a click runs, b holds this
      // chip, so the comparison marks only this chip as active.
      b = Ui.Botao(r, () => { filtro = k; _filtros["livros"] = k; foreach (var c in chips.Children) c.Classes.Set("ativo", c == b); Repintar(); }, "chip");
      // The chip matching the filter at build time starts active.
      if (k == filtro) b.Classes.Add("ativo");
      chips.Children.Add(b);
    }
    var barraTopo = Ui.Grade("*,Auto", "Auto");
    barraTopo.Children.Add(Ui.Em(chips, 0));
    barraTopo.Children.Add(Ui.Em(busca, 1));
    conteudo.Children.Add(barraTopo);

    // atribuição em lote
    barraSelecao.Children.Add(Ui.BotaoIcone(Icones.Mais, "Atribuir a…", () => AtribuirEmMassaAsync(selecionados.ToList(), true), "primario"));
    // Each button hands over a copy of the selection taken at click time. The boolean picks
    // assigning (true) or removing (false).
    barraSelecao.Children.Add(Ui.BotaoIcone(Icones.Fechar, "Remover revisor…", () => AtribuirEmMassaAsync(selecionados.ToList(), false)));
    barraSelecao.Children.Add(Ui.Botao("Marcar visíveis", () =>
    {
      // Only visible rows are added. Rows already selected but now hidden stay selected.
      foreach (var (l, item, marca) in linhas)
        if (item.IsVisible) { selecionados.Add(l.Id); marca.IsChecked = true; }
      Repintar();
    }, "fantasma"));
    var linhaSel = Ui.Grade("*,Auto", "Auto");
    linhaSel.Children.Add(Ui.Em(contagem, 0));
    linhaSel.Children.Add(Ui.Em(barraSelecao, 1));
    conteudo.Children.Add(Ui.Cartao(linhaSel, 10));

    // The empty-state notice goes below the header row, inside the same list.
    if (dados.Livros.Count == 0) lista.Children.Add(PainelUi.Vazio(
      "Nenhum livro cadastrado neste cartório.",
      Icones.Livro));
    conteudo.Children.Add(lista);
    // The first paint applies the stored filter and search before the tab is shown.
    Repintar();
    return conteudo;
  }

  // ── Aba Cobranças ───────────────────────────────────────────────────
  private Control AbaCobrancas()
  {
    // Requires _fin and _painel to be loaded before the tab is built.
    var fin = _fin!;
    var conteudo = Ui.Coluna(16);
    // For example, 12 new terms × 5,00 plus 30,00 of pending RI gives 90,00.
    var pend = _painel!.TermosNovos * _painel.Precos.ValorCliente + _painel.RiValorPendente;

    var barra = Ui.Grade("Auto,*,Auto", "Auto");
    barra.Children.Add(Ui.Em(Icones.Selo(Icones.Arquivo, Tema.CorAviso, 46), 0));
    barra.Children.Add(Ui.Em(Ui.Coluna(2,
      Ui.Texto(_painel.TermosNovos > 0 || _painel.RiNovos > 0
        ? M(pend) + " ainda não cobrados" : "Tudo o que foi revisado já foi cobrado", 16, FontWeight.SemiBold, quebra: TextWrapping.Wrap),
      Ui.Secundario(N(_painel.TermosNovos) + " termo(s) × " + M(_painel.Precos.ValorCliente)
        + (_painel.RiNovos > 0 ? $" + {N(_painel.RiNovos)} matrícula(s) RI ({M(_painel.RiValorPendente)})" : "")
        + " · já cobrados: " + N(_painel.TermosJaCobrados) + " termo(s)"
        + (_painel.RiJaCobradas > 0 ? ", " + N(_painel.RiJaCobradas) + " matrícula(s)" : ""), 12)), 1));
    var gerar = Ui.BotaoIcone(Icones.Mais, "Gerar cobrança…", () => NovaCobrancaAsync(), "primario");
    // The button is disabled under the same condition that shows the "already charged" headline.
    gerar.IsEnabled = _painel.TermosNovos > 0 || _painel.RiNovos > 0;
    barra.Children.Add(Ui.Em(gerar, 2));
    Ui.Espacar(barra, 14, 0);
    conteudo.Children.Add(Ui.Cartao(barra, 16));

    // The net figure uses TotalLiquido when it is positive. Otherwise it uses TotalValor minus
    // DespesasCobrancas, for example 500 − 80 = 420.
    conteudo.Children.Add(Indicadores(
      PainelUi.Indicador("Cobrado no período", M(_fin.TotalValor), Tema.CorMarca, $"{_fin.Cobrancas.Count} cobrança(s)"),
      PainelUi.Indicador("Recebido", M(_fin.TotalRecebido), Tema.CorSucesso, $"{_fin.Cobrancas.Count(c => c.Paga)} paga(s)"),
      PainelUi.Indicador("Em aberto", M(_fin.TotalPendente), Tema.CorAviso, $"{_fin.Cobrancas.Count(c => !c.Paga)} pendente(s)"),
      PainelUi.Indicador("Despesas", M(_fin.DespesasCobrancas), Roxo, "líquido " + M(_fin.TotalLiquido > 0 ? _fin.TotalLiquido : _fin.TotalValor - _fin.DespesasCobrancas))
    ));

    var grupo = Ui.Grade("*,Auto", "Auto");
    grupo.Children.Add(Ui.Em(PainelUi.Grupo("Cobranças — " + NomePeriodo), 0));
    grupo.Children.Add(Ui.Em(Ui.BotaoIcone(Icones.Arquivo, "Planilha", async () => await Arquivos.EntregarAsync(_janela, "Cobranças",
      CsvPainel.Cobrancas(fin.Cobrancas), "csv"), dica: "Exportar (CSV)"), 1));
    conteudo.Children.Add(grupo);

    var lista = Ui.Coluna(6);
    lista.Children.Add(PainelUi.Linha("0.6*,1.2*,2.2*,1.2*,1.1*,1.2*,1.3*,Auto",
      PainelUi.CabecalhoCelula("Nº"), PainelUi.CabecalhoCelula("Criada"), PainelUi.CabecalhoCelula("Itens"),
      PainelUi.CabecalhoCelula("Valor", true), PainelUi.CabecalhoCelula("Despesas", true),
      PainelUi.CabecalhoCelula("Líquido", true), PainelUi.CabecalhoCelula("Situação"),
      new Border { Width = 240 }));
    // Rows are sorted by Id from highest to lowest, so charges with negative ids come last.
    foreach (var c in _fin.Cobrancas.OrderByDescending(c => c.Id))
    {
      var itens = N(c.TermosCobrados) + " termo(s) × " + M(c.ValorPorTermo)
        + (c.RiMatriculasCobradas > 0 ? "\n+ " + N(c.RiMatriculasCobradas) + " matrícula(s) RI" : "");
      // Any payment form other than "boleto" is labelled "pix".
      var situacao = c.Paga
        ? Ui.Coluna(2, Ui.Pilula("Recebida", Tema.CorSucesso, Icones.Check), Ui.Secundario(Data(c.PagoEm), 10.5))
        : Ui.Coluna(2, Ui.Pilula("Em aberto", Tema.CorAviso), Ui.Secundario(c.FormaPagamento == "boleto" ? "boleto" : "pix", 10.5));
      var acoes = Ui.Linha(4);
      acoes.Width = 240;
      acoes.HorizontalAlignment = HorizontalAlignment.Right;
      acoes.Children.Add(Ui.BotaoIcone(Icones.Arquivo, null,
        async () => await RelatorioCobrancaAsync(c), dica: "Relatório da cobrança (PDF, com Pix)"));
      // The Pix QR code and the "Recebida" button appear only for unpaid charges.
      if (!c.Paga)
      {
        acoes.Children.Add(Ui.BotaoIcone(Icones.Grade, null,
          () => MostrarPix(c), dica: "QR Code do Pix"));
        acoes.Children.Add(Ui.Botao("Recebida", () => ReceberCobrancaAsync(c), "sucesso", "Registrar o recebimento"));
      }
      // The click action does nothing. The actions live in the flyout attached below.
      var acoesExtra = Ui.BotaoIcone(Icones.Pontos, null, () => { }, "fantasma", dica: "Mais ações");
      var extra = new MenuFlyout(); extra.Items.Add(Item("Editar despesas…", async () => await DespesasCobrancaAsync(c)));
      // Undoing a payment is offered only for paid charges.
      if (c.Paga) extra.Items.Add(Item("Desfazer recebimento", async () => await DesfazerRecebimentoAsync(c)));
      extra.Items.Add(Item("Excluir cobrança…", async () => await ExcluirCobrancaAsync(c)));
      acoesExtra.Flyout = extra;
      acoes.Children.Add(acoesExtra);
      // The number cell shows "#n" when Local.IdReal returns a positive value and "na fila"
      // otherwise. It is coloured as a warning only when both c.Id and IdReal are negative.
      var linha = PainelUi.Linha("0.6*,1.2*,2.2*,1.2*,1.1*,1.2*,1.3*,Auto",
        PainelUi.Celula(Local.IdReal(c.Id) > 0 ? "#" + Local.IdReal(c.Id) : "na fila", negrito: true, cor: (c.Id < 0 && Local.IdReal(c.Id) < 0) ? Tema.CorAviso : null, tamanho: 12.5),
        Ui.Coluna(0, PainelUi.Celula(Data(c.CriadaEm), tamanho: 12.5), Ui.Secundario(c.CriadoPorNome, 10.5)),
        Ui.Texto(itens, 12, quebra: TextWrapping.Wrap),
        PainelUi.Celula(M(c.ValorTotal), true, negrito: true, tamanho: 12.5),
        PainelUi.Celula(M(c.Despesas), true, cor: c.Despesas > 0 ? Roxo : null, tamanho: 12.5),
        PainelUi.Celula(M(c.Liquido), true, negrito: true, cor: Ciano, tamanho: 12.5),
        situacao, acoes);
      // The note appears as a tooltip over the whole row, not in a column of its own.
      if (!string.IsNullOrEmpty(c.Observacao))
        ToolTip.SetTip(linha, "Observação: " + c.Observacao);
      // The edge colour follows the paid state, green for received and warning for open.
      lista.Children.Add(PainelUi.ItemLista(linha, c.Paga ? Tema.CorSucesso : Tema.CorAviso));
    }
    // With no charges, the notice appears under the header row.
    if (_fin.Cobrancas.Count == 0) lista.Children.Add(PainelUi.Vazio(
      "Nenhuma cobrança no período.", Icones.Arquivo));
    conteudo.Children.Add(lista);
    return conteudo;
  }
}
