/*
 * Prepares the SQLite database at startup. It creates the data and attachments folders and
 * resolves the database file path, then lets the model build the schema for a new file. Four
 * tables the model build may not cover get their own raw SQL. It then seeds billing items, the
 * practice header, a doctor and an admin account where they are missing, and saves them in one
 * batch. The resolved path is returned so the caller opens the same file.
 */
using GeCerMS.Core.Models;
using GeCerMS.Core.Services;
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.Linq;

namespace GeCerMS.Data;

public static class DatabaseBootstrap
{
    /// <summary>
    /// Crea o aggiorna lo schema del database (tabelle nuove) e applica i dati iniziali mancanti.
    /// EnsureCreated non modifica gli schemi esistenti, per cui le tabelle aggiunte
    /// successivamente vanno create esplicitamente.
    /// </summary>
    public static string EnsureCreated()
    {
        Directory.CreateDirectory(DbPathResolver.DataDir);
        Directory.CreateDirectory(DbPathResolver.AllegatiDir);
        var path = DbPathResolver.Risolvi();
        // The resolved path may sit outside DataDir, so its parent folder is created here as well.
        // A bare file name yields an empty directory, which is skipped because CreateDirectory
        // rejects an empty string.
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        using var db = new AppDbContext(path);
        // On an existing file this creates nothing, so tables added to the model later would be
        // missing without the statements below.
        db.Database.EnsureCreated();
        // IF NOT EXISTS makes each of these statements a no-op on every later start, so editing a
        // column list here does not alter a table that already exists.
        db.Database.ExecuteSqlRaw("""
            CREATE TABLE IF NOT EXISTS "Appuntamenti" (
                "Id" INTEGER NOT NULL CONSTRAINT "PK_Appuntamenti" PRIMARY KEY AUTOINCREMENT,
                "DataOra" TEXT NOT NULL,
                "DurataMinuti" INTEGER NOT NULL,
                "PazienteId" INTEGER NULL,
                "PazienteNome" TEXT NOT NULL,
                "Tipo" INTEGER NOT NULL,
                "Stato" INTEGER NOT NULL,
                "Note" TEXT NOT NULL,
                "DataCreazione" TEXT NOT NULL
            )
            """);
        db.Database.ExecuteSqlRaw("""
            CREATE TABLE IF NOT EXISTS "VociFatturazione" (
                "Id" INTEGER NOT NULL CONSTRAINT "PK_VociFatturazione" PRIMARY KEY AUTOINCREMENT,
                "Codice" TEXT NOT NULL,
                "Descrizione" TEXT NOT NULL,
                "PrezzoUnitario" REAL NOT NULL,
                "IvaPerc" REAL NOT NULL,
                "Attivo" INTEGER NOT NULL
            )
            """);
        db.Database.ExecuteSqlRaw("""
            CREATE TABLE IF NOT EXISTS "Fatture" (
                "Id" INTEGER NOT NULL CONSTRAINT "PK_Fatture" PRIMARY KEY AUTOINCREMENT,
                "Anno" INTEGER NOT NULL,
                "Numero" INTEGER NOT NULL,
                "DataEmissione" TEXT NOT NULL,
                "PazienteId" INTEGER NULL,
                "ClienteNome" TEXT NOT NULL,
                "ClienteCodiceFiscale" TEXT NOT NULL,
                "ClienteIndirizzo" TEXT NOT NULL,
                "ClienteCitta" TEXT NOT NULL,
                "CertificatoId" INTEGER NULL,
                "Stato" INTEGER NOT NULL,
                "TotaleImponibile" REAL NOT NULL,
                "TotaleIva" REAL NOT NULL,
                "Totale" REAL NOT NULL,
                "Note" TEXT NOT NULL,
                "DataCreazione" TEXT NOT NULL
            )
            """);
        db.Database.ExecuteSqlRaw("""
            CREATE TABLE IF NOT EXISTS "FatturaRighe" (
                "Id" INTEGER NOT NULL CONSTRAINT "PK_FatturaRighe" PRIMARY KEY AUTOINCREMENT,
                "FatturaId" INTEGER NOT NULL,
                "VoceId" INTEGER NULL,
                "Descrizione" TEXT NOT NULL,
                "Quantita" REAL NOT NULL,
                "PrezzoUnitario" REAL NOT NULL,
                "IvaPerc" REAL NOT NULL
            )
            """);
        // Dati iniziali: voci di fatturazione di esempio e intestazione studio
        if (!db.VociFatturazione.Any())
        {
            // Seeding checks only whether the table is empty. Deleting one item leaves it deleted,
            // but emptying the table brings all four items back on the next start.
            db.VociFatturazione.AddRange(
                new VoceFatturazione { Codice = "VISITA", Descrizione = "Visita medica per idoneità sportiva", PrezzoUnitario = 50, IvaPerc = 0 },
                new VoceFatturazione { Codice = "ECG", Descrizione = "Elettrocardiogramma con referto", PrezzoUnitario = 30, IvaPerc = 0 },
                new VoceFatturazione { Codice = "CERT-NAG", Descrizione = "Certificato idoneità non agonistica", PrezzoUnitario = 40, IvaPerc = 0 },
                new VoceFatturazione { Codice = "CERT-AG", Descrizione = "Certificato idoneità agonistica", PrezzoUnitario = 80, IvaPerc = 0 });
        }
        if (!db.Studio.Any())
        {
            db.Studio.Add(new Studio { Intestazione = "Studio Medico - GeCerMS" });
        }

        if (!db.Medici.Any())
        {
            // Medico dello studio di default
            db.Medici.Add(new Medico { CognomeNome = "Dr. Mario Rossi", CodiceIdentificativo = "12345", Specializzazione = "Medicina Generale" });
        }

        // Account admin iniziale: la password va cambiata al primo accesso
        if (!db.Utenti.Any(u => u.Username == "admin"))
        {
            // The check matches the username, not an empty table. If the admin account is renamed,
            // a new admin with the initial password is created on the next start. Only the hash
            // produced by PasswordService is stored.
            db.Utenti.Add(new Utente
            {
                Username = "admin",
                PasswordHash = PasswordService.Hash("autenticazione"),
                Ruolo = RuoloUtente.Admin,
                DeveCambiarePassword = true
            });
        }

        // The seed rows are committed together in this one call. The CREATE TABLE statements above
        // have already run directly against the file.
        db.SaveChanges();
        return path;
    }
}
