/*
 * Main shell window that shows the current user, licence status and database path, and swaps views
 * into a host area. Sidebar clicks and view callbacks both go through VaiByTag, which builds a
 * view for the tag and has Vai highlight the matching sidebar button. Two fields are shared:
 * _active holds the highlighted button, and _tagCorrente holds the last tag so the current view
 * can be rebuilt after registration. Menu handlers back up or restore the database, where a
 * restore restarts the process, and open the registration, tariff and info dialogs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GeCerMS.App.Services;
using GeCerMS.App.Views;
using Microsoft.Win32;

namespace GeCerMS.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null only before the first Vai call, so that call has no previous button to reset.
    /// </summary>
    private Button? _active;
    private string _tagCorrente = "dash";

    public MainWindow()
    {
        InitializeComponent();
        LblUtente.Text = $"{Sessione.UtenteCorrente?.Username} ({Sessione.UtenteCorrente?.Ruolo})";
        AggiornaStatoLicenza();
        LblDb.Text = "DB: " + Sessione.DbPath;
        // Opens the dashboard through Vai directly, which matches the initial "dash" tag. Naviga
        // is passed so the dashboard can open other views.
        Vai(BtnDash, new DashboardView(Naviga));
    }

    private void AggiornaStatoLicenza()
    {
        if (Sessione.Registrato)
        {
            // Only Item1 of the tuple read from the registry is shown in the label.
            var st = Core.Services.LicenzaService.LeggiDaRegistro().Item1;
            LblLic.Text = "✔ Registrato (" + st + ")";
            LblLic.Foreground = System.Windows.Media.Brushes.LightGreen;
        }
        else
        {
            LblLic.Text = "⚠ NON registrato (max 3+3)";
            LblLic.Foreground = System.Windows.Media.Brushes.Orange;
        }
    }

    private void Vai(Button b, UserControl v)
    {
        // Both style keys must exist in the resources, since FindResource throws when a key is
        // missing.
        if (_active != null) _active.Style = (Style)FindResource("NavIdle");
        _active = b;
        b.Style = (Style)FindResource("NavActive");
        Host.Content = v;
    }
    // naviga per tag
    private void VaiByTag(string tag) => VaiByTag(tag, null);
    /// <summary>
    /// The filter reaches only the patient and certificate views; the other views ignore it.
    /// </summary>
    public void Naviga(string tag, string? filtro = null) => VaiByTag(tag, filtro);
    private void VaiByTag(string tag, string? filtro)
    {
        _tagCorrente = tag;
        // Every navigation creates a new view instance, so a view keeps no state between visits.
        // Any unknown tag falls back to the dashboard.
        UserControl v = tag switch
        {
            "paz" => new PazientiView(filtro),
            "cert" => new CertificatiView(filtro),
            "ag" => new AgendaView(),
            "fat" => new FattureView(),
            "med" => new MediciView(),
            "set" => new ImpostazioniView(),
            _ => new DashboardView(Naviga)
        };
        // If no sidebar button carries the tag, BtnDash is highlighted while the requested view is
        // shown.
        Button? b = null;
        foreach (var child in SidePanel.Children)
            if (child is Button bb && bb.Tag as string == tag) { b = bb; break; }
        Vai(b ?? BtnDash, v);
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        // Accepts any FrameworkElement with a string Tag, so menu items can reuse this handler.
        if (sender is FrameworkElement fe && fe.Tag is string tag) VaiByTag(tag);
    }

    // ---------- Backup / Ripristino ----------
    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new SaveFileDialog
            {
                Title = "Salva backup GeCMeS",
                FileName = $"gecmes-backup-{DateTime.Now:yyMMdd-HHmmss}.zip",
                Filter = "Backup ZIP (*.zip)|*.zip",
                DefaultExt = ".zip"
            };
            // A cancelled dialog returns silently, without any message.
            if (dlg.ShowDialog() != true) return;
            Data.DatabaseService.BackupDatabase(Sessione.DbPath, dlg.FileName);
            Dialogs.Successo($"Backup creato:\n{dlg.FileName}");
        }
        catch (Exception ex) { Dialogs.Errore("Backup fallito:\n" + ex.Message); }
    }

    private void MenuRestore_Click(object sender, RoutedEventArgs e)
    {
        // The rights check runs before any dialog opens.
        if (!Diritti.Richiedi(Diritti.DbCondivisoRestore, "ripristino database: Admin")) return;
        var dlg = new OpenFileDialog
        {
            Title = "Importa database GeCMeS",
            Filter = "Database SQLite (*.db;*.db3)|*.db;*.db3|Tutti i file (*.*)|*.*"
        };
        if (dlg.ShowDialog() != true) return;
        // A null result means the file is valid; otherwise the result is the error text shown to
        // the user.
        string? errore = Data.DatabaseService.VerificaDatabase(dlg.FileName);
        if (errore != null) { 
            Dialogs.Errore("Importazione annullata:\n" + errore); 
            return;
        }
        if (!Dialogs.Conferma($"Il database '{dlg.FileName}' è valido.\n\nConfermi il ripristino? Il database attuale verrà prima salvato come gecmes-backup-DATA-ORA.db nella stessa cartella.\nContinuare?")) return;
        try
        {
            // Returns the path of the saved previous file, or an empty string when there was none.
            string vecchio = Data.DatabaseService.RipristinaDatabase(dlg.FileName, Sessione.DbPath);
            Dialogs.Info($"Database ripristinato.\nVecchio file: {(vecchio == "" ? "(nessuno)" : vecchio)}\n\nL'app verrà riavviata.");
            // riavvia app
            var exe = Environment.ProcessPath;
            // The new process is started before shutdown. If ProcessPath is null, the app just
            // closes.
            if (exe != null) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true });
            Application.Current.Shutdown();
        }
        catch (Exception ex) 
        {
            Dialogs.Errore("Ripristino fallito:\n" + ex.Message);
        }
    }

    private void MenuRegistrazione_Click(object sender, RoutedEventArgs e)
    {
        if (!Diritti.Richiedi(Diritti.Registrazione, "registrazione: Admin")) return;
        RegistrazioneWindow rw = new RegistrazioneWindow();
        // On success the current view is rebuilt so it reflects the new licence; on cancel only
        // the label is refreshed.
        if (rw.ShowDialog() == true) { AggiornaStatoLicenza(); VaiByTag(_tagCorrente); }
        else AggiornaStatoLicenza();
    }

    private void MenuTariffario_Click(object sender, RoutedEventArgs e)
    {
        // Opens a modal dialog whose result is not used.
        VociWindow vw = new VociWindow();
        vw.ShowDialog();
    }
    private void MenuInfo_Click(object sender, RoutedEventArgs e) { InfoWindow iw = new InfoWindow(); iw.ShowDialog(); }
    private void Esci_Click(object sender, RoutedEventArgs e) => Close();
}
