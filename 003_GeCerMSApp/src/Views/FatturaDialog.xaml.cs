/*
 * Edits one invoice and its lines in a modal window, either creating one, changing one, or
 * duplicating one. The constructor fills the fields from the database, from a certificate or from
 * defaults. The lines live only in _righe, which is bound to the grid; the helper pick-lists add
 * to it, and Ricalcola totals it after every change. Nothing reaches the database until Salva
 * validates the form, recomputes the totals, and inserts or updates the header and its lines in
 * one transaction. Every database access opens its own short-lived AppDbContext on
 * Sessione.DbPath.
 */
using System;
using System.Linq;
using System.Windows;
using GeCerMS.App.Services;
using GeCerMS.Core.Models;
using GeCerMS.Data;

namespace GeCerMS.App.Views;

public partial class FatturaDialog : Window
{
    /// <summary>
    /// Null means a new invoice; otherwise it is the invoice loaded in the constructor and updated
    /// by Salva, unless _duplica is set.
    /// </summary>
    private readonly int? _id;
    /// <summary>
    /// When set together with _id, the source invoice is only read, and Salva takes the create
    /// branch.
    /// </summary>
    private readonly bool _duplica;
    /// <summary>
    /// Set by the constructor, CaricaDaCertificato and Importa_Click, and read only when saving; it
    /// may stay null for a customer typed by hand.
    /// </summary>
    private int? _pazienteId;
    private int? _certId;
    /// <summary>
    /// In-memory copies of the lines; the grid edits these objects directly, and Salva writes fresh
    /// entities from them.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<FatturaRiga> _righe = new();

    public FatturaDialog(int? id = null, int? daCertificatoId = null, bool duplica = false)
    {
        InitializeComponent();
        _id = id;
        _duplica = duplica;
        GrdRighe.ItemsSource = _righe;
        C_Stato.ItemsSource = Enum.GetValues<StatoFattura>();

        using var db = new AppDbContext(Sessione.DbPath);
        // A new invoice starts in the current year with the next free number, today's date and
        // Emessa; the number shown here is only a preview, since Salva assigns its own.
        if (id == null)
        {
            int anno = DateTime.Now.Year;
            T_Anno.Text = anno.ToString();
            T_Num.Text = ProssimoNumero(db, anno).ToString();
            D_Data.SelectedDate = DateTime.Today;
            C_Stato.SelectedItem = StatoFattura.Emessa;
            if (daCertificatoId != null)
            {
                CaricaDaCertificato(db, daCertificatoId.Value);
            }
        }
        else
        {
            // First throws if the id no longer exists, and the exception escapes the constructor.
            var f = db.Fatture.First(x => x.Id == id);
            _pazienteId = f.PazienteId;
            _certId = f.CertificatoId;
            // A duplicate gets a new number in its date's year and starts as Emessa, but keeps
            // date, customer, certificate link and lines of the source invoice.
            if (duplica)
            {
                int anno = f.DataEmissione.Year;
                T_Anno.Text = anno.ToString();
                T_Num.Text = ProssimoNumero(db, anno).ToString();
            }
            else
            {
                T_Anno.Text = f.Anno.ToString();
                T_Num.Text = f.Numero.ToString();
            }
            D_Data.SelectedDate = f.DataEmissione;
            C_Stato.SelectedItem = duplica ? StatoFattura.Emessa : f.Stato;
            T_Nome.Text = f.ClienteNome;
            T_CF.Text = f.ClienteCodiceFiscale;
            T_Ind.Text = f.ClienteIndirizzo;
            T_Cit.Text = f.ClienteCitta;
            T_Note.Text = f.Note;
            // Lines are copied into new objects without Id or FatturaId, so grid edits never touch
            // the stored rows before Salva replaces them.
            foreach (var r in db.FatturaRighe.Where(r => r.FatturaId == f.Id).OrderBy(r => r.Id))
            {
                _righe.Add(new FatturaRiga
                {
                    VoceId = r.VoceId,
                    Descrizione = r.Descrizione,
                    Quantita = r.Quantita,
                    PrezzoUnitario = r.PrezzoUnitario,
                    IvaPerc = r.IvaPerc
                });
            }
            if (_certId != null)
            {
                // The certificate may have been deleted since, in which case T_Cert stays empty
                // but _certId is still saved back.
                var c = db.Certificati.FirstOrDefault(x => x.Id == _certId);
                if (c != null) T_Cert.Text = c.NumeroCompleto + " " + c.CognomeNome;
            }
            if (duplica) Title = "Duplica fattura (nuovo numero)";
        }
        // Shows the totals of whatever lines the branch above loaded; with no lines they are all
        // 0.00.
        Ricalcola();
    }

