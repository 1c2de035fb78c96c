/*
 * Creates or edits one appointment record in a modal WPF window. The constructor fills the time
 * and duration pickers, then either sets defaults for a new appointment or loads the stored record
 * named by id into the controls. Importa_Click opens a patient picker built in code, which sets
 * the shared _pazienteId field and the shown name. Salva_Click validates the inputs and joins
 * date, hour and minute into one DateTime. It then adds or updates the record, hands an audit
 * entry to the same context, and saves once before closing with a true result.
 */
using System;
using System.Linq;
using System.Windows;
using GeCerMS.Core.Models;
using GeCerMS.Data;

namespace GeCerMS.App.Views
{
    public partial class AppuntamentoDialog : Window
    {
        /// <summary>
        /// Null means a new appointment. It is set only in the constructor and decides whether
        /// Salva_Click adds a record or updates one.
        /// </summary>
        private readonly int? _id;
        /// <summary>
        /// The linked patient id. Only a loaded record or the picker sets it, so a name typed by
        /// hand keeps the previous value, which may be null, and that value is saved as is.
        /// </summary>
        private int? _pazienteId;

        public AppuntamentoDialog(DateTime giorno, int? id = null)
        {
            InitializeComponent();
            _id = id;
            // Hours 07 to 20 are stored as two-digit strings so they match the "HH" text used when
            // loading, e.g. 9 becomes "09".
            for (int h = 7; h <= 20; h++) C_Ora.Items.Add(h.ToString("00"));
            foreach (var m in new[] { "00","15","30","45" }) C_Min.Items.Add(m);
            foreach (var d in new[] { "15","20","30","45","60" }) C_Dur.Items.Add(d);
            C_Tipo.ItemsSource = Enum.GetValues<TipoAppuntamento>();
            C_Stato.ItemsSource = Enum.GetValues<StatoAppuntamento>();

            // New appointment: use the given day at 09:00 for 30 minutes, type Visita and state
            // Programmato.
            if (id == null)
            {
                D_Data.SelectedDate = giorno.Date;
                C_Ora.SelectedItem = "09"; C_Min.SelectedItem = "00"; C_Dur.Text = "30";
                C_Tipo.SelectedItem = TipoAppuntamento.Visita;
                C_Stato.SelectedItem = StatoAppuntamento.Programmato;
                return;
            }
            // Edit mode reads the record in a short-lived context. The ! assumes an appointment
            // with this id exists.
            using var db = new AppDbContext(Services.Sessione.DbPath);
            var a = db.Appuntamenti.Find(id)!;
            _pazienteId = a.PazienteId;
            D_Data.SelectedDate = a.DataOra.Date;
            // "HH" and "mm" give two-digit text matching the list items, e.g. 14:30 gives "14" and
            // "30".
            C_Ora.SelectedItem = a.DataOra.ToString("HH");
            C_Min.SelectedItem = a.DataOra.ToString("mm");
            C_Dur.Text = a.DurataMinuti.ToString();
            T_Paz.Text = a.PazienteNome;
            C_Tipo.SelectedItem = a.Tipo;
            C_Stato.SelectedItem = a.Stato;
            T_Note.Text = a.Note;
        }

