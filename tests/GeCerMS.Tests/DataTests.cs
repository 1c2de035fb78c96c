/*
 * Integration tests on real SQLite files: database creation and seed data, the context's mapping
 * and busy timeout, the database path from the config file, backup to zip, file verification and
 * restore. Most tests work in a fresh GUID-named temporary folder, while the first and the path
 * test touch the data folder and config file beside the test program.
 */
using System.IO.Compression;
using GeCerMS.Core.Models;
using GeCerMS.Core.Services;
using GeCerMS.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace GeCerMS.Tests;

public class DataTests
{
    private static string Cartella()
    {
        var dir = Path.Combine(Path.GetTempPath(), "gecerms-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Creates the schema plus the single Studio row the views read with First or Single;
    /// intestazione lets the restore test tell two databases apart.
    /// </summary>
    private static string NuovoDb(string path, string intestazione = "")
    {
        using var db = new AppDbContext(path);
        db.Database.EnsureCreated();
        db.Studio.Add(new Studio { Intestazione = intestazione });
        db.SaveChanges();
        return path;
    }

    [Fact]
    public void Avvio_CreaDatabaseValidoConDatiIniziali()
    {
        // Pooled connections can keep the database file open, which would stop the folder from
        // being deleted.
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(DbPathResolver.DataDir)) Directory.Delete(DbPathResolver.DataDir, true);

        var path = DatabaseBootstrap.EnsureCreated();
        // A second call must not duplicate seed data; the Single calls below would throw if it
        // did.
        DatabaseBootstrap.EnsureCreated();

        Assert.Equal(Path.Combine(DbPathResolver.DataDir, "gecerms.db"), path);
        Assert.Null(DatabaseService.VerificaDatabase(path));
        Assert.True(Directory.Exists(DbPathResolver.AllegatiDir));
        using var db = new AppDbContext(path);
        Assert.Equal(4, db.VociFatturazione.Count());
        Assert.Equal("Studio Medico - GeCerMS", db.Studio.Single().Intestazione);
        Assert.True(db.Medici.Single().Attivo);
        var admin = db.Utenti.Single();
        // The seeded admin is active and must change password at first login.
        Assert.Equal(("admin", RuoloUtente.Admin, true, true), (admin.Username, admin.Ruolo, admin.Attivo, admin.DeveCambiarePassword));
        Assert.True(PasswordService.Verifica("autenticazione", admin.PasswordHash));
        // Verification is case-sensitive.
        Assert.False(PasswordService.Verifica("Autenticazione", admin.PasswordHash));
        // The salt is random, so the same password never gives the same string.
        Assert.NotEqual(admin.PasswordHash, PasswordService.Hash("autenticazione"));
    }

    [Fact]
    public void Contesto_CertificatoConPazienteEMedicoEBusyTimeout()
    {
        var path = Path.Combine(Cartella(), "gecerms.db");
        using (var db = new AppDbContext(path))
        {
            db.Database.EnsureCreated();
            db.Certificati.Add(new Certificato
            {
                Numero = 1, Sport = "Calcio",
                Paziente = new Paziente { Cognome = "Bianchi", Nome = "Luca" },
                Medico = new Medico { CognomeNome = "Dr. Verdi" }
            });
            db.SaveChanges();
        }
        using (var db = new AppDbContext(path))
        {
            var c = db.Certificati.Include(x => x.Paziente).Include(x => x.Medico).Single();
            // A patient's CognomeNome joins Cognome and Nome with a space.
            Assert.Equal(("Bianchi Luca", "Dr. Verdi"), (c.Paziente!.CognomeNome, c.Medico!.CognomeNome));
            db.Database.OpenConnection();
            using var cmd = db.Database.GetDbConnection().CreateCommand();
            cmd.CommandText = "PRAGMA busy_timeout";
            Assert.Equal(10000L, cmd.ExecuteScalar());
        }
    }

    [Fact]
    public void PercorsoDb_DaConfigOppureCartellaData()
    {
        var config = Path.Combine(AppContext.BaseDirectory, "gecerms.config.json");
        var condiviso = Path.Combine(Cartella(), "condiviso.db");
        try
        {
            // A config file with DbPath beside the program overrides the default location.
            File.WriteAllText(config, System.Text.Json.JsonSerializer.Serialize(new { DbPath = condiviso }));
            Assert.Equal(condiviso, DbPathResolver.Risolvi());
        }
        finally { File.Delete(config); }
        // With the file deleted, the resolver falls back to Data/gecerms.db under the program
        // folder.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Data", "gecerms.db"), DbPathResolver.Risolvi());
    }

    [Fact]
    public void Backup_ZipConDatabaseEAllegati()
    {
        var dir = Cartella();
        var db = NuovoDb(Path.Combine(dir, "gecerms.db"));
        Directory.CreateDirectory(Path.Combine(dir, "Allegati", "7"));
        File.WriteAllText(Path.Combine(dir, "Allegati", "7", "ecg.pdf"), "ecg");

        var zip = DatabaseService.BackupDatabase(db, Path.Combine(dir, "backup.zip"));

        using var z = ZipFile.OpenRead(zip);
        // Entries use forward slashes and keep their subfolder under Allegati; sorting makes the
        // check ignore entry order.
        Assert.Equal(new[] { "Allegati/7/ecg.pdf", "gecerms.db" }, z.Entries.Select(e => e.FullName).Order());
        var copia = Path.Combine(dir, "copia.db");
        z.GetEntry("gecerms.db")!.ExtractToFile(copia);
        // The database copy inside the zip must itself pass verification.
        Assert.Null(DatabaseService.VerificaDatabase(copia));
    }

    [Fact]
    public void Verifica_RifiutaFileNonGecmes()
    {
        var dir = Cartella();
        // VerificaDatabase returns null for a valid file and a message otherwise.
        Assert.Equal("File non trovato.", DatabaseService.VerificaDatabase(Path.Combine(dir, "manca.db")));
        var testo = Path.Combine(dir, "testo.db");
        File.WriteAllText(testo, "non sono un database, ma un file di testo abbastanza lungo da non sembrare vuoto");
        Assert.StartsWith("File non valido:", DatabaseService.VerificaDatabase(testo));
        var altro = Path.Combine(dir, "altro.db");
        using (var con = new SqliteConnection($"Data Source={altro}"))
        {
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "CREATE TABLE Pazienti (Id INTEGER)";
            cmd.ExecuteNonQuery();
        }
        // A SQLite file without the Certificati table is refused.
        Assert.Equal("Il file non è un database GeCMeS (manca la tabella Certificati).", DatabaseService.VerificaDatabase(altro));
    }

    [Fact]
    public void Ripristino_TieneIlVecchioERifiutaSorgenteNonValida()
    {
        var dir = Cartella();
        var corrente = NuovoDb(Path.Combine(dir, "gecerms.db"), "vecchio");
        var sorgente = NuovoDb(Path.Combine(dir, "sorgente.db"), "nuovo");
        var testo = Path.Combine(dir, "testo.db");
        File.WriteAllText(testo, "non un database");
        // Releases pooled connections left by NuovoDb so the files can be read and replaced.
        SqliteConnection.ClearAllPools();
        var prima = File.ReadAllBytes(corrente);

        Assert.Throws<InvalidOperationException>(() => DatabaseService.RipristinaDatabase(testo, corrente));
        // A failed restore leaves the current file byte for byte unchanged.
        Assert.Equal(prima, File.ReadAllBytes(corrente));

        var vecchio = DatabaseService.RipristinaDatabase(sorgente, corrente);
        // The returned path is the old database, kept under a name ending in two six-digit groups.
        Assert.Matches(@"gecmes-backup-\d{6}-\d{6}\.db$", vecchio);
        using (var db = new AppDbContext(vecchio)) Assert.Equal("vecchio", db.Studio.Single().Intestazione);
        // The current path now holds the source's data.
        using (var db = new AppDbContext(corrente)) Assert.Equal("nuovo", db.Studio.Single().Intestazione);
    }
}
