/*
 * Strips a value to its digits, then accepts it only if there are 11 digits, not all alike, and
 * the last two equal check digits computed from weighted sums modulo 11.
 */
using System.Text.RegularExpressions;

namespace CalsaLor.API.Services;

public static class CpfValidator
{
    public static string Normalize(string? value)
    {
        return Regex.Replace(value ?? string.Empty, @"\D", string.Empty);
    }

    public static bool IsValid(string? value)
    {
        var cpf = Normalize(value);

        if (cpf.Length != 11 || cpf.All(digit => digit == cpf[0]))
            return false;

        var soma = 0;
        for (var indice = 0; indice < 9; indice++)
            soma += (cpf[indice] - '0') * (10 - indice);

        // A remainder of 0 or 1 gives digit 0, otherwise 11 minus it, so remainder 3 gives 8.
        var primeiroDigito = soma % 11 < 2 ? 0 : 11 - (soma % 11);
        if (primeiroDigito != cpf[9] - '0')
            return false;

        soma = 0;
        for (var indice = 0; indice < 10; indice++)
            soma += (cpf[indice] - '0') * (11 - indice);

        var segundoDigito = soma % 11 < 2 ? 0 : 11 - (soma % 11);
        return segundoDigito == cpf[10] - '0';
    }
}
