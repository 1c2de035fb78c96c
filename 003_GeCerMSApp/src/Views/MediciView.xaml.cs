/*
 * Shows the certifying doctors in a grid, sorted by CognomeNome, and lets the user add, edit or
 * delete them through a small dialog built in code. Each action first checks the GestireMedici
 * right. Each one then opens its own short-lived AppDbContext on Sessione.DbPath, saves, and calls
 * Carica to reload the grid. A doctor who still has certificates is deactivated instead of
 * removed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GeCerMS.App.Services;
using GeCerMS.Core.Models;
using GeCerMS.Data;

namespace GeCerMS.App.Views;

public partial class MediciView : UserControl
{
    public MediciView()
    {
        InitializeComponent();
        Carica();
    }

    /// <summary>
    /// Sel is a detached row from the last Carica, so edits and deletes look the entity up again by
    /// Id in a fresh context.
    /// </summary>
    private Medico? Sel => Grd.SelectedItem as Medico;

    private void Carica()
    {
        using var db = new AppDbContext(Sessione.DbPath);
        Grd.ItemsSource = db.Medici.OrderBy(m => m.CognomeNome).ToList();
    }

    private void Nuovo_Click(object s, RoutedEventArgs e)
    {
        if (!Diritti.Richiedi(Diritti.GestireMedici, "medici certificatori: Admin")) return;
        var m = new Medico();
        // The new Medico is added and saved only when the dialog returns true; otherwise it is
        // simply dropped.
        if (Dialogo(m)) { using var db = new AppDbContext(Sessione.DbPath); db.Medici.Add(m); db.SaveChanges(); Carica(); }
    }
    private void Modifica_Click(object s, RoutedEventArgs e)
    {
        if (!Diritti.Richiedi(Diritti.GestireMedici, "medici certificatori: Admin")) return;
        if (Sel is null) return;
        using var db = new AppDbContext(Sessione.DbPath);
        // The entity comes from this context and is tracked by it, so Dialogo writes straight into
        // it and SaveChanges persists those edits.
        var m = db.Medici.Find(Sel.Id)!;
        if (Dialogo(m)) { db.SaveChanges(); Carica(); }
    }
    private void Elimina_Click(object s, RoutedEventArgs e)
    {
        if (!Diritti.Richiedi(Diritti.GestireMedici, "medici certificatori: Admin")) return;
        if (Sel is null) return;
        using var db = new AppDbContext(Sessione.DbPath);
        // A doctor referenced by any certificate is never removed; the user can only set Attivo to
        // false.
        if (db.Certificati.Any(c => c.MedicoId == Sel.Id))
        {
            if (!Dialogs.Conferma("Medico con certificati: disattivare invece di eliminare?")) return;
            db.Medici.Find(Sel.Id)!.Attivo = false; db.SaveChanges(); Carica(); return;
        }
        if (!Dialogs.Conferma($"Eliminare {Sel.CognomeNome}?")) return;
        var m = db.Medici.Find(Sel.Id);
        // If no row with that Id is found, nothing is removed and the grid is just reloaded.
        if (m is not null) { db.Medici.Remove(m); db.SaveChanges(); }
        Carica();
    }

    private static bool Dialogo(Medico m)
    {
        var w = new Window { Title = "Medico certificatore", Width = 480, Height = 380, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var p = new StackPanel { Margin = new Thickness(14) };
        var t1 = new TextBox { Text = m.CognomeNome };
        var t2 = new TextBox { Text = m.CodiceIdentificativo };
        var t3 = new TextBox { Text = m.Specializzazione };
        var t4 = new TextBox { Text = m.Telefono };
        var t5 = new TextBox { Text = m.Email };
        p.Children.Add(new TextBlock { Text = "Cognome e Nome *" }); p.Children.Add(t1);
        p.Children.Add(new TextBlock { Text = "Codice identificativo (matricola regionale) *" }); p.Children.Add(t2);
        p.Children.Add(new TextBlock { Text = "Specializzazione" }); p.Children.Add(t3);
        p.Children.Add(new TextBlock { Text = "Telefono" }); p.Children.Add(t4);
        p.Children.Add(new TextBlock { Text = "Email" }); p.Children.Add(t5);
        var pu = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var ok = new Button { Content = "Salva", Width = 100 };
        var no = new Button { Content = "Annulla", Width = 100, Style = (Style)Application.Current.FindResource("BtnGhost") };
        pu.Children.Add(no); pu.Children.Add(ok);
        p.Children.Add(pu);
        w.Content = p;
        // res stays false when the window is closed with Annulla or the title-bar close button.
        bool res = false;
        ok.Click += (_, _) =>
        {
            // On failure the dialog stays open and m is untouched, because fields are copied only
            // after this check.
            if (string.IsNullOrWhiteSpace(t1.Text) || string.IsNullOrWhiteSpace(t2.Text))
            { Dialogs.Errore("Nome e codice identificativo obbligatori."); return; }
            m.CognomeNome = t1.Text.Trim(); m.CodiceIdentificativo = t2.Text.Trim();
            m.Specializzazione = t3.Text.Trim(); m.Telefono = t4.Text.Trim(); m.Email = t5.Text.Trim();
            res = true; w.DialogResult = true;
        };
        no.Click += (_, _) => w.DialogResult = false;
        w.ShowDialog();
        return res;
    }
}
