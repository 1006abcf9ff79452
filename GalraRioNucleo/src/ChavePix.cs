/*
 * Checks that a Pix key has the basic shape for its type and returns a Portuguese error message,
 * or null when it passes. Tipos pairs each type code that Validar accepts with its display label.
 */
using System.Text.RegularExpressions;

namespace GalraRio.Nucleo;

/// <summary>Validação de chave Pix antes de enviar o saque.</summary>
public static class ChavePix
{
    public static readonly (string Valor, string Rotulo)[] Tipos =
    [
        ("CPF", "CPF"),
        ("CNPJ", "CNPJ"),
        ("EMAIL", "E-mail"),
        ("TELEFONE", "Telefone"),
        ("ALEATORIA", "Chave aleatória"),
    ];

    /// <summary>Retorna mensagem de erro ou null se a chave for válida (estrutura básica).</summary>
    public static string? Validar(string? tipo, string? chave)
    {
        chave = (chave ?? "").Trim();
        // The type checks count only digits, so "123.456.789-09" gives 11 digits and passes as a
        // CPF.
        var digitos = new string(chave.Where(char.IsDigit).ToArray());
        // The empty check runs before the type switch, so an empty key reports a missing key even
        // when no type is chosen.
        if (chave.Length == 0)
            return "Informe a chave Pix.";
        switch (tipo)
        {
            case "CPF":
                return digitos.Length == 11 ? null : "CPF inválido: são 11 dígitos.";
            case "CNPJ":
                return digitos.Length == 14 ? null : "CNPJ inválido: são 14 dígitos.";
            case "EMAIL":
                return Regex.IsMatch(chave, @"^[^@\s]+@[^@\s]+\.[^@\s]+$") ? null : "E-mail inválido.";
            case "TELEFONE":
                return digitos.Length is >= 10 and <= 11
                    ? null
                    : "Telefone inválido: DDD + número (10 ou 11 dígitos).";
            case "ALEATORIA":
                return chave.Length >= 10 ? null : "Chave aleatória inválida.";
            default:
                return "Escolha o tipo da chave Pix.";
        }
    }
}
