/*
 * Edits one patient record in a modal window. The constructor copies the fields of the given
 * Paziente into the controls. Salva_Click checks the required fields, writes the trimmed values
 * back into that same object, then adds or updates it through a new AppDbContext together with an
 * audit entry. Whether the save inserts or updates is fixed in the constructor from the record's
 * Id. The other handlers check the fiscal code, open a mail client and preview a privacy form
 * built from the current entries.
 */
using System;
using System.Linq;
using System.Windows;
using GeCerMS.App.Services;
using GeCerMS.Core.Models;
using GeCerMS.Core.Services;
using GeCerMS.Data;

namespace GeCerMS.App.Views;

public partial class PazienteDialog : Window
{
    /// <summary>
    /// The caller's own object: edits are written straight into it. If the save then fails or is
    /// blocked, it still holds the edited values.
    /// </summary>
    private readonly Paziente _p;
    private readonly bool _nuovo;
    public PazienteDialog(Paziente p, bool isDuplica = false)
    {
        // _nuovo is taken from Id before any edit. Id 0 means the save adds a new row; any other
        // Id updates the existing row.
        InitializeComponent(); _p = p; _nuovo = p.Id == 0;
        T_Cognome.Text = p.Cognome; T_Nome.Text = p.Nome; C_Sesso.Text = p.Sesso.ToString();
        D_Nascita.SelectedDate = p.DataNascita; T_LuogoN.Text = p.LuogoNascita; T_ProvN.Text = p.ProvNascita;
        T_CF.Text = p.CodiceFiscale; C_Gruppo.Text = p.GruppoSanguigno; T_Ind.Text = p.Indirizzo; T_Cap.Text = p.Cap;
        T_Citta.Text = p.Citta; T_ProvR.Text = p.ProvResidenza; T_Tel.Text = p.Telefono; T_Cell.Text = p.Cellulare;
        T_Mail.Text = p.Email; T_Prof.Text = p.Professione; T_Asl.Text = p.Asl; T_Tess.Text = p.TesseraSanitaria;
        T_MedBase.Text = p.MedicoBase; T_Vacc.Text = p.Vaccinazioni; T_Pat.Text = p.Patologie; T_Int.Text = p.Interventi;
        // Handicap is shown appended to the Protesi text. On save the box is split again at the
        // "| Handicap:" marker, so each part goes back to its own field.
        T_Farm.Text = p.Farmaci; T_All.Text = p.Allergie; T_Prot.Text = p.Protesi + (string.IsNullOrWhiteSpace(p.Handicap) ? "" : " | Handicap: " + p.Handicap); T_Note.Text = p.Note;
        K_Ric.IsChecked = p.DaRicontattare; T_Motivo.Text = p.MotivoRicontatto;
        K_Priv.IsChecked = p.ConsensoPrivacy; D_Priv.SelectedDate = p.DataConsensoPrivacy;
        // isDuplica only changes the title. Insert or update still follows the Id of the object
        // passed in.
        if (isDuplica) Title = "Duplica scheda paziente";
    }

    /// <summary>
    /// Runs when the fiscal code box loses focus. It shows the validator's reason in green or red
    /// but blocks nothing.
    /// </summary>
    private void CF_Lost(object s, RoutedEventArgs e)
    {
        var (ok, motivo) = CodiceFiscaleValidator.Valida(T_CF.Text);
        L_CF.Text = motivo; L_CF.Foreground = ok ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;
    }

