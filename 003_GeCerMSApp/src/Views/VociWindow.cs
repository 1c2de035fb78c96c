/*
 * Builds in code a window for editing billing items: a form for code, description, price, VAT and
 * active flag, above a read-only grid of all items sorted by code. Selecting a grid row copies
 * that item into the form and into _sel. Saving then updates that item, or inserts a new one when
 * _sel is null, and Elimina deletes it. Each database action opens its own short-lived
 * AppDbContext on Sessione.DbPath. After a save or a delete, the form is cleared and the grid is
 * reloaded. Save and delete both check the Tariffario right first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using GeCerMS.App.Services;
using GeCerMS.Core.Models;
using GeCerMS.Data;

namespace GeCerMS.App.Views;

/// <summary>Gestione voci di fatturazione (tariffario).</summary>
public class VociWindow : Window
{
    private TextBox _tCod = new(), _tDesc = new(), _tPrezzo = new(), _tIva = new();
    private CheckBox _kAtt = new CheckBox { Content = "Attiva", IsChecked = true, VerticalContentAlignment = VerticalAlignment.Center };
    private DataGrid _grd = new() { IsReadOnly = true };
    /// <summary>
    /// The item that a save updates and a delete removes, while null means the next save inserts.
    /// It comes from the grid's list, so changes go through a fresh Find by its Id.
    /// </summary>
    private VoceFatturazione? _sel;

    public VociWindow()
    {
        Title = "Voci tariffario"; Width = 680; Height = 480; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new DockPanel { Margin = new Thickness(10) };
        var form = new WrapPanel();
        DockPanel.SetDock(form, Dock.Top);
        _tCod.Width = 110; _tDesc.Width = 260; _tPrezzo.Width = 90; _tIva.Width = 70;
        Box(form, "Codice", _tCod, 115);
        Box(form, "Descrizione", _tDesc, 265);
        Box(form, "Prezzo €", _tPrezzo, 95);
        Box(form, "IVA %", _tIva, 75);
        var pak = new StackPanel { Width = 90, VerticalAlignment = VerticalAlignment.Bottom };
        pak.Children.Add(_kAtt);
        form.Children.Add(pak);

        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(bar, Dock.Top);
        var bPulisci = new Button { Content = "Nuova", Width = 90 };
        var bSalva = new Button { Content = "Salva", Width = 90 };
        var bElimina = new Button { Content = "Elimina", Width = 90 };
        // FindResource throws if no "BtnDanger" style is defined in the application resources.
        bElimina.Style = (Style)Application.Current.FindResource("BtnDanger");
        bar.Children.Add(bPulisci); bar.Children.Add(bSalva); bar.Children.Add(bElimina);

        _grd.Columns.Add(new DataGridTextColumn { Header = "Codice", Binding = new Binding("Codice"), Width = 100 });
        _grd.Columns.Add(new DataGridTextColumn { Header = "Descrizione", Binding = new Binding("Descrizione"), Width = 280 });
        _grd.Columns.Add(new DataGridTextColumn
        { Header = "Prezzo €", Binding = new Binding("PrezzoUnitario") { StringFormat = "0.00" }, Width = 90 });
        _grd.Columns.Add(new DataGridTextColumn { Header = "IVA %", Binding = new Binding("IvaPerc"), Width = 70 });
        _grd.Columns.Add(new DataGridCheckBoxColumn { Header = "Attiva", Binding = new Binding("Attivo"), Width = 70 });
        // When the selection is cleared, Mostra sets _sel to null but leaves the form text in
        // place, so a following save inserts a new item.
        _grd.SelectionChanged += (_, _) => Mostra();
        // Clearing _sel before the form makes the next save an insert, not an update.
        bPulisci.Click += (_, _) => { _sel = null; Pulisci(); };
        bSalva.Click += (_, _) => SalvaVoce();
        bElimina.Click += (_, _) => EliminaVoce();

        panel.Children.Add(form); panel.Children.Add(bar); panel.Children.Add(_grd);
        Content = panel;
        Carica();
    }

    private void Carica()
    {
        using var db = new AppDbContext(Sessione.DbPath);
        // ToList loads the rows before the context is disposed, so the grid holds plain objects
        // that no longer track changes.
        _grd.ItemsSource = db.VociFatturazione.OrderBy(v => v.Codice).ToList();
    }

    private void Mostra()
    {
        _sel = _grd.SelectedItem as VoceFatturazione;
        if (_sel == null) return;
        _tCod.Text = _sel.Codice; _tDesc.Text = _sel.Descrizione;
        _tPrezzo.Text = _sel.PrezzoUnitario.ToString("0.00");
        // The "0.##" format drops trailing zeros, so 22 shows as "22" and 4.5 shows as 4.5 with
        // the current culture's decimal separator.
        _tIva.Text = _sel.IvaPerc.ToString("0.##");
        _kAtt.IsChecked = _sel.Attivo;
    }

    private void Pulisci()
    { _tCod.Text = _tDesc.Text = _tPrezzo.Text = _tIva.Text = ""; _kAtt.IsChecked = true; }

    private void SalvaVoce()
    {
        // The right is checked before the fields, so a user without it gets the warning even on an
        // empty form.
        if (!Diritti.Richiedi(Diritti.Tariffario, "tariffario: Admin o Medico"))
            return;
        if (string.IsNullOrWhiteSpace(_tCod.Text) || string.IsNullOrWhiteSpace(_tDesc.Text))
        { Dialogs.Errore("Codice e descrizione obbligatori."); return; }
        // First tries the current culture with dots turned into commas, then the invariant culture
        // with commas turned into dots, so "12.50" and "12,50" both give the same price. No
        // thousands separator is taken, so where the comma groups thousands the first try fails.
        if (!double.TryParse(_tPrezzo.Text.Replace('.', ','), NumberStyles.Float, CultureInfo.CurrentCulture, out var prezzo)
            && !double.TryParse(_tPrezzo.Text.Replace(',', '.'),
                NumberStyles.Any, CultureInfo.InvariantCulture, out prezzo))
        { Dialogs.Errore("Prezzo non valido."); return; }
        double iva = 0;
        // The parse result is ignored. Empty or unreadable text saves VAT as 0 with no error,
        // while "4,5" becomes 4.5 once the comma is turned into a dot.
        double.TryParse(_tIva.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out iva);
        using var db = new AppDbContext(Sessione.DbPath);
        // The choice between insert and update rests only on _sel.
        if (_sel == null)
            db.VociFatturazione.Add(new VoceFatturazione
            {
                Codice = _tCod.Text.Trim().ToUpper(), Descrizione = _tDesc.Text.Trim(),
                PrezzoUnitario = prezzo, IvaPerc = iva, Attivo = _kAtt.IsChecked == true,
            });
        else
        {
            var v = db.VociFatturazione.Find(_sel.Id)!;
            // Code is trimmed and upper-cased, so " ab1 " is stored as "AB1". The entity comes
            // from Find, so it is tracked and SaveChanges writes these changes.
            v.Codice = _tCod.Text.Trim().ToUpper(); v.Descrizione = _tDesc.Text.Trim();
            v.PrezzoUnitario = prezzo; v.IvaPerc = iva; v.Attivo = _kAtt.IsChecked == true;
        }
        // _sel is reset along with the form, so the reloaded grid starts with no item pending
        // update.
        db.SaveChanges(); _sel = null; Pulisci(); Carica();
    }

    private void EliminaVoce()
    {
        if (!Diritti.Richiedi(Diritti.Tariffario, "tariffario: Admin o Medico")) return;
        if (_sel == null) return;
        if (!Dialogs.Conferma("Eliminare " + _sel.Codice + "?")) return;
        using var db = new AppDbContext(Sessione.DbPath);
        var v = db.VociFatturazione.Find(_sel.Id);
        // If the row is already gone, nothing is removed, but the form is still cleared and the
        // grid reloaded.
        if (v != null) { db.VociFatturazione.Remove(v); db.SaveChanges(); }
        _sel = null; Pulisci(); Carica();
    }

    /// <summary>
    /// Stacks a label above its control in a panel of fixed width. Each call passes a width
    /// slightly larger than the control's own width, for example 115 for 110, which leaves a gap
    /// between fields.
    /// </summary>
    private static void Box(WrapPanel form, string label, Control c, double w)
    {
        var sp = new StackPanel { Width = w };
        sp.Children.Add(new TextBlock { Text = label });
        sp.Children.Add(c);
        form.Children.Add(sp);
    }
}
