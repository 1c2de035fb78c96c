/*
 * Shows the appointments of one day in a grid, optionally narrowed by status, and lets the user
 * add, edit, mark done, cancel, reschedule or delete them. The field _giorno is the day on screen.
 * The navigation buttons only move it and the date picker, and Giorno_Changed reloads when the
 * picker's date changes. Each action opens its own short-lived AppDbContext, fetches the selected
 * row again by Id, saves, and then calls Carica so the grid shows the stored state.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GeCerMS.App.Services;
using GeCerMS.Core.Models;
using GeCerMS.Data;

namespace GeCerMS.App.Views;

public partial class AgendaView : UserControl
{
    private DateTime _giorno = DateTime.Today;

    public AgendaView()
    {
        InitializeComponent();
        D_Giorno.SelectedDate = _giorno;
        Carica();
    }

    private Appuntamento? Sel => Grd.SelectedItem as Appuntamento;

    private void Carica()
    {
        // Selection handlers can fire while InitializeComponent is still creating the controls and
        // some named fields are still null; loading is skipped then, and the constructor's own
        // call fills the grid.
        if (Grd == null || D_Giorno == null || CmbStato == null)
            return;
        // The day is the half-open range from midnight to the next midnight, so an appointment at
        // 00:00 of the following day is not counted here.
        var inizio = _giorno.Date;
        var fine = inizio.AddDays(1);
        using var db = new AppDbContext(Sessione.DbPath);
        IQueryable<Appuntamento> q = db.Appuntamenti.Where(a => a.DataOra >= inizio && a.DataOra < fine);
        // With no item selected the text is empty, and any text other than the three statuses
        // below, such as an "all" entry, leaves the query unfiltered.
        var filtro = (CmbStato.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
        if (filtro == "Programmato") q = q.Where(a => a.Stato == StatoAppuntamento.Programmato);
        if (filtro == "Eseguito")    q = q.Where(a => a.Stato == StatoAppuntamento.Eseguito);
        if (filtro == "Annullato")   q = q.Where(a => a.Stato == StatoAppuntamento.Annullato);
        var lista = q.OrderBy(a => a.DataOra).ToList();
        Grd.ItemsSource = lista;
        // The count comes from the already filtered list, so with the "Eseguito" filter it always
        // reads 0 programmati.
        int prog = lista.Count(a => a.Stato == StatoAppuntamento.Programmato);
        LblConta.Text = $"{_giorno:dddd dd/MM/yyyy} — {lista.Count} appuntamenti ({prog} programmati)";
    }

    private void Giorno_Changed(object s, SelectionChangedEventArgs e)
    {
        if (D_Giorno.SelectedDate is { } d)
        {
            _giorno = d.Date;
            Carica();
        }
    }

    private void Filtro_Changed(object s, SelectionChangedEventArgs e) => Carica();

    private void Prev_Click(object s, RoutedEventArgs e)
    {
        _giorno = _giorno.AddDays(-1);
        D_Giorno.SelectedDate = _giorno;
    }

    private void Next_Click(object s, RoutedEventArgs e)
    {
        _giorno = _giorno.AddDays(1);
        D_Giorno.SelectedDate = _giorno;
    }

    private void Oggi_Click(object s, RoutedEventArgs e)
    {
        _giorno = DateTime.Today;
        D_Giorno.SelectedDate = _giorno;
    }

    private void Nuovo_Click(object s, RoutedEventArgs e)
    {
        var d = new AppuntamentoDialog(_giorno, null);
        if (d.ShowDialog() is true)
            Carica();
    }

    private void Modifica_Click(object s, RoutedEventArgs e)
    {
        // The same handler serves the button and a grid mouse event; from the grid, only the left
        // button opens the editor.
        if (s is DataGrid && e is System.Windows.Input.MouseButtonEventArgs mb && mb.ChangedButton != System.Windows.Input.MouseButton.Left) return;
        if (Sel == null)
            return;
        var d = new AppuntamentoDialog(_giorno, Sel.Id);
        if (d.ShowDialog() is true)
            Carica();
    }

    /// <summary>
    /// Grid items come from a disposed context, so the row is loaded again by Id; a row deleted
    /// meanwhile is ignored. The status change and the audit entry are written by the same
    /// SaveChanges.
    /// </summary>
    private void CambiaStato(StatoAppuntamento st, string azione)
    {
        if (Sel == null)
            return;
        using var db = new AppDbContext(Sessione.DbPath);
        var ap = db.Appuntamenti.Find(Sel.Id);
        if (ap == null) return;
        ap.Stato = st;
        AuditHelper.Log(db, azione, $"{ap.DataOra:dd/MM HH:mm} {ap.PazienteNome}");
        db.SaveChanges();
        Carica();
    }

    private void Eseguito_Click(object s, RoutedEventArgs e) => CambiaStato(StatoAppuntamento.Eseguito, "Appuntamento eseguito");

    private void Annulla_Click(object s, RoutedEventArgs e) => CambiaStato(StatoAppuntamento.Annullato, "Appuntamento annullato");

    private void Riprogramma_Click(object s, RoutedEventArgs e)
    {
        if (Sel == null)
            return;
        using var db = new AppDbContext(Sessione.DbPath);
        var ap = db.Appuntamenti.Find(Sel.Id);
        if (ap == null) return;
        // Keeps the time of day and moves the date to today, e.g. 10/03 09:30 becomes today at
        // 09:30; the status goes back to Programmato whatever it was.
        ap.DataOra = DateTime.Today.Add(ap.DataOra.TimeOfDay);
        ap.Stato = StatoAppuntamento.Programmato;
        AuditHelper.Log(db, "Appuntamento riprogrammato", $"{ap.DataOra:dd/MM HH:mm} {ap.PazienteNome}");
        db.SaveChanges();
        _giorno = DateTime.Today;
        D_Giorno.SelectedDate = _giorno;
        Carica();
    }

    private void Elimina_Click(object s, RoutedEventArgs e)
    {
        // The permission check comes before the selection check, so a user without the right is
        // refused even with nothing selected.
        if (!Diritti.Richiedi(Diritti.Eliminare, "eliminazione: Admin o Medico")) return;
        if (Sel == null) return;
        if (!Dialogs.Conferma($"Eliminare l'appuntamento delle {Sel.DataOra:HH:mm} ({Sel.PazienteNome})?")) return;
        using var db = new AppDbContext(Sessione.DbPath);
        var ap = db.Appuntamenti.Find(Sel.Id);
        // If the row is already gone, nothing is deleted and the grid is only reloaded.
        if (ap != null) { db.Appuntamenti.Remove(ap); db.SaveChanges(); }
        Carica();
    }
}
