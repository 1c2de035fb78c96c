/*
 * Starts the WPF application and wires crash reporting before anything else, so failures during
 * startup are logged too. The database is prepared first and its path stored in the shared
 * session. Next comes either the login dialog or an automatically chosen user. Only then is the
 * main window opened, with a notice when the copy is unregistered. A failure in database setup or
 * main window creation is logged and shown, and the application shuts down.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;
using GeCerMS.Data;

namespace GeCerMS.App
{
    public partial class App : Application
    {
        // Login abilitato: all'avvio viene richiesto l'accesso con utente e password.
        // Impostare a false solo per test (avvio senza credenziali).
        private static readonly bool LOGIN_ABILITATO = true;

        /// <summary>
        /// Resolves to a Data subfolder next to the executable rather than the working directory.
        /// </summary>
        public static string CrashLogPath
            => Path.Combine(AppContext.BaseDirectory, "Data", "crash.log");

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Cattura ogni eccezione non gestita (anche asincrona) e la SCRIVE IN UN
            // FILE, così si sa sempre cosa va storto (anche se non vedi la finestra).
            DispatcherUnhandledException += (_, ex) =>
            { ex.Handled = true; SegnalaCrash("UI", ex.Exception); };
            // This handler cannot mark the exception handled; if the thrown object is not an
            // Exception, the cast yields null and the log entry has no details.
            AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
                SegnalaCrash("Fatal", ex.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (_, ex) =>
                SegnalaCrash("Task", ex.Exception);

            try
            {
                // The returned path must be set before the login branch, since the AppDbContext
                // below opens it through the session.
                Services.Sessione.DbPath = DatabaseBootstrap.EnsureCreated();
            }
            catch (Exception ex)
            {
                SegnalaCrash("Avvio DB", ex);
                Shutdown();
                return;
            }

            if (LOGIN_ABILITATO)
            {
                var login = new Views.LoginWindow();
                // ShowDialog returns bool?, so a cancelled or closed dialog (false or null) exits
                // the application.
                if (login.ShowDialog() != true) { Shutdown(); return; }
            }
            else
            {
                // Senza login: pre-imposta l'utente amministrativo.
                try
                {
                    using var db = new AppDbContext(Services.Sessione.DbPath);
                    // Fallback order is an active admin, then any active user, then an unsaved
                    // in-memory admin, so the session always gets a user.
                    var u = db.Utenti.FirstOrDefault(x => x.Attivo && x.Ruolo == GeCerMS.Core.Models.RuoloUtente.Admin)
                            ?? db.Utenti.FirstOrDefault(x => x.Attivo)
                            ?? new GeCerMS.Core.Models.Utente { Username = "operatore", Ruolo = GeCerMS.Core.Models.RuoloUtente.Admin };
                    Services.Sessione.UtenteCorrente = u;
                }
                catch { Services.Sessione.UtenteCorrente = new GeCerMS.Core.Models.Utente { Username = "operatore", Ruolo = GeCerMS.Core.Models.RuoloUtente.Admin }; }
            }

            try
            {
                MainWindow = new MainWindow();
                // From here, closing the main window ends the application even if other windows
                // remain open.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                MainWindow.Show();

                if (!GeCerMS.App.Services.Sessione.Registrato)
                {
                    GeCerMS.App.Services.Dialogs.AvvisoRegistrazione(
                        $"Versione NON registrata.\n\nPuoi gestire al massimo 3 pazienti e " +
                        $"3 certificati, " +
                        $"e sui certificati comparirà la dicitura VERSIONE NON REGISTRATA.\n\n" +
                        $"Vai su File → Registrazione per registrare la tua copia di GeCMeS " +
                        $"e rimuovere i limiti.");
                }
            }
            catch (Exception ex)
            {
                SegnalaCrash("MainWindow", ex);
                Shutdown();
            }
        }

        /// <summary>Scrive l'errore nel log file e lo mostra (no chiusura muta).</summary>
        public static void SegnalaCrash(string dove, Exception? ex)
        {
            // Produces a line such as "[2024-01-05 09:30:00] UI: System.Exception: ...", with the
            // full exception text including its stack trace.
            var msg = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {dove}: {ex}\n";
            try
            {
                // Write errors are swallowed so that the message box below is still shown.
                Directory.CreateDirectory(Path.GetDirectoryName(CrashLogPath)!);
                File.AppendAllText(CrashLogPath, msg);
            }
            catch { }
            MessageBox.Show(msg, "GeCMeS — errore", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
