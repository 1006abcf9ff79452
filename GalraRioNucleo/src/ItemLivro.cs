/*
 * Merges the server's book list with the summaries stored on this computer into one list of items
 * for a single book type, matched by Id. Each item keeps both sources. When a local summary
 * exists, it supplies the term counts and drives the status text; otherwise the server's
 * reservation does. Montar builds and sorts the list, and Situacao and Progresso are worked out
 * again on each read.
 */
namespace GalraRio.Nucleo;

/// <summary>
/// Um livro como aparece na sua bancada: pode existir só no servidor, só neste
/// computador ou nos dois ao mesmo tempo.
/// </summary>
public sealed class ItemLivro
{
    public int Id { get; init; }
    public string NumeroLivro { get; init; } = "";
    public string TipoLivro { get; init; } = TiposLivro.Nascimento;
    public string? TipoCasamento { get; init; }
    public string Descricao { get; init; } = "";
    public int? Ano { get; init; }
    public int TotalTermos { get; init; }
    public int Revisados { get; init; }
    public LivroServidor? Servidor { get; init; }
    public ResumoLivroLocal? Local { get; init; }

    public bool Baixado => Local != null;
    /// <summary>
    /// A null Servidor or Reserva makes both reservation flags false, so an unreserved book counts
    /// as neither.
    /// </summary>
    public bool ReservadoPorOutro => Servidor?.Reserva is { Minha: false };
    public bool ReservadoPorMim => Servidor?.Reserva?.Minha == true;
    public string Titulo => "Livro " + TiposLivro.Letra(TipoLivro, TipoCasamento) + "-" + NumeroLivro;

    public string Situacao
    {
        get
        {
            // A local copy outranks any reservation. Within it, a lost reservation beats
            // conflicts, which beat pending sends, which beat missing images.
            if (Local is { } l)
            {
                return l.ReservaPerdida ? "Reserva perdida — veja o livro"
                    : l.Conflitos > 0 ? $"Baixado · {l.Conflitos} conflito(s)"
                    : l.Pendentes > 0 ? $"Baixado · {l.Pendentes} a enviar"
                    : l.ImagensFaltando > 0 ? $"Baixado · faltam {l.ImagensFaltando} imagem(ns)"
                    : "Baixado neste computador";
            }
            if (ReservadoPorOutro) return "Em revisão offline com " + Servidor!.Reserva!.Usuario;
            if (ReservadoPorMim) return "Reservado para você em outro computador";
            return "Disponível";
        }
    }

    /// <summary>
    /// A zero total gives 0 instead of dividing by zero, and 12 reviewed out of 10 is capped to
    /// 1.0.
    /// </summary>
    public double Progresso => TotalTermos <= 0 ? 0 : Math.Min(1.0, Revisados / (double)TotalTermos);

    /// <summary>Junta o que o servidor lista com o que já está neste computador.</summary>
    public static List<ItemLivro> Montar(IEnumerable<LivroServidor>? servidor,
        IEnumerable<ResumoLivroLocal> locais, string tipo)
    {
        // If two local summaries of this type share an Id, ToDictionary throws.
        var porId = locais.Where(l => l.TipoLivro == tipo).ToDictionary(l => l.Id);
        var itens = new List<ItemLivro>();
        var vistos = new HashSet<int>();

        // A null server list counts as empty, so only the local books appear.
        foreach (var s in (servidor ?? Enumerable.Empty<LivroServidor>()).Where(s => s.TipoLivro == tipo))
        {
            porId.TryGetValue(s.Id, out var loc);
            itens.Add(new ItemLivro
            {
                Id = s.Id, NumeroLivro = s.NumeroLivro, TipoLivro = s.TipoLivro,
                TipoCasamento = s.TipoCasamento, Descricao = s.Descricao, Ano = s.Ano,
                TotalTermos = loc?.TotalTermos ?? s.TotalTermos,
                Revisados = loc?.Revisados ?? s.TermosRevisados,
                Servidor = s, Local = loc,
            });
            vistos.Add(s.Id);
        }
        // Books that exist only on this computer get no Servidor, so no reservation is shown for
        // them.
        foreach (var l in porId.Values.Where(l => !vistos.Contains(l.Id)))
        {
            itens.Add(new ItemLivro
            {
                Id = l.Id, NumeroLivro = l.NumeroLivro, TipoLivro = l.TipoLivro,
                TipoCasamento = l.TipoCasamento, Descricao = l.Descricao, Ano = l.Ano,
                TotalTermos = l.TotalTermos, Revisados = l.Revisados, Local = l,
            });
        }
        // Por número do livro (1 < 2 < 10), e não por ordem de texto ("1 < 10 < 2").
        static int Numero(string s) => int.TryParse(s, out var n) ? n : int.MaxValue;
        // Numbers that don't parse map to int.MaxValue and sort after all numeric ones. Ties, such
        // as "02" and "2", fall back to case-insensitive text.
        return itens.OrderBy(i => Numero(i.NumeroLivro)).ThenBy(i => i.NumeroLivro,
            StringComparer.OrdinalIgnoreCase).ToList();
    }
}
