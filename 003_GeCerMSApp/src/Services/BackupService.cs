using System;
using System.IO;
using System.IO.Compression;

namespace GeCerMS.App.Services;

/// <summary>Backup compresso (ZIP) di DB + allegati + config.</summary>
public static class BackupService
{
    /// <summary>
    /// The database file is zipped from its path while it may still be open; the copy reflects
    /// whatever is on disk at that moment.
    /// </summary>
    public static string CreaBackup(string dbPath)
    {
        var dir = Path.GetDirectoryName(dbPath)!;
        var backupDir = Path.Combine(dir, "Backup");
        Directory.CreateDirectory(backupDir);
        // The name has one-second resolution, so two backups within the same second collide and
        // File.Create overwrites the first.
        var nome = $"gecerms_backup_{DateTime.Now:yyyyMMdd_HHmmss}.zip";
        var destZip = Path.Combine(backupDir, nome);

        // The archive is only complete when za is disposed at method exit; the returned path
        // should not be read before returning.
        using var fs = File.Create(destZip);
        using var za = new ZipArchive(fs, ZipArchiveMode.Create);

        // 1) DB principale, read with read/write sharing because the application's own
        // connection may still hold the file open for writing.
        using (var db = new FileStream(dbPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var voce = za.CreateEntry("gecerms.db").Open()) db.CopyTo(voce);

        // 2) Allegati (se presenti)
        var allegatiDir = Path.Combine(dir, "Allegati");
        if (Directory.Exists(allegatiDir))
        {
            foreach (var f in Directory.GetFiles(allegatiDir, "*", SearchOption.AllDirectories))
            {
                // Relative paths keep the subfolder layout under the Allegati entry prefix.
                var rel = Path.GetRelativePath(allegatiDir, f);
                za.CreateEntryFromFile(f, $"Allegati/{rel}");
            }
        }

        // 3) config
        var cfg = Path.Combine(AppContext.BaseDirectory, "gecerms.config.json");
        if (File.Exists(cfg)) za.CreateEntryFromFile(cfg, "gecerms.config.json");

        return destZip;
    }
}
