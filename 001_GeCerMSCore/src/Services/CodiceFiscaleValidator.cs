using System.Linq;

namespace GeCerMS.Core.Services;

/// <summary>
/// Validazione del codice fiscale italiano (16 caratteri, carattere di controllo).
/// </summary>
public static class CodiceFiscaleValidator
{
    // Layout of the 16 characters: L = letter, N = digit, where omocodia may put a letter of
    // OmocodiaLettere in place of a digit.
    private const string Schema = "LLLLLLNNLNNLNNNL";
    private const string OmocodiaLettere = "LMNPQRSTUV";

    // Values of A..Z (and of 0..9 as A..J) in the odd positions, 1st, 3rd and so on.
    private static readonly int[] ValoriDispari =
        { 1, 0, 5, 7, 9, 13, 15, 17, 19, 21, 2, 4, 18, 20, 11, 3, 6, 8, 12, 14, 16, 10, 22, 25, 24, 23 };

    /// <summary>Returns (ok, message); the value is trimmed and upper-cased first.</summary>
    public static (bool ok, string msg) Valida(string? cf)
    {
        cf = (cf ?? "").Trim().ToUpperInvariant();
        if (cf.Length != 16)
            return (false, "Il codice fiscale deve avere 16 caratteri.");

        for (int i = 0; i < 16; i++)
        {
            bool lettera = cf[i] is >= 'A' and <= 'Z';
            bool ok = Schema[i] == 'L' ? lettera : char.IsAsciiDigit(cf[i]) || OmocodiaLettere.Contains(cf[i]);
            if (!ok) return (false, "Codice fiscale non valido (formato).");
        }

        int s = 0;
        for (int i = 0; i < 15; i++)
        {
            // Digits count as the letters A..J, so '0' and 'A' have the same value.
            int n = char.IsAsciiDigit(cf[i]) ? cf[i] - '0' : cf[i] - 'A';
            // 0-based even indexes are the odd positions of the rule.
            s += i % 2 == 0 ? ValoriDispari[n] : n;
        }
        if (cf[15] != (char)('A' + s % 26))
            return (false, "Codice fiscale non valido (carattere di controllo).");

        return (true, "Codice fiscale valido.");
    }
}
