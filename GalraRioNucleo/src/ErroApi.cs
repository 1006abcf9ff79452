using System;

namespace GalraRio.Nucleo;

/// <summary>Erro de negócio retornado pela API.</summary>
public sealed class ErroApi : Exception
{
    public string Codigo { get; }
    /// <summary>
    /// Status is zero when the caller omits it. SemConexao then depends only on Codigo, because
    /// zero is below 500.
    /// </summary>
    public int Status { get; }
    /// <summary>true quando o erro é de conexão, interno, por excesso de requisições ou de servidor (status 500+).</summary>
    public bool SemConexao => Codigo is "sem_conexao" or "erro_interno" or "muitas_requisicoes" || Status >= 500;

    public ErroApi(string codigo, string mensagem, int status = 0) : base(mensagem)
    {
        Codigo = codigo;
        Status = status;
    }
}
