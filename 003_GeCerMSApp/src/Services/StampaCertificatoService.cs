/*
 * Builds the sports-fitness certificate and a patient sheet as fixed-size A4 WPF FlowDocuments,
 * then shows them in a modal preview window where they can be printed or sent to a PDF printer.
 * AnteprimaEStampa loads the studio and the certifying doctor from the database. Costruisci then
 * lays out the certificate block by block through the P and AggRiga helpers, and FinestraAnteprima
 * hosts the result. The preview's two buttons share the same FlowDocument instance and pass its
 * paginator to StampaSuA4 or SalvaPdfDiretto. SalvaPdfDiretto falls back to StampaSuA4 when no
 * print queue name contains "Print to PDF". Printing errors are caught and shown through Dialogs
 * rather than thrown to the caller.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using GeCerMS.Core.Models;
using GeCerMS.Data;

namespace GeCerMS.App.Services;

/// <summary>Layout del certificato di idoneità sportiva su A4: intestazione centrata, griglia anagrafica con cornici,
/// esito giustificato, data e blocco firma del medico.</summary>
public static class StampaCertificatoService
{
    /// <summary>
    /// Blocks are appended in reading order, so the order of the P, table and signature calls is
    /// their order on the page, top to bottom, in a single column.
    /// </summary>
    public static FlowDocument Costruisci(Certificato c, Studio s, Medico m)
    {
        // ColumnWidth 694 equals the page width 794 minus 50 left and 50 right padding, which
        // keeps all content in one column instead of letting FlowDocument split the page into
        // several.
        var doc = new FlowDocument
        {
            PageWidth = 794, PageHeight = 1123, // A4 @ 96dpi
            PagePadding = new Thickness(50, 40, 50, 40),
            ColumnWidth = 694,
            FontFamily = new FontFamily("Segoe UI"), FontSize = 15.5, LineHeight = 23
        };

        // INTESTAZIONE → grassetto, centrato
        P(doc, s.Intestazione, 24, true);
        // Concatenating the fields lets one check cover both, because C# treats null as empty in
        // string concatenation: the line is skipped only when address and city are both null or
        // blank.
        if (!string.IsNullOrWhiteSpace(s.Indirizzo + s.Citta))
            P(doc, $"{s.Indirizzo} - {s.Citta}  Tel. {s.Telefono}".Trim(' ', '-'), 13.5, false);
        // Same combined blank check as above, here for email, PEC and VAT number together.
        if (!string.IsNullOrWhiteSpace(s.Email + s.Pec + s.PartitaIva))
            P(doc, $"Email: {s.Email}  PEC: {s.Pec}  P.IVA: {s.PartitaIva}".Trim(), 13, false);

        // The WPF Separator is wrapped in a BlockUIContainer because a FlowDocument's Blocks
        // collection accepts only Block elements; it draws the rule between the studio header and
        // the title.
        doc.Blocks.Add(new BlockUIContainer(new Separator { Margin = new Thickness(0, 6, 0, 6) }));

        // TITOLO → grassetto centrato 18.5, SOTTO: numero e codice di verifica centrati 13
        P(doc, c.Tipo == TipoCertificato.Agonistico
              ? "CERTIFICATO DI IDONEITÀ ALLA PRATICA SPORTIVA AGONISTICA"
              : "CERTIFICATO DI IDONEITÀ ALLA PRATICA SPORTIVA NON AGONISTICA", 18.5, true);
        P(doc, "N. " + c.NumeroCompleto + "  •  Codice verifica: " + c.CodiceVerifica, 13, false);

        // PRIMO PARAGRAFO → allineato sx, dist 10/6
        P(doc, "Si certifica che il/la Sig./Sig.ra:", 15.5, false, TextAlignment.Left, 10, 6);

        // BLOCCO ANAGRAFICA → griglia con cornici, testo 16 sulle celle del valore
        var tbl = new Table { Margin = new Thickness(0, 2, 10, 4), CellSpacing = 0, BorderThickness = new Thickness(1.5), BorderBrush = Brushes.DimGray };
        // The label column of 200 and the value column of 484 add up to 684, which together with
        // the table's right margin of 10 fills the 694-unit column exactly.
        tbl.Columns.Add(new TableColumn { Width = new GridLength(200) });
        tbl.Columns.Add(new TableColumn { Width = new GridLength(484) });
        var rg = new TableRowGroup(); tbl.RowGroups.Add(rg);
        // AggRiga compares against this exact label text to add the unregistered-version marker,
        // so editing the string here also changes that behaviour.
        AggRiga(rg, "Cognome e Nome:", c.CognomeNome);
        AggRiga(rg, "Nato/a a:", $"{c.LuogoNascita} il {c.DataNascita:dd/MM/yyyy}");
        AggRiga(rg, "Residente in:", c.Residenza);
        AggRiga(rg, "Codice Fiscale:", c.CodiceFiscale);
        // The club is appended with "presso" only when SocietaSportiva has text; otherwise the
        // sport name stands alone.
        AggRiga(rg, "Sport / Disciplina:", string.IsNullOrWhiteSpace(c.SocietaSportiva) ? c.Sport : c.Sport + " presso " + c.SocietaSportiva);
        AggRiga(rg, "ECG del:", $"{c.DataEcg:dd/MM/yyyy}  —  Esito: {c.EsitoEcg}");
        AggRiga(rg, "Visita del:", c.DataVisita.ToString("dd/MM/yyyy"));
        doc.Blocks.Add(tbl);

        // ESITO → giustificato 15.5, dist 10/6
        P(doc, c.Tipo == TipoCertificato.Agonistico
              ? "Sulla base della visita medica, degli accertamenti strumentali e di laboratorio previsti dal D.M. 18/02/1982 e successive modifiche, risulta in stato di buona salute e IDONEO/A alla pratica di attività sportiva AGONISTICA per la disciplina sopra indicata."
              : "Sulla base della visita medica e del tracciato ECG refertato, ai sensi del D.M. 24/04/2013 e delle Linee Guida ministeriali, risulta in stato di buona salute e non presenta controindicazioni in atto alla pratica di attività sportiva di tipo NON AGONISTICO.",
              15.5, false, TextAlignment.Justify, 10, 6);

        // The expiry date is printed from DataScadenza as stored; the annual validity mentioned in
        // the text is not computed here.
        P(doc, "Il presente certificato ha validità annuale dalla data del rilascio (fino al " + c.DataScadenza.ToString("dd/MM/yyyy") + "), salvo comparsa di eventi morbosi e/o traumatici che facciano venire meno l'idoneità.", 13.5, false, TextAlignment.Justify, 4, 4);

        // NOTA MEDICINA GENERALE → DENTRO il blocco giustificato
        P(doc, "Nota: i certificati per attività non agonistica sono rilasciati dai medici di medicina generale e dai pediatri di libera scelta (per i propri assistiti), dai medici specialisti in medicina dello sport o dai medici della Federazione Medico Sportiva Italiana (CONI).", 12.5, false, TextAlignment.Justify, 4, 4);

        // DATA → allineata a sx, dist 12/0
        P(doc, string.IsNullOrWhiteSpace(c.LuogoEmissione)
               ? c.DataEmissione.ToString("dd/MM/yyyy")
               : $"{c.LuogoEmissione}, {c.DataEmissione:dd/MM/yyyy}", 15.5, false, TextAlignment.Left, 12, 0);

        // FIRMA → centrata 13.5, blocco finale
        var firma = new Paragraph { TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 30, 0, 0), LineHeight = 24 };
        // The signature lines are separate Runs inside one Paragraph, joined by "\n" line breaks,
        // so they stay one centered block with a shared 24-unit line height and a 30-unit gap
        // above.
        firma.Inlines.Add(new Run("Il medico certificatore\n") { FontSize = 13.5 });
        firma.Inlines.Add(new Run(m.CognomeNome + "\n") { FontWeight = FontWeights.Bold, FontSize = 17 });
        firma.Inlines.Add(new Run("Cod. identificativo: " + m.CodiceIdentificativo + " — " + m.Specializzazione) { FontSize = 13.5 });
        // The blank lines and the underscore rule leave space for the handwritten signature and
        // stamp below the doctor's details.
        firma.Inlines.Add(new Run("\n\n________________________________\n(Timbro e firma)") { FontSize = 12.5 });
        doc.Blocks.Add(firma);

        return doc;
    }

    /// <summary>Stampa su A4 verticale tramite il dialogo di stampa di Windows.</summary>
    public static void StampaSuA4(FlowDocument doc, string nome)
    {
        // Any exception from creating the dialog or printing reaches the user as the innermost
        // exception's message instead of propagating to the caller.
        try
        {
            var pd = new PrintDialog();
            // A4 portrait is set on a best-effort basis: if the printer's ticket rejects it, the
            // error is swallowed and the dialog opens with the printer defaults.
            try { pd.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4); pd.PrintTicket.PageOrientation = PageOrientation.Portrait; } catch { }
            // Only a confirmed dialog prints; cancel or close does nothing. The cast exposes the
            // document's paginator, which lays out pages using the PageWidth and PageHeight set
            // when the document was built.
            if (pd.ShowDialog() == true)
                pd.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, nome);
        }
        catch (Exception ex) { Dialogs.Errore("Stampa non riuscita:\n" + ex.GetBaseException().Message); }
    }

    /// <summary>Salva il PDF direttamente sulla stampante «Microsoft Print to PDF» senza il dialogo di stampa;
    /// se non è installata si apre il dialogo di stampa normale.</summary>
    public static void SalvaPdfDiretto(FlowDocument doc, string nome)
    {
        try
        {
            // The print server and the queue collection are disposed at the end of the method,
            // after PrintDocument has already run on the chosen queue.
            using var server = new LocalPrintServer();
            using var code = server.GetPrintQueues();
            PrintQueue? coda = null;
            foreach (var q in code)
            {
                // Reading Name can fail for a single queue; such queues are skipped so one faulty
                // printer does not stop the search. The match is a case-insensitive substring, and
                // the first matching queue is used.
                try
                {
                    if (q.Name.Contains("Print to PDF", StringComparison.OrdinalIgnoreCase)) { coda = q; break; }
                }
                catch { }
            }
            if (coda == null)
            {
                // With no matching queue the user is told so, and the normal dialog path takes
                // over, where the user picks the destination.
                Dialogs.Info("Stampante «Microsoft Print to PDF» non trovata.\nSi apre il dialogo di stampa: scegli tu dove salvare il PDF.");
                StampaSuA4(doc, nome);
                return;
            }
            // Setting PrintQueue without calling ShowDialog sends the job straight to the PDF
            // queue, skipping the printer selection dialog.
            var pd = new PrintDialog { PrintQueue = coda };
            try { pd.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4); pd.PrintTicket.PageOrientation = PageOrientation.Portrait; } catch { }
            pd.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, nome);
        }
        catch (Exception ex) { Dialogs.Errore("Salvataggio PDF non riuscito:\n" + ex.GetBaseException().Message); }
    }

    public static void FinestraAnteprima(string titolo, FlowDocument doc, string nomeStampa)
    {
        // The window is a modal preview: an instruction bar with the two action buttons sits above
        // a reader that displays the same document instance that will be printed.
        var win = new Window { Title = titolo, Width = 850, Height = 1000, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var bar = new StackPanel { Margin = new Thickness(8) };
        bar.Children.Add(new TextBlock { Text = "👁 Questa pagina È l'anteprima di stampa (foglio A4). «Stampa su carta» apre il dialogo di Windows (la sua scritta sull'anteprima si può ignorare). «Salva PDF diretto» crea il PDF senza quel dialogo.", TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(90, 107, 132)), FontSize = 12, Margin = new Thickness(2, 0, 2, 6) });
        var apri = new StackPanel { Orientation = Orientation.Horizontal };
        var bStampa = new Button { Content = "🖨 Stampa su carta…", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 0) };
        var bSalva = new Button { Content = "📄 Salva PDF diretto…", Padding = new Thickness(14, 6, 14, 6) };
        bStampa.Click += (_, _) => StampaSuA4(doc, nomeStampa);
        bSalva.Click += (_, _) => SalvaPdfDiretto(doc, nomeStampa);
        apri.Children.Add(bStampa); apri.Children.Add(bSalva); bar.Children.Add(apri);
        // The bar is docked to the top; DockPanel lets its last child, the reader, fill the
        // remaining space.
        DockPanel.SetDock(bar, Dock.Top);
        var panel = new DockPanel(); panel.Children.Add(bar);
        // Zoom 110 only enlarges the on-screen view; printing uses the document's own page size.
        panel.Children.Add(new FlowDocumentReader { Document = doc, Zoom = 110 });
        // ShowDialog blocks until the window closes, so the caller's using-scoped resources, such
        // as the database context in AnteprimaEStampa, stay open until then.
        win.Content = panel; win.ShowDialog();
    }

    public static void AnteprimaEStampa(Certificato c)
    {
        // First requires at least one studio row and a doctor whose Id equals the certificate's
        // MedicoId; otherwise it throws and no preview opens.
        using var db = new AppDbContext(Sessione.DbPath);
        var s = db.Studio.First();
        var m = db.Medici.First(x => x.Id == c.MedicoId);
        FinestraAnteprima("Anteprima certificato " + c.NumeroCompleto, Costruisci(c, s, m), "Certificato " + c.NumeroCompleto);
    }

    public static void StampaSchedaPaziente(Paziente p)
    {
        // ColumnWidth 674 is the page width 794 minus 60 padding on each side, which again forces
        // a single column.
        var doc = new FlowDocument { PageWidth = 794, PageHeight = 1123, PagePadding = new Thickness(60, 50, 60, 50), ColumnWidth = 674, FontFamily = new FontFamily("Segoe UI"), FontSize = 12 };
        doc.Blocks.Add(new Paragraph(new Run("Scheda paziente — " + p.CognomeNome)) { FontWeight = FontWeights.Bold, FontSize = 16, TextAlignment = TextAlignment.Center });
        // Each pair becomes one "Label: value" line. Values built by concatenation or
        // interpolation are never null, while single fields that are null print as empty through
        // the ?? below.
        foreach (var (l, v) in new[] {
            ("Codice fiscale", p.CodiceFiscale), ("Nascita", $"{p.LuogoNascita} ({p.ProvNascita}) il {p.DataNascita:dd/MM/yyyy}"),
            ("Residenza", $"{p.Indirizzo} {p.Cap} {p.Citta} ({p.ProvResidenza})"), ("Telefono/Cell", p.Telefono + " / " + p.Cellulare), ("Email", p.Email),
            ("Professione/ASL", p.Professione + " / " + p.Asl), ("Gruppo sanguigno", p.GruppoSanguigno),
            ("Patologie", p.Patologie), ("Farmaci", p.Farmaci), ("Allergie", p.Allergie), ("Interventi", p.Interventi), ("Vaccinazioni", p.Vaccinazioni),
            ("Note", p.Note), ("Privacy", p.ConsensoPrivacy ? $"SI del {p.DataConsensoPrivacy:dd/MM/yyyy}" : "NO") })
        {
            var par = new Paragraph { Margin = new Thickness(0, 0, 0, 3) };
            par.Inlines.Add(new Run(l + ": ") { FontWeight = FontWeights.Bold });
            par.Inlines.Add(new Run(v ?? ""));
            doc.Blocks.Add(par);
        }
        FinestraAnteprima("Anteprima scheda paziente", doc, "Scheda paziente");
    }

    /// <summary>
    /// Shorthand for headings and one-line texts. It uses no top margin, a fixed bottom margin of 4
    /// and a line height of font size plus 6 (24 gives 30). Bold is applied only when requested.
    /// </summary>
    private static void P(FlowDocument doc, string t, double size = 19, bool bold = true, TextAlignment al = TextAlignment.Center)
    {
        var p = new Paragraph(new Run(t)) { TextAlignment = al, FontSize = size, Margin = new Thickness(0, 0, 0, 4), LineHeight = size + 6 };
        if (bold) p.FontWeight = FontWeights.Bold;
        doc.Blocks.Add(p);
    }

    /// <summary>
    /// Overload for body text with explicit top and bottom spacing passed in sopra and sotto. Line
    /// height is font size plus 7, so 15.5 gives 22.5.
    /// </summary>
    private static void P(FlowDocument doc, string t, double size, bool bold, TextAlignment al, double sopra, double sotto)
    {
        var p = new Paragraph(new Run(t)) { TextAlignment = al, FontSize = size, Margin = new Thickness(0, sopra, 0, sotto), LineHeight = size + 7 };
        doc.Blocks.Add(p);
    }

    private static void AggRiga(TableRowGroup rg, string label, string val)
    {
        var tr = new TableRow();
        // For an unregistered session, the marker is appended to the name row only. In that branch
        // a null name still yields the marker text, because concatenation treats null as empty.
        var testo = !Sessione.Registrato && label == "Cognome e Nome:"
            ? val + "  **** VERSIONE NON REGISTRATA ****"
            : val ?? "";
        // The label cell has a pale blue background and 15-point text, and the value cell has
        // 16-point text with a wider left margin. Each cell draws its own 1-unit gray border,
        // which with CellSpacing 0 forms the grid.
        tr.Cells.Add(new TableCell(new Paragraph(new Run(label)) { Margin = new Thickness(6, 5, 6, 5), FontSize = 15 }) { Background = new SolidColorBrush(Color.FromRgb(237, 242, 249)), BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray });
        tr.Cells.Add(new TableCell(new Paragraph(new Run(testo)) { Margin = new Thickness(8, 5, 6, 5), FontSize = 16 }) { BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray });
        // Font weight set on a cell is inherited by its paragraph, so labels print bold and values
        // semibold.
        tr.Cells[0].FontWeight = FontWeights.Bold; tr.Cells[1].FontWeight = FontWeights.SemiBold;
        rg.Rows.Add(tr);
    }
}
