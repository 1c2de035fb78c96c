using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GeCerMS.App.Services;
using GeCerMS.Core.Models;
using GeCerMS.Data;

namespace GeCerMS.App.Views;

/// <summary>Archivio pazienti: ricerca, schede, allegati, stampa ed esportazione.</summary>
public partial class PazientiView : UserControl
{
    public PazientiView(string? filtro = null)
    {
        InitializeComponent();
        // The filter must match a CmbFiltro item's text exactly, e.g. "Da ricontattare".
        if (!string.IsNullOrWhiteSpace(filtro))
            foreach (var it in CmbFiltro.Items)
                if (it is ComboBoxItem c && (c.Content?.ToString() ?? "") == filtro)
                { CmbFiltro.SelectedItem = it; break; }
        Carica();
    }
    private Paziente? Sel => Grd.SelectedItem as Paziente;

    private void Carica()
    {
        using var db = new AppDbContext(Sessione.DbPath);
        var q = (TxtSearch.Text ?? "").Trim().ToLower();
        var src = db.Pazienti.AsQueryable();
        if (!string.IsNullOrEmpty(q))
            src = src.Where(p => (p.Cognome + " " + p.Nome + " " + p.CodiceFiscale).ToLower().Contains(q));
        if ((CmbFiltro.SelectedItem as ComboBoxItem)?.Content?.ToString() == "Da ricontattare")
            src = src.Where(p => p.DaRicontattare);
        src = src.OrderBy(p => p.Cognome).ThenBy(p => p.Nome);
        if (Sessione.Registrato)
        {
            LblDemo.Visibility = Visibility.Collapsed;
            Grd.ItemsSource = src.Take(2000).ToList();
        }
        else
        {
            LblDemo.Text = $"⚠ Versione dimostrativa: mostro 3 di {src.Count()} pazienti — File → Registrazione per vederli tutti.";
            LblDemo.Visibility = Visibility.Visible;
            Grd.ItemsSource = src.Take(3).ToList();
        }
    }

    /// <summary>
    /// SelectedIndex set in XAML fires SelectionChanged during InitializeComponent, before the
    /// later controls exist.
    /// </summary>
    private void Filtro_Changed(object s, object e) { if (Grd != null && TxtSearch != null && CmbFiltro != null) Carica(); }

    /// <summary>Grid rows come from a disposed context, so the selected patient is read again.</summary>
    private Paziente? Ricarica()
    {
        if (Sel == null) return null;
        using var db = new AppDbContext(Sessione.DbPath);
        return db.Pazienti.Find(Sel.Id);
    }

    private void Nuovo_Click(object s, RoutedEventArgs e) { if (new PazienteDialog(new Paziente()).ShowDialog() == true) Carica(); }

    private void Modifica_Click(object s, RoutedEventArgs e)
    {
        var p = Ricarica();
        if (p != null && new PazienteDialog(p).ShowDialog() == true) Carica();
    }

    private void Duplica_Click(object s, RoutedEventArgs e)
    {
        var p = Ricarica();
        if (p == null) return;
        // The fresh copy with Id 0 is added by the dialog as a new patient.
        p.Id = 0;
        if (new PazienteDialog(p, true).ShowDialog() == true) Carica();
    }

    private void Allegati_Click(object s, RoutedEventArgs e)
    {
        if (Sel == null) return;
        new AllegatiWindow(Sel.Id, null).ShowDialog();
    }

    private void Scheda_Click(object s, RoutedEventArgs e)
    {
        var p = Ricarica();
        if (p != null) StampaCertificatoService.StampaSchedaPaziente(p);
    }

    private void Excel_Click(object s, RoutedEventArgs e)
    {
        var path = Dialogs.SalvaExcel($"pazienti_{System.DateTime.Now:yyyyMMdd}.xlsx");
        if (path == null) return;
        // Exports exactly the rows shown, so an unregistered copy exports at most three.
        ExcelService.EsportaPazienti((Grd.ItemsSource as System.Collections.Generic.IEnumerable<Paziente>) ?? new Paziente[0], path);
        Dialogs.Info("Esportato:\n" + path);
    }
}