        /// <summary>
        /// Setting DialogResult closes the modal window and returns false to the caller.
        /// </summary>
        private void Annulla_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void Importa_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Window { Title = "Seleziona paziente", Width = 700, Height = 500, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var panel = new System.Windows.Controls.DockPanel();
            var txt = new System.Windows.Controls.TextBox { Margin = new Thickness(8) };
            System.Windows.Controls.DockPanel.SetDock(txt, System.Windows.Controls.Dock.Top);
            var grd = new System.Windows.Controls.DataGrid { Margin = new Thickness(8) };
            grd.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Cognome", Binding = new System.Windows.Data.Binding("Cognome"), Width = 150 });
            grd.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Nome", Binding = new System.Windows.Data.Binding("Nome"), Width = 130 });
            grd.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "CF", Binding = new System.Windows.Data.Binding("CodiceFiscale"), Width = 150 });
            panel.Children.Add(txt); panel.Children.Add(grd);
            dlg.Content = panel;
            // Runs a fresh query in a new context on each call. It lowercases surname, name and
            // fiscal code joined by spaces, so "rossi ma" matches surname Rossi with a name
            // starting "Ma". An empty query lists every patient, sorted by surname and capped at
            // 300.
            void carica()
            {
                using var db = new AppDbContext(Services.Sessione.DbPath);
                var q = txt.Text.Trim().ToLower();
                grd.ItemsSource = db.Pazienti
                    .Where(p => q == "" || (p.Cognome + " " + p.Nome + " " + p.CodiceFiscale).ToLower()
                        .Contains(q))
                    .OrderBy(p => p.Cognome).Take(300).ToList();
            }
            txt.TextChanged += (_, _) => carica();
            grd.MouseDoubleClick += (_, _) =>
            {
                // Only a double-click while a patient row is selected takes effect. It copies the
                // id and CognomeNome and closes the picker. Closing the picker without a choice
                // leaves the current patient unchanged.
                if (grd.SelectedItem is Paziente p)
                {
                    _pazienteId = p.Id;
                    T_Paz.Text = p.CognomeNome;
                    dlg.DialogResult = true;
                }
            };
            // Loads the list once before showing, so the grid is not empty before the first
            // keystroke.
            carica();
            dlg.ShowDialog();
        }

        private void Salva_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order, and the first failure shows its message and keeps the dialog
            // open.
            if (D_Data.SelectedDate is not DateTime dt) { Services.Dialogs.Errore("Data obbligatoria."); return; }
            if (string.IsNullOrWhiteSpace(T_Paz.Text)) { Services.Dialogs.Errore("Paziente obbligatorio."); return; }
            if (!int.TryParse(C_Ora.Text, out int oraN) || !int.TryParse(C_Min.Text, out int minN)) { Services.Dialogs.Errore("Ora non valida."); return; }
            if (!int.TryParse(C_Dur.Text, out int durN) || durN <= 0) { Services.Dialogs.Errore("Durata non valida."); return; }
            // Builds the start time from midnight of the chosen date, e.g. hour 9 and minute 15
            // give 09:15.
            var quando = dt.Date.AddHours(oraN).AddMinutes(minN);
            try
            {
                using var db = new AppDbContext(Services.Sessione.DbPath);
                if (_id == null)
                {
                    db.Appuntamenti.Add(new Appuntamento
                    {
                        DataOra = quando, DurataMinuti = durN,
                        PazienteId = _pazienteId, PazienteNome = T_Paz.Text.Trim(),
                        Tipo = (TipoAppuntamento)C_Tipo.SelectedItem!,
                        Stato = (StatoAppuntamento)C_Stato.SelectedItem!,
                        Note = T_Note.Text.Trim()
                    });
                    // The audit entry uses the same context as the new record, before the single
                    // SaveChanges call below.
                    Services.AuditHelper.Log(db, "Crea appuntamento",
                        $"{quando:dd/MM HH:mm} {T_Paz.Text.Trim()}");
                }
                else
                {
                    var a = db.Appuntamenti.Find(_id)!;
                    a.DataOra = quando; a.DurataMinuti = durN;
                    a.PazienteId = _pazienteId; a.PazienteNome = T_Paz.Text.Trim();
                    a.Tipo = (TipoAppuntamento)C_Tipo.SelectedItem!;
                    a.Stato = (StatoAppuntamento)C_Stato.SelectedItem!;
                    a.Note = T_Note.Text.Trim();
                    Services.AuditHelper.Log(db, "Modifica appuntamento",
                        $"{a.DataOra:dd/MM HH:mm} {a.PazienteNome}");
                }
                // DialogResult becomes true only after a successful save. Any exception shows its
                // message and leaves the dialog open.
                db.SaveChanges();
                DialogResult = true;
            }
            catch (Exception ex) { Services.Dialogs.Errore("Errore salvataggio:\n" + ex.Message); }
        }
    }
}
