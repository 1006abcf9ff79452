namespace GalraRio.Nucleo;

/// <summary>Um livro na fila — dado puro.</summary>
public sealed class ItemFila
{
    public string Id { get; init; } = "";
    public int LivroId { get; set; }
    public FaseFila Fase { get; set; }
    public int Feitos { get; set; }
    public int Total { get; set; }
    /// <summary>Bytes já enviados de uma IMAGEM grande — a fração por
    /// imagem da fila aparece ali no lugar da fração em termos.</summary>
    public long Bytes { get; set; }
    public long BytesTotal { get; set; }
    public string? Mensagem { get; set; }
    public string Titulo { get; set; } = "";
    public string TipoLivro { get; set; } = TiposLivro.Nascimento;
    public ConfigLivro Config { get; set; } = new();
    public string Etapa { get; set; } = "";
    public ResultadoCadastro? Resultado { get; set; }
    /// <summary>
    /// Null means no automatic retry is scheduled.
    /// </summary>
    public DateTime? ProximaTentativa { get; set; }       // auto-retentativa: quando terá outra chance

    /// <summary>
    /// Everything except Erro, Concluido and Pausado counts as active, including any phase added
    /// to the enum later.
    /// </summary>
    public bool Ativo => Fase is not (FaseFila.Erro or FaseFila.Concluido or FaseFila.Pausado);

    /// <summary>Quanto do livro já andou. Enquanto sobe uma imagem grande, a
    /// fração por ela entra em vez de ficar parado em 0/N imagens.</summary>
    public double Fracao
    {
        get
        {
            // Byte progress only applies in the Enviando phase; outside it, the fraction goes back
            // to Feitos/Total, for example 3 of 12 gives 0.25.
            if (BytesTotal > 0 && Fase == FaseFila.Enviando)
                return (double)Bytes / BytesTotal;
            return Total > 0 ? (double)Feitos / Total : 0;
        }
    }

    /// <summary>
    /// The copy is shallow: Config and Resultado remain shared with the original.
    /// </summary>
    public ItemFila Copia() => (ItemFila)MemberwiseClone();
}
