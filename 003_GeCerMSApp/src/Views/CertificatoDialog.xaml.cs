/*
 * Edits a sports-medicine certificate in a modal window: it creates a new one, reopens a stored
 * one, or duplicates a stored one under a new number. The constructor fills the form from the
 * database or from defaults, and Importa_Click can link an archived patient through _pazienteId.
 * Every save path goes through Salva, which builds the entity with Costruisci, inserts or updates
 * it, and returns the reloaded row with its patient. After a save the dialog keeps the stored id,
 * so the invoice, preview and repeat-save buttons all work on that same record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GeCerMS.App.Services;
using GeCerMS.Core;
using GeCerMS.Core.Models;
using GeCerMS.Core.Services;
using GeCerMS.Data;
using Microsoft.EntityFrameworkCore;

namespace GeCerMS.App.Views;

public partial class CertificatoDialog : Window
{
    /// <summary>
    /// Id of the certificate being edited; null while the form describes a certificate that is not
    /// yet stored.
    /// </summary>
    private int? _id;
    /// <summary>
    /// When true together with an id, the loaded data only seed the form, and a save inserts a new
    /// certificate.
    /// </summary>
    private bool _duplica;
    /// <summary>
    /// Id of the linked patient; zero means no link, which makes Costruisci ask before it creates a
    /// placeholder patient.
    /// </summary>
    private int _pazienteId;
    private List<Medico> _medici = new();

    public CertificatoDialog(int? id = null, bool duplica = false)
    {
        InitializeComponent();
        _id = id;
        _duplica = duplica;

        // The context is used only for loading and is disposed when the constructor returns; each
        // save opens its own.
        using var db = new AppDbContext(Sessione.DbPath);
        _medici = db.Medici.Where(m => m.Attivo).OrderBy(m => m.CognomeNome).ToList();
        C_Medico.ItemsSource = _medici;
        var st = db.Studio.First();

        // New certificate: visit, ECG and issue dates default to today, expiry to one year later,
        // the place of issue to the studio city, and the doctor to the first active one.
        if (id == null)
        {
            var anno = DateTime.Now.Year;
            T_Anno.Text = anno.ToString();
            // The number shown here is only a preview, because Salva recomputes it at insert time.
            T_Num.Text = ProssimoNumero(db, anno).ToString();
            C_Tipo.SelectedIndex = 0;
            D_Visita.SelectedDate = D_Ecg.SelectedDate = D_Emissione.SelectedDate = DateTime.Today;
            D_Scad.SelectedDate = DateTime.Today.AddYears(1);
            T_LuogoE.Text = st.Citta;
            if (_medici.Count > 0) C_Medico.SelectedIndex = 0;
            return;
        }

        var c = db.Certificati.Include(x => x.Paziente).First(x => x.Id == id);
        _pazienteId = c.PazienteId;
        // A duplicate gets the current year, the next free number and an empty verification code,
        // which Salva generates on insert.
        if (duplica)
        {
            var anno = DateTime.Now.Year;
            T_Anno.Text = anno.ToString();
            T_Num.Text = ProssimoNumero(db, anno).ToString();
            T_CodVer.Text = "";
        }
        else
        {
            T_Anno.Text = c.Anno.ToString();
            T_Num.Text = c.Numero.ToString();
            T_CodVer.Text = c.CodiceVerifica;
        }
        C_Tipo.Text = c.Tipo.ToString();
        T_Nome.Text = c.CognomeNome;
        T_CF.Text = c.CodiceFiscale;
        T_LuogoN.Text = c.LuogoNascita;
        D_Nascita.SelectedDate = c.DataNascita;
        T_Res.Text = c.Residenza;
        T_Sport.Text = c.Sport;
        T_Soc.Text = c.SocietaSportiva;
        D_Visita.SelectedDate = c.DataVisita;
        D_Ecg.SelectedDate = c.DataEcg;
        T_Esito.Text = c.EsitoEcg;
        T_LuogoE.Text = c.LuogoEmissione;
        D_Emissione.SelectedDate = c.DataEmissione;
        D_Scad.SelectedDate = c.DataScadenza;
        // The selection is cleared first, so a doctor who is no longer active, and so is absent
        // from _medici, leaves the combo empty.
        C_Medico.SelectedValue = null;
        foreach (var m in _medici)
            if (m.Id == c.MedicoId) C_Medico.SelectedItem = m;
        // A duplicate always starts with the delivered box ticked, whatever the source says.
        K_Cons.IsChecked = duplica || c.Consegnato;
        T_Note.Text = c.Note;
        if (duplica) Title = "Duplica certificato (nuovo numero)";
    }

    /// <summary>
    /// Returns the highest stored Numero for the year plus one. The nullable cast makes Max yield
    /// null on a year with no rows, so such a year starts at 1. Example: stored numbers 1, 2 and 7
    /// give 8.
    /// </summary>
    private static int ProssimoNumero(AppDbContext db, int anno)
        => (db.Certificati.Where(c => c.Anno == anno).Max(c => (int?)c.Numero) ?? 0) + 1;

    private void D_Emissione_Changed(object s, SelectionChangedEventArgs e)
    {
        // Setting an issue date resets the expiry to one year later and overwrites any expiry set
        // by hand; clearing the date leaves the expiry as it was.
        if (D_Emissione.SelectedDate is { } d)
            D_Scad.SelectedDate = d.AddYears(1);
    }

    private void Importa_Click(object sender, RoutedEventArgs e)
    {
        // Builds the patient search window in code: a filter box docked on top and a grid below.
        var w = new Window { Title = "Seleziona paziente", Width = 700, Height = 500, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new DockPanel();
        var txt = new TextBox { Margin = new Thickness(8) };
        DockPanel.SetDock(txt, Dock.Top);
        var grd = new DataGrid { Margin = new Thickness(8) };
        grd.Columns.Add(new DataGridTextColumn { Header = "Cognome", Binding = new System.Windows.Data.Binding("Cognome"), Width = 150 });
        grd.Columns.Add(new DataGridTextColumn { Header = "Nome", Binding = new System.Windows.Data.Binding("Nome"), Width = 130 });
        grd.Columns.Add(new DataGridTextColumn { Header = "CF", Binding = new System.Windows.Data.Binding("CodiceFiscale"), Width = 150 });
        grd.Columns.Add(new DataGridTextColumn { Header = "Nascita", Binding = new System.Windows.Data.Binding("DataNascita") { StringFormat = "dd/MM/yyyy" }, Width = 100 });
        panel.Children.Add(txt);
        panel.Children.Add(grd);
        w.Content = panel;

        // Reloads with a fresh context on each keystroke. An empty filter matches every patient;
        // otherwise the lowercased text must appear in surname, name and tax code joined by
        // spaces. Results are capped at 300 rows, ordered by surname.
        void Load()
        {
            using var db = new AppDbContext(Sessione.DbPath);
            var q = txt.Text.Trim().ToLower();
            grd.ItemsSource = db.Pazienti.Where(p => string.IsNullOrEmpty(q) ||
                (p.Cognome + " " + p.Nome + " " + p.CodiceFiscale).ToLower().Contains(q)).OrderBy(p => p.Cognome).Take(300).ToList();
        }

        txt.TextChanged += (_, _) => Load();
        // A double-click on a row copies the patient into the form, sets the link and closes the
        // search window.
        grd.MouseDoubleClick += (_, _) =>
        {
            if (grd.SelectedItem is Paziente p)
            {
                _pazienteId = p.Id;
                T_Nome.Text = p.CognomeNome;
                T_CF.Text = p.CodiceFiscale;
                T_LuogoN.Text = p.LuogoNascita + " (" + p.ProvNascita + ")";
                D_Nascita.SelectedDate = p.DataNascita;
                // The trim strips the leftover separator when parts are empty: an empty address
                // gives " - 12345 Town (XX)", which becomes "12345 Town (XX)".
                T_Res.Text = $"{p.Indirizzo} - {p.Cap} {p.Citta} ({p.ProvResidenza})".Trim(' ', '-');
                w.DialogResult = true;
            }
        };
        Load();
        w.ShowDialog();
    }

    private Certificato? Costruisci(bool anteprima)
    {
        // Checks run in order and stop at the first failure, so only one error shows at a time.
        if (string.IsNullOrWhiteSpace(T_Nome.Text)) { Dialogs.Errore("Cognome e Nome obbligatori."); return null; }
        if (string.IsNullOrWhiteSpace(T_Sport.Text)) { Dialogs.Errore("Sport obbligatorio."); return null; }
        if (D_Ecg.SelectedDate == null) { Dialogs.Errore("Data ECG obbligatoria."); return null; }
        if (C_Medico.SelectedItem is not Medico med) { Dialogs.Errore("Selezionare il medico certificatore."); return null; }
        if (_pazienteId == 0 && !Dialogs.Conferma("Nessun paziente collegato dall'archivio. Salvare comunque (senza collegamento)?"))
            return null;

        // For inserts, Salva later overwrites both of these parsed values.
        int anno = int.Parse(T_Anno.Text);
        int num = int.Parse(T_Num.Text);
        // Any type text other than "Agonistico" maps to NonAgonistico. A blank ECG result becomes
        // the standard normal wording, and a missing expiry becomes one year after issue. With no
        // patient linked, PazienteFallback runs here and writes a patient row.
        var c = new Certificato
        {
            Anno = anno,
            Numero = num,
            Tipo = C_Tipo.Text == "Agonistico" ? TipoCertificato.Agonistico : TipoCertificato.NonAgonistico,
            PazienteId = _pazienteId == 0 ? PazienteFallback() : _pazienteId,
            CognomeNome = T_Nome.Text.Trim(),
            CodiceFiscale = T_CF.Text.Trim().ToUpper(),
            LuogoNascita = T_LuogoN.Text.Trim(),
            DataNascita = D_Nascita.SelectedDate,
            Residenza = T_Res.Text.Trim(),
            Sport = T_Sport.Text.Trim(),
            SocietaSportiva = T_Soc.Text.Trim(),
            DataVisita = D_Visita.SelectedDate ?? DateTime.Today,
            DataEcg = D_Ecg.SelectedDate ?? DateTime.Today,
            EsitoEcg = string.IsNullOrWhiteSpace(T_Esito.Text) ? "Nei limiti della norma" : T_Esito.Text.Trim(),
            LuogoEmissione = T_LuogoE.Text.Trim(),
            DataEmissione = D_Emissione.SelectedDate ?? DateTime.Today,
            DataScadenza = D_Scad.SelectedDate ?? (D_Emissione.SelectedDate ?? DateTime.Today).AddYears(1),
            MedicoId = med.Id,
            Consegnato = K_Cons.IsChecked == true,
            Note = T_Note.Text.Trim()
        };
        return c;
    }

    /// <summary>
    /// Stores a minimal patient from the form and links the dialog to it, so later saves reuse that
    /// patient. Without a tax code it uses a TEMP code stamped to the second.
    /// </summary>
    private int PazienteFallback()
    {
        using var db = new AppDbContext(Sessione.DbPath);
        var p = new Paziente
        {
            Cognome = T_Nome.Text.Trim(),
            Nome = "-",
            CodiceFiscale = string.IsNullOrWhiteSpace(T_CF.Text) ? $"TEMP{DateTime.Now:yyyyMMddHHmmss}" : T_CF.Text.Trim().ToUpper(),
            Telefono = "-",
            DataNascita = D_Nascita.SelectedDate,
            LuogoNascita = T_LuogoN.Text.Trim(),
            Indirizzo = T_Res.Text.Trim()
        };
        db.Pazienti.Add(p);
        db.SaveChanges();
        _pazienteId = p.Id;
        return p.Id;
    }

    private void Annulla_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Fattura_Click(object sender, RoutedEventArgs e)
    {
        // A stored certificate that is not a duplicate is invoiced by its id. Otherwise it is
        // saved first, and nothing opens if the save fails.
        int? certId = _id is { } && !_duplica ? _id : Salva()?.Id;
        if (certId == null) return;
        var fd = new FatturaDialog(null, certId);
        fd.ShowDialog();
    }

    private void Salva_Click(object sender, RoutedEventArgs e)
    {
        // The dialog closes only after a successful save; on failure it stays open with the error
        // shown.
        if (Salva() != null) DialogResult = true;
    }

    private void SalvaAnteprima_Click(object sender, RoutedEventArgs e)
    {
        var c = Salva();
        if (c == null) return;
        StampaCertificatoService.AnteprimaEStampa(c);
        DialogResult = true;
    }

    private Certificato? Salva()
    {
        var nuovo = Costruisci(false);
        if (nuovo == null) return null;
        try
        {
            using var db = new AppDbContext(Sessione.DbPath);
            // An empty place of issue is filled from the studio city and shown back in the form.
            if (string.IsNullOrWhiteSpace(nuovo.LuogoEmissione))
            {
                nuovo.LuogoEmissione = db.Studio.First().Citta?.Trim() ?? "";
                T_LuogoE.Text = nuovo.LuogoEmissione;
            }
            if (_id == null || _duplica)
            {
                // Only for inserts, duplicates included: an unregistered session cannot add a
                // certificate once three are stored.
                if (!Sessione.Registrato && db.Certificati.Count() >= 3)
                {
                    Dialogs.ErroreRegistrazione($"Versione non registrata: massimo {3} certificati.\nVai su File → Registrazione per rimuovere il limite.");
                    return null;
                }
            }
            if (_id == null || _duplica)
            {
                // Inserts always take the current year and the next number computed at save time,
                // not the previewed values; the verification code is then generated from that
                // pair.
                nuovo.Anno = DateTime.Now.Year;
                nuovo.Numero = ProssimoNumero(db, nuovo.Anno);
                nuovo.CodiceVerifica = CodiceVerificaService.Genera(nuovo.Anno, nuovo.Numero);
                db.Certificati.Add(nuovo);
                AuditHelper.Log(db, "Crea certificato", nuovo.NumeroCompleto + " " + nuovo.CognomeNome);
            }
            else
            {
                // An update copies the editable fields onto the stored row, leaving Anno, Numero
                // and CodiceVerifica unchanged.
                var c = db.Certificati.First(x => x.Id == _id);
                c.Tipo = nuovo.Tipo;
                c.PazienteId = nuovo.PazienteId;
                c.CognomeNome = nuovo.CognomeNome;
                c.CodiceFiscale = nuovo.CodiceFiscale;
                c.LuogoNascita = nuovo.LuogoNascita;
                c.DataNascita = nuovo.DataNascita;
                c.Residenza = nuovo.Residenza;
                c.Sport = nuovo.Sport;
                c.SocietaSportiva = nuovo.SocietaSportiva;
                c.DataVisita = nuovo.DataVisita;
                c.DataEcg = nuovo.DataEcg;
                c.EsitoEcg = nuovo.EsitoEcg;
                c.LuogoEmissione = nuovo.LuogoEmissione;
                c.DataEmissione = nuovo.DataEmissione;
                c.DataScadenza = nuovo.DataScadenza;
                c.MedicoId = nuovo.MedicoId;
                c.Consegnato = nuovo.Consegnato;
                c.Note = nuovo.Note;
                AuditHelper.Log(db, "Modifica certificato", c.NumeroCompleto);
                nuovo = c;
            }
            // Both audit calls above receive this same context before this single SaveChanges.
            db.SaveChanges();
            // Writes back the stored values, so a number or code assigned on insert appears in the
            // form.
            T_Anno.Text = nuovo.Anno.ToString();
            T_Num.Text = nuovo.Numero.ToString();
            T_CodVer.Text = nuovo.CodiceVerifica;
            // The dialog now edits the stored certificate, so a later save updates it and a
            // later invoice links it by id instead of storing a second one.
            _id = nuovo.Id;
            _duplica = false;
            // The patient is included for the print and invoice paths that use the returned
            // certificate.
            return db.Certificati.Include(x => x.Paziente).First(x => x.Id == nuovo.Id);
        }
        catch (Exception ex)
        {
            // Save errors are shown and turned into null, which every caller treats as not saved.
            Dialogs.Errore("Errore salvataggio:\n" + ex.Message);
            return null;
        }
    }
}