    /// <summary>
    /// Fills the customer fields, the certificate link and one automatic line from a certificate;
    /// an unknown certId returns before anything changes.
    /// </summary>
    private void CaricaDaCertificato(AppDbContext db, int certId)
    {
        var c = db.Certificati.FirstOrDefault(x => x.Id == certId);
        if (c == null) return;
        _certId = certId;
        _pazienteId = c.PazienteId;
        T_Nome.Text = c.CognomeNome;
        T_CF.Text = c.CodiceFiscale;
        var p = db.Pazienti.Find(c.PazienteId);
        if (p != null)
        {
            T_Ind.Text = p.Indirizzo;
            // An empty Cap would leave a leading space, which Trim removes.
            T_Cit.Text = $"{p.Cap} {p.Citta} ({p.ProvResidenza})".Trim();
        }
        T_Cert.Text = c.NumeroCompleto + " " + c.CognomeNome;

        // Riga automatica dalla voce tariffario collegata al tipo
        string codice = c.Tipo == TipoCertificato.Agonistico ? "CERT-AG" : "CERT-NAG";
        // Only an active tariff item with exactly that code qualifies; if none exists, the
        // certificate is linked without adding a line.
        var v = db.VociFatturazione.FirstOrDefault(v => v.Attivo && v.Codice == codice);
        if (v != null)
        {
            _righe.Add(new FatturaRiga
            {
                VoceId = v.Id, Descrizione = v.Descrizione,
                Quantita = 1, PrezzoUnitario = v.PrezzoUnitario, IvaPerc = v.IvaPerc
            });
        }
    }

    /// <summary>
    /// Takes the highest stored number for the year plus one; the nullable cast makes Max return
    /// null on a year with no invoices, so the first one gets 1.
    /// </summary>
    private static int ProssimoNumero(AppDbContext db, int anno) =>
        (db.Fatture.Where(f => f.Anno == anno).Max(f => (int?)f.Numero) ?? 0) + 1;

