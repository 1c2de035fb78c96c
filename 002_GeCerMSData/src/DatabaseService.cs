using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace GeCerMS.Data;

/// <summary>
/// Utility di amministrazione del database condiviso: verifica, ripristino, backup.
/// </summary>
public static class DatabaseService
{
    // Tabelle che devono esistere perché un file sia considerato un DB GeCMeS.
    private static readonly string[] TabelleRichieste =
        { "Pazienti", "Certificati", "Medici", "Studio", "Utenti" };

    /// <summary>Ritorna null se il file è un database GeCMeS valido, altrimenti il motivo del rifiuto.</summary>
    public static string? VerificaDatabase(string path)
    {
        // Every failure, including opening a file that is not SQLite, becomes a refusal message,
        // so this method only returns null or a reason and never throws.
        try
        {
            if (!File.Exists(path)) return "File non trovato.";
            // Read-only mode keeps the check from creating or changing the file it inspects.
            using var con = new SqliteConnection($"Data Source={path};Mode=ReadOnly");
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
            // The comparison ignores case, matching SQLite's case-insensitive table names.
            var tabelle = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var r = cmd.ExecuteReader())
                while (r.Read()) tabelle.Add(r.GetString(0));
            foreach (var t in TabelleRichieste)
                if (!tabelle.Contains(t))
                    return $"Il file non è un database GeCMeS (manca la tabella {t}).";
            using var chk = con.CreateCommand();
            // quick_check returns the single row "ok" on success, or error rows where
            // ExecuteScalar reads only the first.
            chk.CommandText = "PRAGMA quick_check";
            var esito = chk.ExecuteScalar()?.ToString();
            if (esito != "ok") return $"Database danneggiato (quick_check: {esito}).";
            return null;
        }
        catch (Exception ex)
        {
            return $"File non valido: {ex.GetBaseException().Message}";
        }
    }

    /// <summary>
    /// Ripristina il DB corrente da una copia, dopo averla verificata.
    /// Il DB corrente viene spostato in un file di backup con data e ora nella
    /// stessa cartella, così resta recuperabile; ne ritorna il percorso (vuoto se
    /// non esisteva alcun DB corrente). Lancia se il file sorgente non è valido.
    /// </summary>
    public static string RipristinaDatabase(string sorgente, string dbCorrente)
    {
        // The source is checked before anything is moved, so an invalid file leaves the current
        // database untouched.
        var errore = VerificaDatabase(sorgente);
        if (errore is not null) throw new InvalidOperationException(errore);

        // Rilascia tutte le connessioni in pool: sblocca i file per lo spostamento.
        SqliteConnection.ClearAllPools();
        // Collecting and finalizing releases connections that were never disposed, whose handles
        // would keep the file locked.
        GC.Collect();
        GC.WaitForPendingFinalizers();

        var dir = Path.GetDirectoryName(Path.GetFullPath(dbCorrente))!;
        Directory.CreateDirectory(dir);
        var backup = "";
        if (File.Exists(dbCorrente))
        {
            // The timestamp has second resolution, so two restores within the same second would
            // produce the same backup name.
            backup = Path.Combine(dir, $"gecmes-backup-{DateTime.Now:yyMMdd-HHmmss}.db");
            MuoviConRetry(dbCorrente, backup);
        }
        // File.Copy without overwrite relies on the current file having already been moved away.
        CopiaConRetry(sorgente, dbCorrente);
        return backup;
    }

    // Il file può restare bloccato per breve tempo dopo la chiusura delle
    // connessioni: si riprova più volte prima di arrendersi.
    private static void MuoviConRetry(string da, string a, int tentativi = 8)
    {
        // With the default of 8 attempts, up to 7 failures are waited out at 300 ms each, about
        // 2.1 s, before the final call lets the exception propagate.
        for (int i = 0; i < tentativi; i++)
        {
            // Only IOException is retried, and the filter lets the last loop failure fall through
            // to the final call.
            try { File.Move(da, a); return; }
            catch (IOException) when (i < tentativi - 1) { Thread.Sleep(300); }
        }
        File.Move(da, a);   // ultimo tentativo
    }
    private static void CopiaConRetry(string da, string a, int tentativi = 8)
    {
        for (int i = 0; i < tentativi; i++)
        {
            try { File.Copy(da, a); return; }
            catch (IOException) when (i < tentativi - 1) { Thread.Sleep(300); }
        }
        File.Copy(da, a);   // ultimo tentativo
    }

    /// <summary>
    /// Salva il DB corrente in <paramref name="destZip"/>: un .zip contenente il database,
    /// ottenuto con VACUUM INTO per avere una copia coerente (a differenza di
    /// <c>File.Copy</c> su un file in uso), e la cartella Allegati.
    /// Ritorna il percorso del file creato.
    /// </summary>
    public static string BackupDatabase(string dbCorrente, string destZip)
    {
        // A random name in the temp folder avoids colliding with other backups that run at the
        // same time.
        var temp = Path.Combine(Path.GetTempPath(), $"gecmes-bkp-{Guid.NewGuid():N}.db");
        try
        {
            // VACUUM INTO produce un singolo database coerente in un file temporaneo.
            using (var db = new AppDbContext(dbCorrente))
                db.Database.ExecuteSqlRaw($"VACUUM INTO '{temp.Replace("'", "''")}'");

            // File.Create overwrites an existing zip at the destination.
            using var zs = File.Create(destZip);
            using var zip = new ZipArchive(zs, ZipArchiveMode.Create);
            zip.CreateEntryFromFile(temp, "gecerms.db");

            var dir = Path.GetDirectoryName(Path.GetFullPath(dbCorrente))!;
            var allegatiDir = Path.Combine(dir, "Allegati");
            if (Directory.Exists(allegatiDir))
                foreach (var f in Directory.GetFiles(allegatiDir, "*", SearchOption.AllDirectories))
                    zip.CreateEntryFromFile(f, "Allegati/" + Path.GetRelativePath(allegatiDir, f));
            return destZip;
        }
        finally
        {
            // Deleting the temp file is best-effort, so a cleanup failure never hides the result
            // or exception of the backup.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }
}
