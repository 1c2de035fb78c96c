/*
 * Builds a printable A4 list of one day's appointments, ordered by start time under the studio
 * header, and opens it in StampaCertificatoService's shared preview window. The data comes from a
 * single query over the day's half-open time range. Each appointment becomes one table row built
 * with Cella, and a day with no appointments shows a note instead of the table.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using GeCerMS.Core.Models;
using GeCerMS.Data;

namespace GeCerMS.App.Services;

public static class StampaWorklistService
{
    public static void AnteprimaEStampa(DateTime giorno)
    {
        using var db = new AppDbContext(Sessione.DbPath);
        var s = db.Studio.First();
        // The half-open range from midnight to the next midnight includes everything on the given
        // day and leaves out an appointment at exactly 00:00 of the following day.
        var inizio = giorno.Date; var fine = inizio.AddDays(1);
        var lista = db.Appuntamenti.Where(a => a.DataOra >= inizio && a.DataOra < fine).OrderBy(a => a.DataOra).ToList();

        var doc = new FlowDocument { PageWidth = 794, PageHeight = 1123, PagePadding = new Thickness(56, 40, 56, 40), ColumnWidth = 682, FontFamily = new FontFamily("Segoe UI"), FontSize = 11.5, LineHeight = 17 };
        P(doc, s.Intestazione, 16, true);
        // Unlike the certificate header, this line is always added; Trim still removes the
        // leftover dash and spaces when the address or city is empty.
        P(doc, $"{s.Indirizzo} - {s.Citta}  Tel. {s.Telefono}".Trim(' ', '-'), 10, false);
        doc.Blocks.Add(new BlockUIContainer(new Separator { Margin = new Thickness(0, 4, 0, 4) }));
        // The dddd format prints the weekday name in the current culture.
        P(doc, $"WORKLIST — {giorno:dddd dd/MM/yyyy}", 14, true);
        P(doc, $"{lista.Count} appuntamenti", 10, false);

        var tbl = new Table { Margin = new Thickness(0, 8, 0, 4), CellSpacing = 0 };
        tbl.Columns.Add(new TableColumn { Width = new GridLength(110) }); tbl.Columns.Add(new TableColumn { Width = new GridLength(220) });
        // The column widths 110+220+150+100+102 add up to 682, which is the page width 794 minus
        // 56 padding on each side.
        tbl.Columns.Add(new TableColumn { Width = new GridLength(150) }); tbl.Columns.Add(new TableColumn { Width = new GridLength(100) }); tbl.Columns.Add(new TableColumn { Width = new GridLength(102) });
        var rg = new TableRowGroup(); tbl.RowGroups.Add(rg);
        var head = new TableRow(); foreach (var h in new[] { "Ora", "Paziente", "Tipo", "Stato", "Firma" }) head.Cells.Add(Cella(h, true));
        rg.Rows.Add(head);
        foreach (var a in lista)
        {
            var r = new TableRow();
            r.Cells.Add(Cella($"{a.DataOra:HH:mm}–{a.OraFine:HH:mm}"));
            r.Cells.Add(Cella(a.PazienteNome));
            r.Cells.Add(Cella(a.Tipo.ToString()));
            r.Cells.Add(Cella(a.Stato.ToString()));
            // The Firma column stays empty so it can be signed by hand on paper.
            r.Cells.Add(Cella(""));
            rg.Rows.Add(r);
        }
        // On an empty day only the italic note is added, so the table, which would hold just its
        // header row, is not printed.
        if (lista.Count == 0) doc.Blocks.Add(new Paragraph(new Run("Nessun appuntamento per questa giornata.")) { FontStyle = FontStyles.Italic, Margin = new Thickness(0, 8, 0, 0) });
        else doc.Blocks.Add(tbl);

        StampaCertificatoService.FinestraAnteprima($"Worklist {giorno:dd/MM/yyyy}", doc, $"Worklist {giorno:yyyyMMdd}");
    }

    internal static TableCell Cella(string t, bool bold = false)
    {
        var c = new TableCell(new Paragraph(new Run(t)) { Margin = new Thickness(2), FontSize = 11 }) { BorderThickness = new Thickness(0,0,0,1), BorderBrush = Brushes.LightGray, Padding = new Thickness(2) };
        // The cast is valid because the constructor above placed exactly this Paragraph as the
        // cell's first block.
        if (bold) ((Paragraph)c.Blocks.FirstBlock).FontWeight = FontWeights.Bold;
        return c;
    }

    private static void P(FlowDocument doc, string t, double size = 14, bool bold = true, TextAlignment al = TextAlignment.Center)
    {
        // Compact variant of the certificate's helper, with a bottom margin of 3 and a line height
        // of font size plus 4, so 14 gives 18.
        var p = new Paragraph(new Run(t)) { TextAlignment = al, FontSize = size, Margin = new Thickness(0, 0, 0, 3), LineHeight = size + 4 };
        if (bold) p.FontWeight = FontWeights.Bold;
        doc.Blocks.Add(p);
    }
}