    private void Annulla_Click(object s, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// CellEditEnding fires before the edited value is written back to the bound FatturaRiga, so
    /// the recalculation is queued on the dispatcher to run after the commit.
    /// </summary>
    private void Righe_Edit(object? s, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        => Dispatcher.BeginInvoke(new Action(Ricalcola));

    /// <summary>
    /// Totals are summed per line; for example quantity 2, price 50 and IVA 22 give 100 taxable
    /// plus 22 IVA, for 122.
    /// </summary>
    private void Ricalcola()
    {
        double imp = _righe.Sum(r => r.Quantita * r.PrezzoUnitario);
        double iva = _righe.Sum(r => r.Quantita * r.PrezzoUnitario * r.IvaPerc / 100.0);
        LblTot.Text = $"Imponibile € {imp:0.00} + IVA € {iva:0.00} = Totale € {imp + iva:0.00}";
    }

    /// <summary>Importa una persona dal modulo Pazienti</summary>
    private void Importa_Click(object s, RoutedEventArgs e)
    {
        // Null comes back when the picker is closed without a double-click, and the current
        // customer is then kept.
        var p = SelezionaPaziente();
        if (p == null) return;
        _pazienteId = p.Id;
        T_Nome.Text = p.CognomeNome;
        T_CF.Text = p.CodiceFiscale;
        T_Ind.Text = p.Indirizzo;
        T_Cit.Text = $"{p.Cap} {p.Citta} ({p.ProvResidenza})".Trim();
    }

    /// <summary>Collega un certificato esistente (carica righe + dati cliente)</summary>
    private void Cert_Click(object s, RoutedEventArgs e)
    {
        // A throwaway search window: typing refilters the grid, and double-clicking a row links
        // that certificate.
        var w = new Window { Title = "Collega certificato", Width = 700, Height = 460, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new System.Windows.Controls.DockPanel();
        var txt = new System.Windows.Controls.TextBox { Margin = new Thickness(8) };
        System.Windows.Controls.DockPanel.SetDock(txt, System.Windows.Controls.Dock.Top);
        var grd = new System.Windows.Controls.DataGrid { Margin = new Thickness(8), IsReadOnly = true };
        grd.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Numero", Binding = new System.Windows.Data.Binding("NumeroCompleto"), Width = 90 });
        grd.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Paziente", Binding = new System.Windows.Data.Binding("CognomeNome"), Width = 220 });
        grd.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Emissione", Binding = new System.Windows.Data.Binding("DataEmissione") { StringFormat = "dd/MM/yyyy" }, Width = 100 });
        panel.Children.Add(txt);
        panel.Children.Add(grd);
        w.Content = panel;

        void Carica()
        {
            using var db = new AppDbContext(Sessione.DbPath);
            // The search is lowercased and matched against name and number, and at most 300
            // results are shown, newest year and number first.
            string q = txt.Text.Trim().ToLower();
            grd.ItemsSource = db.Certificati
                .Where(c => string.IsNullOrEmpty(q) || (c.CognomeNome + " " + c.Numero).ToLower().Contains(q))
                .OrderByDescending(c => c.Anno).ThenByDescending(c => c.Numero).Take(300).ToList();
        }
        txt.TextChanged += (_, _) => Carica();
        grd.MouseDoubleClick += (_, _) =>
        {
            var c = grd.SelectedItem as Certificato;
            if (c != null)
            {
                using var db = new AppDbContext(Sessione.DbPath);
                // The old lines and customer fields are cleared so that values from a previous
                // customer do not mix with the certificate's.
                _righe.Clear();
                T_Nome.Text = ""; T_CF.Text = ""; T_Ind.Text = ""; T_Cit.Text = "";
                CaricaDaCertificato(db, c.Id);
                Ricalcola();
                // Setting DialogResult closes the window and ends its ShowDialog call.
                w.DialogResult = true;
            }
        };
        Carica();
        w.ShowDialog();
    }

    private static Paziente? SelezionaPaziente()
    {
        var w = new Window { Title = "Seleziona paziente", Width = 700, Height = 500, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new System.Windows.Controls.DockPanel();
        var txt = new System.Windows.Controls.TextBox { Margin = new Thickness(8) };
        System.Windows.Controls.DockPanel.SetDock(txt, System.Windows.Controls.Dock.Top);
        var grd = new System.Windows.Controls.DataGrid { Margin = new Thickness(8) };
        grd.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Cognome", Binding = new System.Windows.Data.Binding("Cognome"), Width = 150 });
        grd.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Nome", Binding = new System.Windows.Data.Binding("Nome"), Width = 130 });
        grd.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "CF", Binding = new System.Windows.Data.Binding("CodiceFiscale"), Width = 150 });
        panel.Children.Add(txt);
        panel.Children.Add(grd);
        w.Content = panel;

        // Captured by the double-click handler; it stays null if the window is closed any other
        // way.
        Paziente? sel = null;
        void Carica()
        {
            using var db = new AppDbContext(Sessione.DbPath);
            string q = txt.Text.Trim().ToLower();
            grd.ItemsSource = db.Pazienti
                .Where(p => string.IsNullOrEmpty(q) || (p.Cognome + " " + p.Nome + " " + p.CodiceFiscale).ToLower().Contains(q))
                .OrderBy(p => p.Cognome).Take(300).ToList();
        }
        txt.TextChanged += (_, _) => Carica();
        // A double-click with no row selected leaves sel null and still closes the picker.
        grd.MouseDoubleClick += (_, _) => { sel = grd.SelectedItem as Paziente; w.DialogResult = true; };
        Carica();
        w.ShowDialog();
        return sel;
    }

    private void AddVoce_Click(object sender, RoutedEventArgs e)
    {
        var w = new Window { Title = "Voci tariffario", Width = 620, Height = 440, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var grd = new System.Windows.Controls.DataGrid { Margin = new Thickness(10) };
        grd.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Codice", Binding = new System.Windows.Data.Binding("Codice"), Width = 100 });
        grd.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Descrizione", Binding = new System.Windows.Data.Binding("Descrizione"), Width = 280 });
        grd.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Prezzo €", Binding = new System.Windows.Data.Binding("PrezzoUnitario") { StringFormat = "0.00" }, Width = 90 });
        w.Content = grd;

        // The context is disposed right after ToList, so the grid holds detached copies of the
        // active items only.
        using (var db = new AppDbContext(Sessione.DbPath))
            grd.ItemsSource = db.VociFatturazione.Where(v => v.Attivo).OrderBy(v => v.Codice).ToList();

        grd.MouseDoubleClick += (_, _) =>
        {
            if (grd.SelectedItem is VoceFatturazione v)
            {
                // Price and IVA are copied into the line, so a later change to the tariff item
                // leaves this line unchanged; each double-click adds one line and closes the list.
                _righe.Add(new FatturaRiga { VoceId = v.Id, Descrizione = v.Descrizione, Quantita = 1, PrezzoUnitario = v.PrezzoUnitario, IvaPerc = v.IvaPerc });
                Ricalcola();
                w.DialogResult = true;
            }
        };
        w.ShowDialog();
    }

    private void DelRiga_Click(object s, RoutedEventArgs e)
    {
        // Does nothing when no line is selected.
        if (GrdRighe.SelectedItem is FatturaRiga r) { _righe.Remove(r); Ricalcola(); }
    }

    private void Salva_Click(object s, RoutedEventArgs e)
    {
        // The dialog closes only when Salva returns an id; on failure the error has already been
        // shown and the form stays open.
        if (Salva() != null) DialogResult = true;
    }

    private void SalvaAnteprima_Click(object s, RoutedEventArgs e)
    {
        int? id = Salva();
        if (id != null)
        {
            // The preview runs on the saved id, so it reflects the stored invoice rather than the
            // unsaved form.
            StampaFatturaService.AnteprimaEStampa(id.Value);
            DialogResult = true;
        }
    }

    /// <summary>
    /// Returns the saved invoice's id, or null after showing an error. Checks run in order:
    /// customer, then at least one line, then date.
    /// </summary>
    private int? Salva()
    {
        if (string.IsNullOrWhiteSpace(T_Nome.Text)) { Dialogs.Errore("Cliente obbligatorio."); return null; }
        if (_righe.Count == 0) { Dialogs.Errore("Inserire almeno una riga."); return null; }
        if (D_Data.SelectedDate is not DateTime dt) { Dialogs.Errore("Data obbligatoria."); return null; }

        // Totals are recomputed from _righe rather than read from LblTot, so the stored figures
        // always match the lines being written.
        double imp = _righe.Sum(r => r.Quantita * r.PrezzoUnitario);
        double iva = _righe.Sum(r => r.Quantita * r.PrezzoUnitario * r.IvaPerc / 100.0);

        try
        {
            using var db = new AppDbContext(Sessione.DbPath);
            // Header and lines are committed together, so a failed save leaves no invoice behind.
            using var tx = db.Database.BeginTransaction();
            Fattura f;
            // Duplicates go through the create branch too, so they get a new Id and a number taken
            // at this moment from the chosen date's year. That number can differ from the preview,
            // for example when the date was moved to another year.
            if (_id == null || _duplica)
            {
                // numero PROGRESSIVO per anno
                int anno = dt.Year;
                f = new Fattura
                {
                    Anno = anno,
                    Numero = ProssimoNumero(db, anno),
                    DataEmissione = dt,
                    PazienteId = _pazienteId,
                    ClienteNome = T_Nome.Text.Trim(),
                    ClienteCodiceFiscale = T_CF.Text.Trim().ToUpper(),
                    ClienteIndirizzo = T_Ind.Text.Trim(),
                    ClienteCitta = T_Cit.Text.Trim(),
                    CertificatoId = _certId,
                    Stato = (StatoFattura)C_Stato.SelectedItem!,
                    TotaleImponibile = imp, TotaleIva = iva, Totale = imp + iva,
                    Note = T_Note.Text.Trim()
                };
                db.Fatture.Add(f);
                // The header must be saved first so the database assigns f.Id; the lines below
                // need it as their FatturaId. It is committed only with them, by tx.
                db.SaveChanges();
                foreach (var r in _righe)
                    db.FatturaRighe.Add(new FatturaRiga
                    {
                        FatturaId = f.Id, VoceId = r.VoceId, Descrizione = r.Descrizione,
                        Quantita = r.Quantita, PrezzoUnitario = r.PrezzoUnitario, IvaPerc = r.IvaPerc
                    });
                AuditHelper.Log(db, "Crea fattura", $"{f.NumeroCompleto} {f.ClienteNome} € {f.Totale:0.00}");
            }
            else
            {
                // On an edit, Anno and Numero are not reassigned, so they keep their original
                // values even if the date moves to another year.
                f = db.Fatture.First(x => x.Id == _id);
                f.DataEmissione = dt;
                f.PazienteId = _pazienteId;
                f.ClienteNome = T_Nome.Text.Trim();
                f.ClienteCodiceFiscale = T_CF.Text.Trim().ToUpper();
                f.ClienteIndirizzo = T_Ind.Text.Trim();
                f.ClienteCitta = T_Cit.Text.Trim();
                f.CertificatoId = _certId;
                f.Stato = (StatoFattura)C_Stato.SelectedItem!;
                f.TotaleImponibile = imp; f.TotaleIva = iva; f.Totale = imp + iva;
                f.Note = T_Note.Text.Trim();
                // sostituisce le righe
                db.FatturaRighe.Where(r => r.FatturaId == f.Id).ToList().ForEach(r => db.FatturaRighe.Remove(r));
                foreach (var r in _righe)
                    db.FatturaRighe.Add(new FatturaRiga
                    {
                        FatturaId = f.Id, VoceId = r.VoceId, Descrizione = r.Descrizione,
                        Quantita = r.Quantita, PrezzoUnitario = r.PrezzoUnitario, IvaPerc = r.IvaPerc
                    });
                AuditHelper.Log(db, "Modifica fattura", f.NumeroCompleto);
            }
            // In the create branch this second SaveChanges writes the lines and the audit entry
            // after the header, and the commit stores all of them at once.
            db.SaveChanges();
            tx.Commit();
            // Shows the number actually assigned, which matters when the dialog stays open, as it
            // does after a failed preview.
            T_Anno.Text = f.Anno.ToString();
            T_Num.Text = f.Numero.ToString();
            return f.Id;
        }
        catch (Exception ex)
        {
            Dialogs.Errore("Errore salvataggio:\n" + ex.Message);
            return null;
        }
    }
}
