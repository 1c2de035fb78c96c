/*
 * Checks that the three Excel exports give workbooks ClosedXML can read back with the expected
 * sheet names, columns and cell text, and that AuditHelper.Log records the session user. Each file
 * gets a fresh GUID in its temporary name, so runs never share a file.
 */
using ClosedXML.Excel;
using GeCerMS.App.Services;
using GeCerMS.Core.Models;
using GeCerMS.Data;
using Xunit;

namespace GeCerMS.Tests;

public class AppServiceTests
{
    private static string File_(string nome) => Path.Combine(Path.GetTempPath(), $"gecerms-{Guid.NewGuid():N}-{nome}");

    [Fact]
    public void Excel_TreEsportazioniSiRileggono()
    {
        var paz = File_("pazienti.xlsx");
        ExcelService.EsportaPazienti(new[] { new Paziente { Id = 4, Cognome = "Rossi", Nome = "Anna", Sesso = Sesso.F, DataNascita = new DateTime(1990, 5, 3), DaRicontattare = true } }, paz);
        using (var wb = new XLWorkbook(paz))
        {
            var ws = wb.Worksheet("Pazienti");
            // The birth date is written day/month/year, 3 May 1990 becoming 03/05/1990, and sex F
            // as its letter.
            Assert.Equal(("Cognome", "Rossi", "F", "03/05/1990"), (ws.Cell(1, 2).GetString(), ws.Cell(2, 2).GetString(), ws.Cell(2, 4).GetString(), ws.Cell(2, 5).GetString()));
            // Yes/no flags are written as the words SI and NO.
            Assert.Equal(("SI", "NO"), (ws.Cell(2, 23).GetString(), ws.Cell(2, 24).GetString()));
        }

        var cert = File_("certificati.xlsx");
        ExcelService.EsportaCertificati(new[]
        {
            new Certificato { Anno = 2025, Numero = 7, CognomeNome = "Rossi Anna", DataScadenza = DateTime.Today.AddDays(-1), Medico = new Medico { CognomeNome = "Dr. Verdi" } },
            new Certificato { Anno = 2025, Numero = 8, DataScadenza = DateTime.Today.AddDays(10), Consegnato = false }
        }, cert);
        using (var wb = new XLWorkbook(cert))
        {
            var ws = wb.Worksheet("Certificati");
            // Numbers are padded to four digits after the year, 7 giving 2025/0007; an expiry date
            // before today gives SCADUTO.
            Assert.Equal(("2025/0007", "SCADUTO", "Dr. Verdi"), (ws.Cell(2, 1).GetString(), ws.Cell(2, 12).GetString(), ws.Cell(2, 13).GetString()));
            // Ten days ahead gives IN SCADENZA, a missing Medico an empty cell, and Consegnato
            // false the text NO.
            Assert.Equal(("IN SCADENZA", "", "NO"), (ws.Cell(3, 12).GetString(), ws.Cell(3, 13).GetString(), ws.Cell(3, 14).GetString()));
        }

        var fat = File_("fatture.xlsx");
        ExcelService.EsportaFatture(new[] { new Fattura { Anno = 2025, Numero = 3, ClienteNome = "Rossi Anna", Totale = 80.5, Stato = StatoFattura.Pagata, CertificatoId = 12 } }, fat);
        using (var wb = new XLWorkbook(fat))
        {
            var ws = wb.Worksheet("Fatture");
            // The total stays a number in the cell rather than text.
            Assert.Equal(80.5, ws.Cell(2, 5).GetDouble());
            Assert.Equal(("2025/0003", "Pagata", "12"), (ws.Cell(2, 1).GetString(), ws.Cell(2, 6).GetString(), ws.Cell(2, 7).GetString()));
        }
    }

    [Fact]
    public void Audit_RegistraUtenteDiSessione()
    {
        var path = File_("audit.db");
        // Sessione is static, so the finally block clears it for the tests that follow.
        Sessione.UtenteCorrente = new Utente { Username = "segreteria1", Ruolo = RuoloUtente.Segreteria };
        try
        {
            using (var db = new AppDbContext(path))
            {
                db.Database.EnsureCreated();
                AuditHelper.Log(db, "Crea paziente", "Rossi Anna");
                db.SaveChanges();
            }
            // A second context reads from the file, so the entry must really have been saved.
            using (var db = new AppDbContext(path))
            {
                var a = db.Audit.Single();
                Assert.Equal(("segreteria1", "Crea paziente", "Rossi Anna"), (a.Utente, a.Azione, a.Dettagli));
            }
        }
        finally { Sessione.UtenteCorrente = null; }
    }
}
