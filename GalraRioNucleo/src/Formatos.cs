using System.Globalization;

namespace GalraRio.Nucleo;

public static class Papeis
{
    public static bool EhMaster(string? role)
    {
        var papel = (role ?? "").ToUpperInvariant();
        // ADMIN has the same rights as MASTER here.
        return papel == "MASTER" || papel == "ADMIN";
    }

    /// <summary>
    /// Any unknown or empty role is shown as "Revisor".
    /// </summary>
    public static string Nome(string? role) => (role ?? "").ToUpperInvariant() switch
    {
        "MASTER" => "Master",
        "ADMIN" => "Admin",
        "OFICIAL" => "Oficial",
        "OPERADOR" => "Operador",
        _ => "Revisor"
    };
}

/// <summary>Valores em reais no formato brasileiro (3 casas só quando a terceira não é zero).</summary>
public static class Moeda
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    public static string Formatar(double valor)
    {
        // Values that round to zero at 3 decimals skip the sign, so -0.0004 prints as "R$ 0,00"
        // and never "-R$ 0,00".
        if (valor < 0 && Math.Round(valor, 3) != 0)
        {
            return "-" + Formatar(-valor);
        }
        // What is still negative here (or a negative zero) rounds to zero and prints without a sign.
        if (valor <= 0) valor = 0;

        // Three decimals only when the third digit is nonzero: 1.235 gives "R$ 1,235" and 1.230
        // gives "R$ 1,23".
        bool tresCasas = Math.Round(valor * 1000) % 10 != 0 && Math.Abs(valor % 1) > 0;
        return "R$ " + valor.ToString(tresCasas ? "N3" : "N2", Br);
    }

    public static string Inteiro(long valor) => valor.ToString("N0", Br);

    /// <summary>Aceita "R$ 1.234,56", "1234,56" ou "1234.56"; vazio vale zero. Recusa negativos.</summary>
    public static bool TentarLer(string? texto, out double valor)
    {
        valor = 0;
        var limpo = (texto ?? "").Replace("R$", "").Replace(" ", "").Trim();
        if (limpo.Length == 0)
        {
            return true;
        }

        // A comma marks the decimal, so dots are thousand separators: "1.234,56" becomes 1234.56;
        // with no comma a dot is the decimal.
        if (limpo.Contains(','))
        {
            limpo = limpo.Replace(".", "").Replace(',', '.');
        }
        // Negative amounts are refused even when they parse.
        return double.TryParse(limpo, NumberStyles.Number, CultureInfo.InvariantCulture, out valor) && valor >= 0;
    }

    /// <summary>
    /// No thousand separator is used, so the text can be edited and read back by TentarLer.
    /// </summary>
    public static string Editar(double valor, int casas = 2) =>
        valor.ToString(casas == 3 ? "0.000" : "0.00", Br);
}
