/*
 * Checks a username and password against the Utenti table and, on success, records the user in
 * Sessione, logs the access and closes with DialogResult true. A user flagged to change password
 * must first pick a new one through the modal NuovaPassword; the new hash, the cleared flag and
 * the login audit entry are then written by one SaveChanges. Any failure or cancel returns early
 * with nothing saved and the login window still open.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GeCerMS.App.Services;
using GeCerMS.Core.Services;
using GeCerMS.Data;

namespace GeCerMS.App.Views;

/// <summary>Accesso con utente e password; DialogResult true quando l'utente è entrato.</summary>
public partial class LoginWindow : Window
{
    public LoginWindow() => InitializeComponent();

    private void Accedi_Click(object sender, RoutedEventArgs e)
    {
        using var db = new AppDbContext(Sessione.DbPath);
        // Only the username is trimmed; the password is checked exactly as typed.
        var nome = T_User.Text.Trim();
        // Inactive users are not found, so they get the same message as a wrong password.
        var u = db.Utenti.FirstOrDefault(x => x.Attivo && x.Username == nome);
        if (u == null || !PasswordService.Verifica(T_Pwd.Password, u.PasswordHash))
        { Dialogs.Errore("Utente o password non validi."); return; }
        if (u.DeveCambiarePassword)
        {
            // Closing the change window without a valid password leaves the login open.
            var nuova = NuovaPassword();
            if (nuova == null) return;
            u.PasswordHash = PasswordService.Hash(nuova);
            u.DeveCambiarePassword = false;
        }
        // Set before AuditHelper.Log, which records the session user, so the login entry carries
        // the user who has just logged in.
        Sessione.UtenteCorrente = u;
        AuditHelper.Log(db, "Login", u.Username);
        db.SaveChanges();
        DialogResult = true;
    }

    /// <summary>Asks for the new password twice; null when the user gives up.</summary>
    private static string? NuovaPassword()
    {
        var w = new Window { Title = "Cambio password", Width = 360, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        var p = new StackPanel { Margin = new Thickness(14) };
        var p1 = new PasswordBox { Margin = new Thickness(0, 2, 0, 8) };
        var p2 = new PasswordBox { Margin = new Thickness(0, 2, 0, 12) };
        p.Children.Add(new TextBlock { Text = "Al primo accesso la password va cambiata.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        p.Children.Add(new TextBlock { Text = "Nuova password" }); p.Children.Add(p1);
        p.Children.Add(new TextBlock { Text = "Ripeti la nuova password" }); p.Children.Add(p2);
        var pu = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // IsDefault makes the Enter key press Salva.
        var ok = new Button { Content = "Salva", Width = 100, IsDefault = true };
        var no = new Button { Content = "Annulla", Width = 100, Style = (Style)Application.Current.FindResource("BtnGhost") };
        pu.Children.Add(no); pu.Children.Add(ok);
        p.Children.Add(pu);
        w.Content = p;
        string? res = null;
        ok.Click += (_, _) =>
        {
            // Whitespace-only passwords are refused, but a valid one is returned untrimmed.
            if (string.IsNullOrWhiteSpace(p1.Password)) { Dialogs.Errore("La nuova password non può essere vuota."); return; }
            if (p1.Password != p2.Password) { Dialogs.Errore("Le due password non coincidono."); return; }
            // res stays null unless both boxes match, which is how the caller tells a cancel from
            // a change.
            res = p1.Password; w.DialogResult = true;
        };
        no.Click += (_, _) => w.DialogResult = false;
        w.ShowDialog();
        return res;
    }
}
