using Microsoft.Win32;
using System.Linq;

namespace GeCerMS.Core.Services;

/// <summary>
/// Compatibilità legacy: calcolo del seriale e memorizzazione dei dati di licenza nel Registro di Windows.
/// </summary>
public static class LicenzaService
{
    // Chiave di registro chiara.
    public const string ChiaveRegistro = @"HKEY_CURRENT_USER\Software\GeCMeS1";

    /// <summary>
    /// The key under HKCU is written by SalvaSuRegistro and read first by LeggiDaRegistro. The
    /// older "Gecmes1" subkey is only read and then deleted after migration.
    /// </summary>
    private const string SubKeyNuova = @"Software\GeCMeS1";
    private const string SubKeyVecchia = "Gecmes1";
    public const int MaxPazientiFree = 3;
    public const int MaxCertificatiFree = 3;

    /// <summary>Calcolo del seriale sul nome utente (trim + rovesciato); stringa vuota se il nome è nullo o corto.</summary>
    public static string CalcolaSeriale(string? nome)
    {
        // A null name yields an empty string, and Verifica treats that as a name that is too
        // short.
        if (nome is null) return "";
        // The name is trimmed, reversed and trimmed again, so surrounding spaces never change the
        // result.
        string cognomeNome = new string(nome.Trim().ToCharArray().Reverse().ToArray()).Trim();
        // Fewer than 3 characters after trimming gives "", which is the only failure value callers
        // test for.
        if (cognomeNome.Length < 3) return "";

        string cns = "J" + cognomeNome + "M" + cognomeNome + "U" + cognomeNome + "I" + cognomeNome + "L" + cognomeNome + "K";
        // Only the first 16 characters of the built string are kept. Every Mid1 call below takes a
        // prefix of at most 16.
        cns = Mid1(cns, 16);
        // Each Mid1 call contributes a prefix, not one character, so the length of rct depends on
        // the name.
        string rct = Mid1(cns, 3) + Mid1(cns, 2) + Mid1(cns, 8) + Mid1(cns, 7) + Mid1(cns, 2) + Mid1(cns, 6) + Mid1(cns, 5) + Mid1(cns, 4)
                   + Mid1(cns, 15) + Mid1(cns, 12) + Mid1(cns, 11) + Mid1(cns, 9) + Mid1(cns, 1) + Mid1(cns, 3) + Mid1(cns, 13) + Mid1(cns, 5);

        double totalep = 0, totaled = 0;
        // Characters are 1-based here: even positions accumulate into totalep and odd positions
        // into totaled. The sums are floored at every step, so their order matters.
        for (int i = 1; i <= rct.Length; i++)
        {
            int ch = (int)rct[i - 1];
            // The multipliers are applied to the UTF-16 code of each character, so names with the
            // same letters in another order give different sums.
            if (i % 2 == 0) totalep = Math.Floor(totalep + ch * 1.96);
            else            totaled = Math.Floor(totaled + ch * 1.47);
        }
        double totaledf = Math.Floor(totalep * 1.98 + totaled * 1.45);

        // rct[4], rct[7] and rct[8] are always in range because rct is at least 16 characters
        // long.
        string candidato =
            ((long)totaled % 7).ToString() +
            ((long)totalep % 6).ToString() +
            (rct[4] % 6) +
            (rct[8] % 3) +
            ((long)Math.Floor(totalep / 3.0)).ToString() +
            ((long)totaledf % 5).ToString() +
            ((long)totaled % 8).ToString() +
            ((long)totalep % 4).ToString() +
            ((long)Math.Floor(totaled / 2.96)).ToString() +
            ((long)Math.Abs(totalep * 3.00 - Math.Floor(totaled * 2.58))).ToString() +
            ((long)Math.Floor(totaledf * 1.67 / 3.89)).ToString() +
            (rct[7] % 8);

        // The fixed suffix pads a short candidate, and Substring trims a long one, so the result
        // is always exactly 16 characters.
        return (candidato + "4532454432432321").Substring(0, 16);
    }

