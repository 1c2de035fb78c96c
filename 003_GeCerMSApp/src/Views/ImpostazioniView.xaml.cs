/*
 * Lets a user with the needed rights edit the single Studio record used as the heading of
 * printouts, and create or change program users. Every handler opens its own short-lived
 * AppDbContext on Sessione.DbPath, so nothing stays tracked between clicks and the grid holds
 * objects whose context is already disposed. Write actions first pass Diritti.Richiedi, then
 * validate, stage an AuditHelper entry in the same context and save once, so a change and its
 * audit row are written together. User editing goes through the modal Dialogo, which fills the
 * Utente only on a valid Salva and tells the caller whether to save.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GeCerMS.App.Services;
using GeCerMS.Core.Models;
using GeCerMS.Core.Services;
using GeCerMS.Data;

namespace GeCerMS.App.Views;

/// <summary>Dati dello studio (intestazione delle stampe) e utenti del programma.</summary>
public partial class ImpostazioniView : UserControl
{
    public ImpostazioniView()
    {
        InitializeComponent();
        using var db = new AppDbContext(Sessione.DbPath);
        // First throws when the Studio table is empty, so the view needs the one Studio row seeded
        // when the database is created.
        var s = db.Studio.First();
        T_Int.Text = s.Intestazione; T_Ind.Text = s.Indirizzo; T_Cit.Text = s.Citta; T_Tel.Text = s.Telefono;
        T_Mail.Text = s.Email; T_Pec.Text = s.Pec; T_Piva.Text = s.PartitaIva;
        CaricaUtenti();
    }

    private void CaricaUtenti()
    {
        using var db = new AppDbContext(Sessione.DbPath);
        // ToList runs the query before the context is disposed; the grid then shows detached
        // objects, sorted by username.
        GrdUtenti.ItemsSource = db.Utenti.OrderBy(u => u.Username).ToList();
    }

    private void SalvaStudio_Click(object s, RoutedEventArgs e)
    {
        // A refusal ends the handler with nothing read or written.
        if (!Diritti.Richiedi(Diritti.DatiStudio, "dati studio: Admin")) return;
        // The raw text goes to the validator, which also accepts a blank field; the value saved is
        // the trimmed text.
        var (ok, msg) = PartitaIvaValidator.Valida(T_Piva.Text);
        if (!ok) { Dialogs.Errore(msg); return; }
        using var db = new AppDbContext(Sessione.DbPath);
        // The row is reloaded in this context so that SaveChanges sees the edits as updates of a
        // tracked entity.
        var st = db.Studio.First();
        st.Intestazione = T_Int.Text.Trim(); st.Indirizzo = T_Ind.Text.Trim(); st.Citta = T_Cit.Text.Trim();
        st.Telefono = T_Tel.Text.Trim(); st.Email = T_Mail.Text.Trim(); st.Pec = T_Pec.Text.Trim();
        st.PartitaIva = T_Piva.Text.Trim();
        // Log only stages the entry in db, so the single SaveChanges below writes both the studio
        // data and the audit row, with the new heading as detail.
        AuditHelper.Log(db, "Dati studio", st.Intestazione);
        db.SaveChanges();
        Dialogs.Successo("Dati studio salvati.");
    }

    private void NuovoUtente_Click(object s, RoutedEventArgs e)
    {
        if (!Diritti.Richiedi(Diritti.GestireUtenti, "utenti: Admin")) return;
        using var db = new AppDbContext(Sessione.DbPath);
        var u = new Utente();
        // u is added only after Dialogo succeeds; a cancelled dialog leaves db untouched and
        // nothing is saved.
        if (!Dialogo(u, db)) return;
        db.Utenti.Add(u);
        AuditHelper.Log(db, "Crea utente", $"{u.Username} ({u.Ruolo})");
        // The grid reloads from a fresh context so the new user appears with its database Id.
        db.SaveChanges(); CaricaUtenti();
    }

    private void ModificaUtente_Click(object s, RoutedEventArgs e)
    {
        if (!Diritti.Richiedi(Diritti.GestireUtenti, "utenti: Admin")) return;
        // Nothing happens when no row is selected.
        if (GrdUtenti.SelectedItem is not Utente sel) return;
        using var db = new AppDbContext(Sessione.DbPath);
        // Loaded into this context so that the edits Dialogo makes are saved.
        var u = db.Utenti.Find(sel.Id);
        // Find returns null when the user was deleted after the grid was loaded.
        if (u == null || !Dialogo(u, db)) return;
        AuditHelper.Log(db, "Modifica utente", $"{u.Username} ({u.Ruolo})");
        db.SaveChanges(); CaricaUtenti();
    }

    /// <summary>
    /// Writes to u only when Salva passes the checks. A password given is stored hashed and must be
    /// changed at the user's next login.
    /// </summary>
    private static bool Dialogo(Utente u, AppDbContext db)
    {
        var w = new Window { Title = "Utente", Width = 400, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var p = new StackPanel { Margin = new Thickness(14) };
        var tUser = new TextBox { Text = u.Username };
        var cRuolo = new ComboBox { ItemsSource = Enum.GetValues<RuoloUtente>(), SelectedItem = u.Ruolo };
        var kAtt = new CheckBox { Content = "Attivo", IsChecked = u.Attivo, Margin = new Thickness(0, 6, 0, 6) };
        var tPwd = new PasswordBox { Margin = new Thickness(0, 0, 0, 10) };
        p.Children.Add(new TextBlock { Text = "Username *" }); p.Children.Add(tUser);
        p.Children.Add(new TextBlock { Text = "Ruolo" }); p.Children.Add(cRuolo);
        p.Children.Add(kAtt);
        // Id 0 marks a user not yet saved: such a user needs a password, while an existing one
        // keeps its stored hash when the box is left empty.
        p.Children.Add(new TextBlock { Text = u.Id == 0 ? "Password *" : "Nuova password (vuota: resta quella attuale)" }); p.Children.Add(tPwd);
        var pu = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var ok = new Button { Content = "Salva", Width = 100 };
        var no = new Button { Content = "Annulla", Width = 100, Style = (Style)Application.Current.FindResource("BtnGhost") };
        pu.Children.Add(no); pu.Children.Add(ok);
        p.Children.Add(pu);
        w.Content = p;
        // res is set only by a Salva that passes every check; Annulla or closing the window leaves
        // it false.
        bool res = false;
        ok.Click += (_, _) =>
        {
            var nome = tUser.Text.Trim();
            if (nome == "") { Dialogs.Errore("Username obbligatorio."); return; }
            // The login finds users by username, so two users can't share one.
            if (db.Utenti.Any(x => x.Username == nome && x.Id != u.Id)) { Dialogs.Errore($"Username '{nome}' già in uso."); return; }
            // A password of only whitespace counts as none; a real one is hashed exactly as typed,
            // without trimming.
            bool nuovaPassword = !string.IsNullOrWhiteSpace(tPwd.Password);
            if (u.Id == 0 && !nuovaPassword) { Dialogs.Errore("Password obbligatoria per un nuovo utente."); return; }
            // u is changed only here, after every check, so a failed check leaves the entity as it
            // was.
            u.Username = nome; u.Ruolo = (RuoloUtente)cRuolo.SelectedItem; u.Attivo = kAtt.IsChecked == true;
            if (nuovaPassword) { u.PasswordHash = PasswordService.Hash(tPwd.Password); u.DeveCambiarePassword = true; }
            // Setting DialogResult closes the modal window and lets ShowDialog return.
            res = true; w.DialogResult = true;
        };
        no.Click += (_, _) => w.DialogResult = false;
        w.ShowDialog();
        return res;
    }
}
