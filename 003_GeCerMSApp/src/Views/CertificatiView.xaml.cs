/*
 * Backs a WPF list of certificates. Carica rebuilds the grid from the database, applying the
 * search text and the type and status combo boxes. Every toolbar action that changes data calls it
 * again, so the grid shows the saved state. Each handler opens its own short-lived AppDbContext on
 * Sessione.DbPath, so actions re-read the selected row by Id rather than reusing grid entities.
 * Unregistered sessions see only three rows, with a banner giving the total match count.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GeCerMS.App.Services;
using GeCerMS.Core.Models;
using GeCerMS.Data;
using Microsoft.EntityFrameworkCore;

namespace GeCerMS.App.Views
{
    /// <summary>Elenco e ricerca certificati.</summary>
    public partial class CertificatiView : UserControl
    {
        public CertificatiView(string? statoIniziale = null)
        {
            InitializeComponent();
            // Preselects the status item whose text equals the given string exactly. If nothing
            // matches, the combo keeps its XAML selection.
            if (!string.IsNullOrWhiteSpace(statoIniziale))
                foreach (var it in CmbStato.Items)
                    if (it is ComboBoxItem c && (c.Content?.ToString() ?? "") == statoIniziale)
                    { CmbStato.SelectedItem = it; break; }
            Carica();
        }
        private Certificato? Sel => Grd.SelectedItem as Certificato;

        private void Carica()
        {
            using var db = new AppDbContext(Sessione.DbPath);
            // Search ignores case: the text is trimmed and lowercased here, and the joined fields
            // are lowercased in the query, so "rossi" matches "Rossi".
            var q = (TxtSearch.Text ?? "").Trim().ToLower();
            var src = db.Certificati.Include(c => c.Medico).Include(c => c.Paziente).AsQueryable();
            // Joins name, tax code, sport, doctor name and number with spaces, then matches the
            // text as a substring anywhere in that string.
            if (!string.IsNullOrEmpty(q))
                src = src.Where(c => (c.CognomeNome + " " + c.CodiceFiscale + " " + c.Sport + " " + c.Medico.CognomeNome + " " + c.Numero).ToLower().Contains(q));
            // Type and status filters compare the selected item's display text; no selection or an
            // unlisted text leaves the query unfiltered.
            var tipo = (CmbTipo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            if (tipo == "NonAgonistico") src = src.Where(c => c.Tipo == TipoCertificato.NonAgonistico);
            if (tipo == "Agonistico") src = src.Where(c => c.Tipo == TipoCertificato.Agonistico);
            var stato = (CmbStato.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            var oggi = System.DateTime.Today;
            if (stato == "Validi") src = src.Where(c => c.DataScadenza >= oggi);
            if (stato == "Scaduti") src = src.Where(c => c.DataScadenza < oggi);
            // Counting today as day 0, expiries on days 0 through 30 are kept, while already
            // expired ones are excluded.
            if (stato == "In scadenza") src = src.Where(c => c.DataScadenza >= oggi && c.DataScadenza <= oggi.AddDays(30));
            if (stato == "Non consegnati") src = src.Where(c => !c.Consegnato);
            if (Sessione.Registrato)
            {
                LblDemo.Visibility = Visibility.Collapsed;
                // Sorts newest first by year, then by number, and caps the result at 2000 rows.
                Grd.ItemsSource = src.OrderByDescending(c => c.Anno).ThenByDescending(c => c.Numero).Take(2000).ToList();
            }
            else
            {
                // Counts all matches before truncating, so the banner can report how many the demo
                // hides.
                var tot = src.Count();
                LblDemo.Text = $"⚠ Versione dimostrativa: mostro 3 di {tot} certificati — File → Registrazione per vederli tutti.";
                LblDemo.Visibility = Visibility.Visible;
                Grd.ItemsSource = src.OrderByDescending(c => c.Anno).ThenByDescending(c => c.Numero).Take(3).ToList();
            }
        }

        /// <summary>
        /// The null checks skip events raised during InitializeComponent, before every named
        /// control is assigned.
        /// </summary>
        private void Filtro_Changed(object s, object e) { if (Grd != null && TxtSearch != null && CmbTipo != null && CmbStato != null) Carica(); }

        private void Nuovo_Click(object s, RoutedEventArgs e) { if (new CertificatoDialog(null, false).ShowDialog() == true) Carica(); }
        private void Modifica_Click(object s, RoutedEventArgs e)
        {
            if (Sel == null) return;
            if (new CertificatoDialog(Sel.Id, false).ShowDialog() == true) Carica();
        }
        private void Duplica_Click(object s, RoutedEventArgs e)
        {
            if (Sel == null) return;
            if (new CertificatoDialog(Sel.Id, true).ShowDialog() == true) Carica();   // partenza da esistente
        }

        private void Stampa_Click(object s, RoutedEventArgs e)
        {
            if (Sel == null) return;
            using var db = new AppDbContext(Sessione.DbPath);
            // Re-reads the certificate with its patient from a fresh context, because the grid row
            // came from a disposed one. First throws if the row has since been deleted.
            var c = db.Certificati.Include(x => x.Paziente).First(x => x.Id == Sel.Id);
            StampaCertificatoService.AnteprimaEStampa(c);
        }

        private void Consegnato_Click(object s, RoutedEventArgs e)
        {
            if (Sel == null) return;
            using var db = new AppDbContext(Sessione.DbPath);
            var c = db.Certificati.Find(Sel.Id);
            if (c == null) return;
            // Flips the delivered flag and logs the new value through the same context before
            // SaveChanges.
            c.Consegnato = !c.Consegnato;
            AuditHelper.Log(db, "Toggle consegnato", c.NumeroCompleto + " -> " + c.Consegnato);
            db.SaveChanges();
            Carica();
        }

        private void Elimina_Click(object s, RoutedEventArgs e)
        {
            // Rights are checked before the selection, so a user without delete rights is refused
            // even when nothing is selected.
            if (!Diritti.Richiedi(Diritti.Eliminare, "eliminazione: Admin o Medico")) return;
            if (Sel == null) return;
            if (!Dialogs.Conferma($"Eliminare certificato {Sel.NumeroCompleto}?")) return;
            using var db = new AppDbContext(Sessione.DbPath);
            var x = db.Certificati.Find(Sel.Id);
            if (x != null) { db.Certificati.Remove(x); AuditHelper.Log(db, "Elimina certificato", x.NumeroCompleto); db.SaveChanges(); }   // audit
            Carica();
        }

        private void Excel_Click(object s, RoutedEventArgs e)
        {
            var path = Dialogs.SalvaExcel($"certificati_{System.DateTime.Now:yyyyMMdd}.xlsx");
            if (path == null) return;
            // Exports exactly what the grid shows, so filters, the 2000-row cap and the demo limit
            // all apply. If the source is not a certificate sequence, the export gets an empty
            // array.
            ExcelService.EsportaCertificati((Grd.ItemsSource as System.Collections.Generic.IEnumerable<Certificato>) ?? new Certificato[0], path);
            Dialogs.Info("Esportato:\n" + path);
        }
    }
}
