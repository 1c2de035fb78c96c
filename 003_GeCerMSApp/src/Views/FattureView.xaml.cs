/*
 * Lists invoices from the database in a WPF grid and acts on the selected row. Carica rebuilds the
 * grid from a fresh AppDbContext, filtered by the search text and the state combo. Each action
 * that changes data calls Carica again afterwards, so the grid shows the saved state. Rows in the
 * grid come from a context that is already disposed, so write actions reload the invoice by Id in
 * their own context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GeCerMS.App.Services;
using GeCerMS.Core.Models;
using GeCerMS.Data;
using Microsoft.EntityFrameworkCore;

namespace GeCerMS.App.Views;

public partial class FattureView : UserControl
{
    public FattureView() { InitializeComponent(); Carica(); }

    private Fattura? Sel => Grd.SelectedItem as Fattura;

    private void Carica()
    {
        // Filter change events can fire while InitializeComponent is still creating controls, so
        // Carica returns until all three exist.
        if (Grd == null || TxtSearch == null || CmbStato == null) return;
        using var db = new AppDbContext(Sessione.DbPath);
        var q = TxtSearch.Text.Trim().ToLower();
        IQueryable<Fattura> query = db.Fatture;
        if (!string.IsNullOrEmpty(q))
            query = query.Where(f => (f.ClienteNome + " " + f.ClienteCodiceFiscale + " " + f.Numero + "/" + f.Anno).ToLower().Contains(q));
        // Any other combo text, or no selection, applies no state filter.
        var stato = (CmbStato.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
        if (stato == "Emessa") query = query.Where(f => f.Stato == StatoFattura.Emessa);
        if (stato == "Pagata") query = query.Where(f => f.Stato == StatoFattura.Pagata);
        if (stato == "Annullata") query = query.Where(f => f.Stato == StatoFattura.Annullata);
        // Sorts newest year first, then highest number within a year, and caps the grid at 2000
        // rows.
        Grd.ItemsSource = query.OrderByDescending(f => f.Anno).ThenByDescending(f => f.Numero).Take(2000).ToList();
    }

    private void Filtro_Changed(object s, object e) => Carica();

    private void Nuovo_Click(object s, RoutedEventArgs e)
    {
        if (new FatturaDialog().ShowDialog() == true) Carica();
    }

    private void Modifica_Click(object s, RoutedEventArgs e)
    {
        if (Sel == null) return;
        if (new FatturaDialog(Sel.Id).ShowDialog() == true) Carica();
    }

    private void Duplica_Click(object s, RoutedEventArgs e)
    {
        if (Sel == null) return;
        if (new FatturaDialog(Sel.Id, null, true).ShowDialog() == true) Carica();
    }

    private void Stampa_Click(object s, RoutedEventArgs e)
    {
        if (Sel == null) return;
        StampaFatturaService.AnteprimaEStampa(Sel.Id);
    }

    private void Pagata_Click(object s, RoutedEventArgs e)
    {
        if (Sel == null) return;
        using var db = new AppDbContext(Sessione.DbPath);
        // Reloads the invoice here so this context tracks it and SaveChanges writes the new state.
        var f = db.Fatture.Find(Sel.Id); if (f == null) return;
        // Toggles only between Pagata and Emessa; an Annullata invoice keeps its state.
        if (f.Stato == StatoFattura.Annullata) { Dialogs.Errore("Fattura annullata."); return; }
        f.Stato = f.Stato == StatoFattura.Pagata ? StatoFattura.Emessa : StatoFattura.Pagata;
        AuditHelper.Log(db, "Stato fattura", f.NumeroCompleto + " -> " + f.Stato);
        db.SaveChanges(); Carica();
    }

    private void Elimina_Click(object s, RoutedEventArgs e)
    {
        // The permission check runs before the selection check, so an unauthorized user is refused
        // even with no row selected.
        if (!Diritti.Richiedi(Diritti.Eliminare, "eliminazione: Admin o Medico")) return;
        if (Sel == null) return;
        if (!Dialogs.Conferma("Eliminare fattura " + Sel.NumeroCompleto + "?")) return;
        using var db = new AppDbContext(Sessione.DbPath);
        var f = db.Fatture.Find(Sel.Id);
        if (f != null)
        {
            // Removes the invoice lines along with the invoice, and both are saved in one
            // SaveChanges.
            db.FatturaRighe.Where(r => r.FatturaId == f.Id).ToList().ForEach(r => db.FatturaRighe.Remove(r));
            db.Fatture.Remove(f);
            AuditHelper.Log(db, "Elimina fattura", f.NumeroCompleto);
            db.SaveChanges();
        }
        // Reloads the grid even when the invoice was already gone.
        Carica();
    }

    private void Voci_Click(object s, RoutedEventArgs e) { new VociWindow().ShowDialog(); }

    private void Excel_Click(object s, RoutedEventArgs e)
    {
        var path = Dialogs.SalvaExcel($"fatture_{DateTime.Now:yyyyMMdd}.xlsx"); if (path == null) return;
        // Exports exactly what the grid shows, including the filters and the 2000-row cap. If the
        // grid has no source, nothing is exported.
        ExcelService.EsportaFatture((Grd.ItemsSource as IEnumerable<Fattura>) ?? Array.Empty<Fattura>(), path);
        Dialogs.Info("Esportato:\n" + path);
    }
}
