using System.Security.Cryptography;

namespace GeCerMS.Core.Services;

/// <summary>Hash delle password: PBKDF2-SHA256 con sale casuale, in una stringa "iterazioni.sale.hash".</summary>
public static class PasswordService
{
    private const int Iterazioni = 100_000;

    public static string Hash(string password)
    {
        byte[] sale = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, sale, Iterazioni, HashAlgorithmName.SHA256, 32);
        return $"{Iterazioni}.{Convert.ToBase64String(sale)}.{Convert.ToBase64String(hash)}";
    }

    /// <summary>True when password gives the stored hash with the stored salt and iterations.</summary>
    public static bool Verifica(string password, string hash)
    {
        var parti = hash.Split('.');
        if (parti.Length != 3 || !int.TryParse(parti[0], out int iterazioni)) return false;
        byte[] atteso = Convert.FromBase64String(parti[2]);
        byte[] calcolato = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parti[1]), iterazioni, HashAlgorithmName.SHA256, atteso.Length);
        return CryptographicOperations.FixedTimeEquals(atteso, calcolato);
    }
}
