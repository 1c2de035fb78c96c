/*
 * Writes lists of patients, certificates and invoices to new Excel workbooks through ClosedXML,
 * one worksheet per call, saved at the given path. Each method works in the same order: the header
 * names go in row 1, then one row per item from row 2, then the header is made bold, the first row
 * is frozen, the columns are fitted to their contents, an auto-filter is set over the used range,
 * and the workbook is saved. Nothing is shared between calls, since each builds and disposes its
 * own workbook. Dates are written as dd/MM/yyyy text, not as Excel date values.
 */
using System.Collections.Generic;
using ClosedXML.Excel;
using GeCerMS.Core.Models;

namespace GeCerMS.App.Services;

public static class ExcelService
{
    public static void EsportaPazienti(IEnumerable<Paziente> list, string path)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Pazienti");
        // The position of each name here must match the column index used for that field below, so
        // adding a field means adding both the header and its cell at the same position.
        var headers = new[] { "Id", "Cognome", "Nome", "Sesso", "DataNascita", "LuogoNascita", "CodiceFiscale",
            "Indirizzo", "CAP", "Citta", "Prov", "Telefono", "Cellulare", "Email", "Professione",
            "ASL", "GruppoSanguigno", "TesseraSanitaria",
            "Patologie", "Farmaci", "Allergie", "Note", "DaRicontattare", "ConsensoPrivacy" };
        // ClosedXML cells are 1-based, so header i goes to column i + 1, for example index 0 "Id"
        // goes to column 1.
        for (int i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
        int r = 2;
        foreach (var p in list)
        {
            ws.Cell(r, 1).Value = p.Id;
            ws.Cell(r, 2).Value = p.Cognome;
            ws.Cell(r, 3).Value = p.Nome;
            ws.Cell(r, 4).Value = p.Sesso.ToString();
            // A missing birth date gives an empty cell. Because dates are stored as text, sorting
            // this column in Excel sorts by day first.
            ws.Cell(r, 5).Value = p.DataNascita?.ToString("dd/MM/yyyy") ?? "";
            ws.Cell(r, 6).Value = p.LuogoNascita;
            ws.Cell(r, 7).Value = p.CodiceFiscale;
            ws.Cell(r, 8).Value = p.Indirizzo;
            ws.Cell(r, 9).Value = p.Cap;
            ws.Cell(r, 10).Value = p.Citta;
            ws.Cell(r, 11).Value = p.ProvResidenza;
            ws.Cell(r, 12).Value = p.Telefono;
            ws.Cell(r, 13).Value = p.Cellulare;
            ws.Cell(r, 14).Value = p.Email;
            ws.Cell(r, 15).Value = p.Professione;
            ws.Cell(r, 16).Value = p.Asl;
            ws.Cell(r, 17).Value = p.GruppoSanguigno;
            ws.Cell(r, 18).Value = p.TesseraSanitaria;
            ws.Cell(r, 19).Value = p.Patologie;
            ws.Cell(r, 20).Value = p.Farmaci;
            ws.Cell(r, 21).Value = p.Allergie;
            ws.Cell(r, 22).Value = p.Note;
            // A false DaRicontattare gives an empty cell, while a false ConsensoPrivacy gives
            // "NO".
            ws.Cell(r, 23).Value = p.DaRicontattare ? "SI" : "";
            ws.Cell(r, 24).Value = p.ConsensoPrivacy ? "SI" : "NO";
            r++;
        }
        ws.Row(1).Style.Font.Bold = true;
        ws.SheetView.FreezeRows(1);
        ws.Columns().AdjustToContents();
        // The header row is always written, so the filter covers the header plus every data row,
        // even for an empty list.
        ws.RangeUsed()?.SetAutoFilter();
        // There is no catch here, so a failed save, such as a locked file, reaches the caller.
        wb.SaveAs(path);
    }

    public static void EsportaCertificati(IEnumerable<Certificato> list, string path)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Certificati");
        var headers = new[] { "Numero", "Tipo", "Paziente", "CF", "DataNascita", "Sport", "Società",
            "DataVisita", "DataECG", "DataEmissione", "Scadenza", "Stato", "Medico", "Consegnato", "CodiceVerifica" };
        for (int i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
        int r = 2;
        foreach (var c in list)
        {
            ws.Cell(r, 1).Value = c.NumeroCompleto;
            ws.Cell(r, 2).Value = c.Tipo.ToString();
            ws.Cell(r, 3).Value = c.CognomeNome;
            ws.Cell(r, 4).Value = c.CodiceFiscale;
            ws.Cell(r, 5).Value = c.DataNascita?.ToString("dd/MM/yyyy") ?? "";
            ws.Cell(r, 6).Value = c.Sport;
            ws.Cell(r, 7).Value = c.SocietaSportiva;
            ws.Cell(r, 8).Value = c.DataVisita.ToString("dd/MM/yyyy");
            ws.Cell(r, 9).Value = c.DataEcg.ToString("dd/MM/yyyy");
            ws.Cell(r, 10).Value = c.DataEmissione.ToString("dd/MM/yyyy");
            ws.Cell(r, 11).Value = c.DataScadenza.ToString("dd/MM/yyyy");
            // Scaduto is tested first, so a certificate flagged both expired and expiring is
            // exported as "SCADUTO".
            ws.Cell(r, 12).Value = c.Scaduto ? "SCADUTO" : (c.InScadenza ? "IN SCADENZA" : "VALIDO");
            // A certificate with no doctor gives an empty cell.
            ws.Cell(r, 13).Value = c.Medico?.CognomeNome ?? "";
            ws.Cell(r, 14).Value = c.Consegnato ? "SI" : "NO";
            ws.Cell(r, 15).Value = c.CodiceVerifica;
            r++;
        }
        ws.Row(1).Style.Font.Bold = true;
        ws.SheetView.FreezeRows(1);
        ws.Columns().AdjustToContents();
        ws.RangeUsed()?.SetAutoFilter();
        wb.SaveAs(path);
    }

    public static void EsportaFatture(IEnumerable<Fattura> list, string path)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Fatture");
        var headers = new[] { "Numero", "Data", "Cliente", "CF", "Totale", "Stato", "Certificato" };
        for (int i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
        int r = 2;
        foreach (var f in list)
        {
            ws.Cell(r, 1).Value = f.NumeroCompleto;
            ws.Cell(r, 2).Value = f.DataEmissione.ToString("dd/MM/yyyy");
            ws.Cell(r, 3).Value = f.ClienteNome;
            ws.Cell(r, 4).Value = f.ClienteCodiceFiscale;
            // The total is written as a number, so it stays numeric in Excel, unlike the dates.
            ws.Cell(r, 5).Value = f.Totale;
            ws.Cell(r, 6).Value = f.Stato.ToString();
            // The cell is empty when the invoice has no linked certificate.
            ws.Cell(r, 7).Value = f.CertificatoId?.ToString() ?? "";
            r++;
        }
        ws.Row(1).Style.Font.Bold = true;
        ws.SheetView.FreezeRows(1);
        ws.Columns().AdjustToContents();
        ws.RangeUsed()?.SetAutoFilter();
        wb.SaveAs(path);
    }
}