    private void Email_Click(object s, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(T_Mail.Text)) { Dialogs.Info("Email mancante."); return; }
        // UseShellExecute lets the mailto URI open the system's default mail handler instead of
        // being run as an executable.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"mailto:{T_Mail.Text}") { UseShellExecute = true });
    }

    private void Privacy_Click(object s, RoutedEventArgs e)
    {
        // The form uses the current, unsaved text of the boxes.
        var doc = new System.Windows.Documents.FlowDocument();
        doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(
            $"CONSENSO AL TRATTAMENTO DEI DATI (GDPR UE 2016/679)\n\n" +
            $"Il sottoscritto {T_Cognome.Text} {T_Nome.Text} (CF {T_CF.Text}) dichiara di aver ricevuto l'informativa e di acconsentire al trattamento dei dati personali e sanitari per finalità di certificazione sportiva.\n\n" +
            "Data ___________   Firma ___________________________")));
        StampaCertificatoService.FinestraAnteprima("Modulo privacy", doc, "Privacy");
    }

    private void Annulla_Click(object s, RoutedEventArgs e) => DialogResult = false;

    private void Salva_Click(object s, RoutedEventArgs e)
    {
        // Checks run in order, and the first failure returns before any field of _p is changed.
        if (string.IsNullOrWhiteSpace(T_Cognome.Text) || string.IsNullOrWhiteSpace(T_Nome.Text)) { Dialogs.Errore("Cognome e Nome obbligatori."); return; }
        if (string.IsNullOrWhiteSpace(T_Cell.Text)) { Dialogs.Errore("Cellulare obbligatorio."); return; }
        if (string.IsNullOrWhiteSpace(T_CF.Text)) { Dialogs.Errore("Codice fiscale obbligatorio."); return; }
        var (ok, motivo) = CodiceFiscaleValidator.Valida(T_CF.Text);
        // A fiscal code that fails validation is still saved if the user confirms.
        if (!ok && !Dialogs.Conferma(motivo + "\nSalvare comunque?")) return;

        _p.Cognome = T_Cognome.Text.Trim(); _p.Nome = T_Nome.Text.Trim();
        // Any value other than "F", including an empty one, is stored as M.
        _p.Sesso = C_Sesso.Text == "F" ? Sesso.F : Sesso.M;
        _p.DataNascita = D_Nascita.SelectedDate;
        // Province codes and the fiscal code are stored uppercase.
        _p.LuogoNascita = T_LuogoN.Text.Trim(); _p.ProvNascita = T_ProvN.Text.Trim().ToUpper();
        _p.CodiceFiscale = T_CF.Text.Trim().ToUpper(); _p.GruppoSanguigno = C_Gruppo.Text.Trim();
        _p.Indirizzo = T_Ind.Text.Trim(); _p.Cap = T_Cap.Text.Trim(); _p.Citta = T_Citta.Text.Trim();
        _p.ProvResidenza = T_ProvR.Text.Trim().ToUpper();
        _p.Telefono = T_Tel.Text.Trim(); _p.Cellulare = T_Cell.Text.Trim(); _p.Email = T_Mail.Text.Trim();
        _p.Professione = T_Prof.Text.Trim(); _p.Asl = T_Asl.Text.Trim(); _p.TesseraSanitaria = T_Tess.Text.Trim();
        _p.MedicoBase = T_MedBase.Text.Trim(); _p.Vaccinazioni = T_Vacc.Text.Trim(); _p.Patologie = T_Pat.Text.Trim();
        _p.Interventi = T_Int.Text.Trim(); _p.Farmaci = T_Farm.Text.Trim(); _p.Allergie = T_All.Text.Trim();
        // The count of 2 splits only at the first marker. For example, "Anca | Handicap: lieve"
        // gives Protesi "Anca" and Handicap "lieve". Without the marker, Handicap becomes empty.
        var prot = T_Prot.Text.Split("| Handicap:", 2);
        _p.Protesi = prot[0].Trim(); _p.Handicap = prot.Length > 1 ? prot[1].Trim() : ""; _p.Note = T_Note.Text.Trim();
        _p.DaRicontattare = K_Ric.IsChecked == true; _p.MotivoRicontatto = T_Motivo.Text.Trim();
        _p.ConsensoPrivacy = K_Priv.IsChecked == true; _p.DataConsensoPrivacy = D_Priv.SelectedDate;
        _p.DataModifica = DateTime.Now;
        try
        {
            using var db = new AppDbContext(Sessione.DbPath);
            // The limit applies only to new patients when the session is not registered. With 3
            // rows already stored, a fourth is refused.
            if (_nuovo && !GeCerMS.App.Services.Sessione.Registrato &&
                db.Pazienti.Count() >= 3)
            {
                GeCerMS.App.Services.Dialogs.ErroreRegistrazione(
                    "Versione non registrata: massimo 3 pazienti.\n" +
                    "Vai su File → Registrazione per rimuovere il limite.");
                return;
            }
            if (_nuovo) { _p.DataCreazione = DateTime.Now; db.Pazienti.Add(_p); }
            else db.Pazienti.Update(_p);
            // The audit entry gets the same context before SaveChanges, so it is written in the
            // same save as the patient.
            AuditHelper.Log(db, _nuovo ? "Crea paziente" : "Modifica paziente", _p.CognomeNome);
            // DialogResult is set to true only after SaveChanges succeeds, which also closes the
            // dialog.
            db.SaveChanges(); DialogResult = true;
        }
        catch (Exception ex) { Dialogs.Errore("Errore salvataggio:\n" + ex.Message); }
    }
}