    /// <summary>Valida una coppia nome+seriale. Ritorna (ok, messaggio).</summary>
    public static (bool ok, string msg) Verifica(string? nome, string? seriale)
    {
        // Whitespace-only input is rejected before any computation, so the messages keep this
        // order of checks.
        if (string.IsNullOrWhiteSpace(nome) || string.IsNullOrWhiteSpace(seriale))
            return (false, "Inserire nome utente e seriale.");
        string atteso = CalcolaSeriale(nome);
        if (atteso == "")
            return (false, "Il nome deve avere almeno 3 caratteri.");
        // The comparison is ordinal, so it is case-sensitive, and only surrounding spaces on the
        // serial are ignored.
        if (!string.Equals(atteso, seriale.Trim(), StringComparison.Ordinal))
            return (false, $"Seriale non valido per '{nome.Trim()}'.");
        return (true, "Licenza verificata.");
    }

    /// <summary>Primi n caratteri di s (al più l'intera stringa).</summary>
    private static string Mid1(string s, int n) => s.Substring(0, Math.Min(n, s.Length));

    /// <summary>Vero se nel Registro è memorizzata una licenza valida.</summary>
    public static bool E_Registrato()
    {
        // Any registry or security exception counts as "not registered" rather than propagating.
        try
        {
            // The Registry API is Windows-only, so on other platforms the program always reports
            // no licence.
            if (!OperatingSystem.IsWindows()) return false;
            (string utente, string seriale) = LeggiDaRegistro();
            return utente != "" && Verifica(utente, seriale).ok;
        }
        catch { return false; }
    }

    // ---------- Registro di Windows ----------

    public static void SalvaSuRegistro(string nome, string seriale)
    {
        using RegistryKey k = Registry.CurrentUser.CreateSubKey(SubKeyNuova)
            ?? throw new InvalidOperationException("Impossibile creare HKCU\\Software\\GeCMeS1.");
        // Values are stored trimmed, the same way Verifica compares them.
        k.SetValue("Utente", nome.Trim(), RegistryValueKind.String);
        k.SetValue("Seriale", seriale.Trim(), RegistryValueKind.String);
        k.SetValue("Data", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
        // The old key is removed only after the new values are written. A missing key is ignored
        // because throwOnMissingSubKey is false.
        try { Registry.CurrentUser.DeleteSubKeyTree(SubKeyVecchia, false); } catch { /* non esiste */ }
    }

    /// <summary>
    /// Legge utente e seriale dalla chiave nuova; se assente, dalla chiave legacy.
    /// La chiave legacy viene migrata solo se contiene una licenza valida; altrimenti si ritorna una coppia vuota.
    /// </summary>
    public static (string utente, string seriale) LeggiDaRegistro()
    {
        using RegistryKey? kNuova = Registry.CurrentUser.OpenSubKey(SubKeyNuova);
        // If the new key exists, its values are returned unverified, even when they are empty.
        // Callers must still run Verifica.
        if (kNuova is not null)
            return (kNuova.GetValue("Utente")?.ToString() ?? "", kNuova.GetValue("Seriale")?.ToString() ?? "");

        using RegistryKey? kVecchia = Registry.CurrentUser.OpenSubKey(SubKeyVecchia);
        // With neither key present, an empty pair is returned and E_Registrato reports false.
        if (kVecchia is null) return ("", "");
        var (utente, seriale) = (kVecchia.GetValue("Utente")?.ToString() ?? "", kVecchia.GetValue("Seriale")?.ToString() ?? "");
        // The legacy key is copied only when its pair passes Verifica.
        if (utente != "" && Verifica(utente, seriale).ok)
        {
            try { SalvaSuRegistro(utente, seriale); /* rimuove Gecmes1 solo se la scrittura riesce */ }
            catch { /* migrazione non riuscita: si riprova al prossimo avvio */ }
            // The pair is returned even if the write failed, so the licence still counts for this
            // run.
            return (utente, seriale);
        }
        return ("", ""); // chiave legacy non valida: l'utente resta non registrato
    }
}
