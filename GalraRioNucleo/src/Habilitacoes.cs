using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace GalraRio.Nucleo
{
    /// <summary>Situação de uma licença, independente de quem é o titular.</summary>
    public enum SituacaoLicenca
    {
        /// <summary>
        /// Valida is zero, so a default SituacaoLicenca reads as valid. Set it explicitly after
        /// checking.
        /// </summary>
        Valida,
        SemLicenca,
        AssinaturaInvalida,
        OutroSoftware,
        OutroComputador,
        Vencida,
        RenovacaoAtrasada,
        RelogioAtrasado,
        Revogada
    }

    /// <summary>Situação do pagamento do cliente, e se há um complemento em aberto.</summary>
    public enum SituacaoPagamento
    {
        /// <summary>
        /// Nada is zero and is the default when no payment information exists.
        /// </summary>
        Nada,
        Pago,
        Complemento,
        Total,
        Parcial
    }
}
