/*
 * Checks an Italian VAT number. Empty input is accepted as optional. Otherwise the number must be
 * exactly 11 ASCII digits, and the last digit must match a checksum of the first ten.
 */
using System.Linq;

namespace GeCerMS.Core.Services;

/// <summary>
/// Validazione della partita IVA italiana (algoritmo Luhn modificato).
/// </summary>
public static class PartitaIvaValidator
{
    public static (bool ok, string msg) Valida(string? piva)
    {
        if (string.IsNullOrWhiteSpace(piva))
            return (true, "Vuota (facoltativa).");

        piva = piva.Trim();
        if (piva.Length != 11 || !piva.All(char.IsAsciiDigit))
            return (false, "La partita IVA deve avere 11 cifre.");

        int s = 0;
        for (int i = 0; i < 10; i++)
        {
            int n = piva[i] - '0';
            // Digits at odd zero-based positions are doubled, minus 9 when over nine: 7 becomes
            // 14, then 5.
            if (i % 2 == 1)
            {
                n *= 2;
                if (n > 9) n -= 9;
            }
            s += n;
        }

        // The outer modulo turns a check of 10 into 0; a sum of 37 gives 3.
        int check = (10 - (s % 10)) % 10;
        if (check != piva[10] - '0')
            return (false, "Partita IVA non valida (check digit).");

        return (true, "Partita IVA valida.");
    }
}
