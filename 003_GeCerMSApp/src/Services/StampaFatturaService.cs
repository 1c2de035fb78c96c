/*
 * Turns a stored invoice into a printable A4 FlowDocument and opens it in a preview window.
 * AnteprimaEStampa loads the invoice, its lines ordered by Id and the first Studio record from one
 * database context, then hands them to Costruisci. Costruisci stacks, in order, the studio header,
 * the title, the recipient, a five-column line table built with Cella, the totals and the optional
 * notes. Totals are printed from the invoice's own fields, not summed from the lines.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using GeCerMS.Core.Models;
using GeCerMS.Data;

namespace GeCerMS.App.Services;

/// <summary>
/// Stampa fattura eseguibile (anteprima + stampa via PrintDialog).
/// </summary>
public static class StampaFatturaService
{
    /// <summary>Costruisce un FlowDocument A4 per la fattura.</summary>
    public static FlowDocument Costruisci(Fattura f, List<FatturaRiga> righe, Studio s)
    {
        // Sizes are device-independent units at 96 per inch, so 794 × 1123 is A4; ColumnWidth is
        // the page width minus the 56 + 56 horizontal padding, which keeps the text in a single
        // column.
        var doc = new FlowDocument
        {
            PageWidth = 794,   // A4 @ 96 dpi
            PageHeight = 1123,
            PagePadding = new Thickness(56, 40, 56, 40),
            ColumnWidth = 794 - 112,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 11.5,
            LineHeight = 17
        };

        // Local helper that appends one paragraph; LineHeight follows the font size plus 4, so the
        // 16-point studio heading gets a line height of 20.
        static void Block(FlowDocument doc, string t, double size = 14, bool bold = true, TextAlignment al = TextAlignment.Center)
        {
            var p = new Paragraph(new Run(t)) { TextAlignment = al, FontSize = size, Margin = new Thickness(0, 0, 0, 3), LineHeight = size + 4 };
            if (bold) p.FontWeight = FontWeights.Bold;
            doc.Blocks.Add(p);
        }

        // Intestazione studio
        Block(doc, s.Intestazione, 16);
        // Concatenating the fields tests whether address or city has any text. Trimming ' ' and
        // '-' removes the dangling separator at the start, so with an empty address " - X  Tel. 1"
        // prints as "X  Tel. 1".
        if (!string.IsNullOrWhiteSpace(s.Indirizzo + s.Citta))
            Block(doc, $"{s.Indirizzo} - {s.Citta}  Tel. {s.Telefono}".Trim(' ', '-'), 10, false);
        // The contact line appears if any of the three fields has text; labels for the empty ones
        // still print.
        if (!string.IsNullOrWhiteSpace(s.Email + s.Pec + s.PartitaIva))
            Block(doc, $"Email: {s.Email}  PEC: {s.Pec}  P.IVA: {s.PartitaIva}".Trim(), 9.5, false);
        doc.Blocks.Add(new BlockUIContainer(new Separator { Margin = new Thickness(0, 4, 0, 4) }));

        // Titolo + intestatario
        Block(doc, "FATTURA N. " + f.NumeroCompleto, 14);
        Block(doc, $"del {f.DataEmissione:dd/MM/yyyy}  —  {f.Stato}", 10, false);
        var intest = new Paragraph { Margin = new Thickness(0, 6, 0, 2), LineHeight = 17 };
        intest.Inlines.Add(new Run("Spett.le ") { FontStyle = FontStyles.Italic });
        intest.Inlines.Add(new Run(f.ClienteNome) { FontWeight = FontWeights.Bold });
        intest.Inlines.Add(new Run($"\n{f.ClienteIndirizzo} — {f.ClienteCitta}\nC.F.: {f.ClienteCodiceFiscale}"));
        doc.Blocks.Add(intest);

        // Tabella righe
        var tbl = new Table { Margin = new Thickness(0, 8, 0, 4), CellSpacing = 0 };
        // The widths add up to 642, which fits inside the 682-unit column width set above.
        tbl.Columns.Add(new TableColumn { Width = new GridLength(322) });
        tbl.Columns.Add(new TableColumn { Width = new GridLength(60) });
        tbl.Columns.Add(new TableColumn { Width = new GridLength(100) });
        tbl.Columns.Add(new TableColumn { Width = new GridLength(60) });
        tbl.Columns.Add(new TableColumn { Width = new GridLength(100) });

        var rg = new TableRowGroup(); tbl.RowGroups.Add(rg);
        var head = new TableRow();
        head.Cells.Add(Cella("Descrizione", bold: true));
        head.Cells.Add(Cella("Qta", bold: true, TextAlignment.Right));
        head.Cells.Add(Cella("Prezzo €", bold: true, TextAlignment.Right));
        head.Cells.Add(Cella("IVA %", bold: true, TextAlignment.Right));
        head.Cells.Add(Cella("Totale €", bold: true, TextAlignment.Right));
        rg.Rows.Add(head);
        foreach (var r in righe)
        {
            var row = new TableRow();
            row.Cells.Add(Cella(r.Descrizione));
            // "0.##" drops trailing zeros, so 2.50 prints as 2.5 and 22 as 22, while prices always
            // show two decimals; all of them use the current culture.
            row.Cells.Add(Cella(r.Quantita.ToString("0.##"), al: TextAlignment.Right));
            row.Cells.Add(Cella(r.PrezzoUnitario.ToString("0.00"), al: TextAlignment.Right));
            row.Cells.Add(Cella(r.IvaPerc.ToString("0.##"), al: TextAlignment.Right));
            row.Cells.Add(Cella(r.TotaleRiga.ToString("0.00"), al: TextAlignment.Right));
            rg.Rows.Add(row);
        }
        doc.Blocks.Add(tbl);

        // Totali
        var tot = new Paragraph { TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 4, 0, 0), LineHeight = 18 };
        // Totals are read from Fattura and are not recomputed from righe.
        tot.Inlines.Add(new Run($"Imponibile € {f.TotaleImponibile:0.00}   IVA € {f.TotaleIva:0.00}\n"));
        tot.Inlines.Add(new Run($"TOTALE € {f.Totale:0.00}") { FontWeight = FontWeights.Bold, FontSize = 13 });
        doc.Blocks.Add(tot);

        if (!string.IsNullOrWhiteSpace(f.Note))
            doc.Blocks.Add(new Paragraph(new Run("Note: " + f.Note)) { FontSize = 10, Margin = new Thickness(0, 8, 0, 0) });

        return doc;
    }

    // ───── helpers tabella ─────
    internal static TableCell Cella(string t, bool bold = false, TextAlignment al = TextAlignment.Left)
    {
        // A bottom border only, so each row is separated by a thin grey rule.
        var cell = new TableCell(new Paragraph(new Run(t)) { TextAlignment = al, Margin = new Thickness(2), FontSize = 11 })
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = Brushes.LightGray,
            Padding = new Thickness(2),
        };
        // FirstBlock is the paragraph passed to the constructor just above, so the cast always
        // holds.
        if (bold) ((Paragraph)cell.Blocks.FirstBlock).FontWeight = FontWeights.Bold;
        return cell;
    }

    /// <summary>Prepara ed apre l'anteprima stampabile della fattura con il pulsante Stampa.</summary>
    public static void AnteprimaEStampa(int fatturaId)
    {
        Fattura f; List<FatturaRiga> righe; Studio s;
        using (var db = new AppDbContext(Sessione.DbPath))
        {
            // First throws InvalidOperationException when no invoice has this Id, and the same
            // holds below if the Studio table is empty; nothing here catches it.
            f = db.Fatture.First(x => x.Id == fatturaId);
            righe = db.FatturaRighe.Where(r => r.FatturaId == f.Id).OrderBy(r => r.Id).ToList();
            s = db.Studio.First();
            // The document is built and the preview opened inside the using block, before the
            // context is disposed.
            var doc = Costruisci(f, righe, s);
            StampaCertificatoService.FinestraAnteprima("Anteprima fattura " + f.NumeroCompleto, doc, "Fattura " + f.NumeroCompleto);
        }
    }
}
