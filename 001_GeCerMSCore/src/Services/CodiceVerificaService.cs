using System.Security.Cryptography;

namespace GeCerMS.Core.Services;

/// <summary>Codice univoco di verifica dei certificati medici: "anno-numero-hex6".</summary>
public static class CodiceVerificaService
{
    public static string Genera(int anno, int numero)
    {
        // Three random bytes give six uppercase hex characters, which makes the code hard to guess
        // for a given year and number.
        byte[] r = RandomNumberGenerator.GetBytes(3);
        // The number is zero-padded to 4 digits. For example, (2024, 15) gives "2024-0015-"
        // followed by the hex characters.
        return $"{anno}-{numero:0000}-{Convert.ToHexString(r)}";
    }
}
