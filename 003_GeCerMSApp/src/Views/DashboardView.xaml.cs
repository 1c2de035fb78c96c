/*
 * Builds the dashboard from the SQLite database. It shows counts on clickable KPI cards, four
 * grids of certificates, patients and today's appointments, current-month invoicing, and a
 * six-month revenue bar chart. Carica clears and rebuilds every dynamic part, so the constructor,
 * Refresh and the double-click handlers can all call it again. A card click hands its target tag
 * and optional filter to the navigation callback. Row double-clicks open an edit dialog and then
 * reload.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using GeCerMS.Core.Models;
using GeCerMS.Data;
using GeCerMS.App.Services;

namespace GeCerMS.App.Views;

public partial class DashboardView : UserControl
{
    private readonly Action<string, string> _nav;   // navigazione da card (tag, filtro)

    public DashboardView(Action<string, string> nav)
    {
        InitializeComponent();
        _nav = nav;
        Carica();
    }

    /// <summary>Ricarica i dati (KPI, liste, grafico fatturato) senza ricostruire la vista.</summary>
    public void Refresh() => Carica();

    private void Carica()
    {
        // A new context is opened on each reload and disposed when Carica returns. Everything
        // bound to the grids is materialized with ToList first, and Include loads each
        // certificate's Paziente with it.
        using var db = new AppDbContext(Sessione.DbPath);

        // ----- KPI -----
        int pazienti = db.Pazienti.Count();
        // The year count uses the Anno field, while the month count uses the year and month of
        // DataEmissione.
        int certAnno = db.Certificati.Count(c => c.Anno == DateTime.Now.Year);
        int certMese = db.Certificati.Count(c => c.DataEmissione.Year == DateTime.Now.Year && c.DataEmissione.Month == DateTime.Now.Month);
        int nonConsegnati = db.Certificati.Count(c => !c.Consegnato);
        var oggi = DateTime.Today;
        // Window includes both ends, today through today plus 30 days. The list is capped at 100,
        // so the card counts the certificates in the database instead.
        var scadenza30 = db.Certificati.Where(c => c.DataScadenza >= oggi && c.DataScadenza <= oggi.AddDays(30));
        var inScadenza = scadenza30.Include(c => c.Paziente)
            .OrderBy(c => c.DataScadenza).Take(100).ToList();
        // This uses strict less-than, so a certificate expiring today falls in the 30-day window,
        // not here.
        int scaduti = db.Certificati.Count(c => c.DataScadenza < oggi);
        int daRicontattare = db.Pazienti.Count(p => p.DaRicontattare);

        LblSub.Text = $"Database SQLite • {pazienti} pazienti • aggiornato al {DateTime.Now:dd/MM/yyyy HH:mm}";
        // KpiCard only appends, so without this Clear every Refresh would add a second set of
        // cards.
        KpiPanel.Children.Clear();
        void KpiCard(string icona, string titolo, string valore, string colore, string tag, string? filtro)
        {
            // Tag holds a (tag, filtro) tuple that the click handler unboxes. The cast there must
            // name exactly ValueTuple<string, string?> or it throws.
            var card = new Border { Style = (Style)FindResource("Card"), Width = 178, Cursor = Cursors.Hand, Tag = (tag, filtro) };
            var intestazione = new StackPanel { Orientation = Orientation.Horizontal };
            intestazione.Children.Add(new TextBlock { Text = icona, FontSize = 15, Margin = new Thickness(0, 0, 6, 0) });
            intestazione.Children.Add(new TextBlock { Text = titolo, Foreground = Brushes.Gray, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
            var innerStack = new StackPanel();
            innerStack.Children.Add(intestazione);
            innerStack.Children.Add(new TextBlock
            {
                Text = valore, FontSize = 26, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colore))
            });
            var stripe = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colore)), Margin = new Thickness(0, 6, 0, 0) };
            innerStack.Children.Add(stripe);
            card.Child = innerStack;
            // Cards built with a null filter pass null as the second argument to _nav.
            card.MouseLeftButtonUp += (_, _) => { var t = ((ValueTuple<string, string?>)card.Tag!); _nav(t.Item1, t.Item2!); };
            ToolTipService.SetToolTip(card, "Apri " + titolo);
            KpiPanel.Children.Add(card);
        }
        KpiCard("👥", "Pazienti", pazienti.ToString(), "#0F6FDE", "paz", null);
        KpiCard("📜", "Certificati anno", certAnno.ToString(), "#6C3FB5", "cert", null);
        KpiCard("🗓", "Certificati mese", certMese.ToString(), "#0E9F8A", "cert", null);
        KpiCard("📥", "Non consegnati", nonConsegnati.ToString(), "#E8930C", "cert", "Non consegnati");
        // scadenza30 is still a query, so Count runs over the whole window. With 150 expiring
        // certificates, the grid list holds 100 and the card shows 150.
        KpiCard("⚠️", "In scadenza 30gg", scadenza30.Count().ToString(), "#C2410C", "cert", "In scadenza");
        KpiCard("⛔", "Scaduti", scaduti.ToString(), "#C0392B", "cert", "Scaduti");
        // Only Programmato appointments are counted. GrdWork lists everything except Annullato, so
        // the card can show fewer than the grid.
        int apptOggi = db.Appuntamenti.Count(a => a.DataOra >= oggi && a.DataOra < oggi.AddDays(1) && a.Stato == StatoAppuntamento.Programmato);
        KpiCard("📅", "Appuntam. oggi", apptOggi.ToString(), "#0284C7", "ag", null);
        KpiCard("📞", "Da ricontattare", daRicontattare.ToString(), "#7C3AED", "paz", "Da ricontattare");

        // Unregistered sessions see only the first 3 rows of each list. Registered ones see up to
        // 100.
        GrdScad.ItemsSource = inScadenza.Take(Sessione.Registrato ? 100 : 3).ToList();
        GrdNonCons.ItemsSource = db.Certificati.Include(c => c.Paziente).Where(c => !c.Consegnato)
            .OrderByDescending(c => c.DataEmissione).Take(Sessione.Registrato ? 100 : 3).ToList();
        GrdRic.ItemsSource = db.Pazienti.Where(p => p.DaRicontattare).OrderBy(p => p.Cognome).Take(Sessione.Registrato ? 100 : 3).ToList();
        var domani = oggi.AddDays(1);
        GrdWork.ItemsSource = db.Appuntamenti.Where(a => a.DataOra >= oggi && a.DataOra < domani && a.Stato != StatoAppuntamento.Annullato).OrderBy(a => a.DataOra).ToList();

        // ----- Fatturazione (mese corrente) -----
        var inizioMese = new DateTime(oggi.Year, oggi.Month, 1);
        // There is only a lower bound: any non-cancelled invoice dated from the first of this
        // month onward is included.
        var fattureMese = db.Fatture.Where(f => f.DataEmissione >= inizioMese && f.Stato != StatoFattura.Annullata).ToList();
        // These two cards are added after the eight above, so they appear last in KpiPanel.
        KpiCard("🧾", "Fatture mese", fattureMese.Count.ToString(), "#65A30D", "fat", null);
        KpiCard("💶", "Fatturato mese", $"€ {fattureMese.Sum(f => f.Totale):0.00}", "#15803D", "fat", null);

        // ----- Grafico fatturato ultimi 6 mesi (barre) -----
        ChartPanel.Children.Clear();
        // These are the first days of the five previous months plus the current one, oldest first.
        // AddMonths handles the crossing of a year boundary.
        var mesi = Enumerable.Range(0, 6).Select(i => new DateTime(oggi.Year, oggi.Month, 1).AddMonths(-5 + i)).ToList();
        // Each month runs its own query. The cast to double? makes Sum return null for a month
        // with no invoices, and ?? turns that into 0.
        var valori = mesi.Select(m => db.Fatture.Where(f => f.DataEmissione >= m && f.DataEmissione < m.AddMonths(1) && f.Stato != StatoFattura.Annullata).Sum(f => (double?)f.Totale) ?? 0).ToList();
        // The floor of 1 keeps the division safe when all six totals are zero. With totals 500 and
        // 1000, max is 1000 and the bars are 110 and 220 wide.
        double max = Math.Max(valori.Max(), 1);
        for (int i = 0; i < 6; i++)
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
            // The "MMM yy" label is formatted with the current culture's month names.
            var lbl = new TextBlock { Text = mesi[i].ToString("MMM yy"), VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray };
            // The current month (i == 5) gets the darker blue. Any nonzero total gets at least 6
            // pixels: 10 against a max of 1000 scales to 2.2, shown as 6.
            var barra = new Border { Background = i == 5 ? new SolidColorBrush(Color.FromRgb(15, 111, 222)) : new SolidColorBrush(Color.FromRgb(159, 194, 238)), Height = 20, CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, Width = Math.Max(valori[i] / max * 220, valori[i] > 0 ? 6 : 0), Margin = new Thickness(6, 0, 6, 0) };
            var val = new TextBlock { Text = $"€ {valori[i]:0.00}", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold };
            Grid.SetColumn(lbl, 0); Grid.SetColumn(barra, 1); Grid.SetColumn(val, 2);
            row.Children.Add(lbl); row.Children.Add(barra); row.Children.Add(val);
            ChartPanel.Children.Add(row);
        }
    }

    /// <summary>
    /// Always prints the worklist for today's date.
    /// </summary>
    private void StampaWorklist_Click(object sender, RoutedEventArgs e) => StampaWorklistService.AnteprimaEStampa(DateTime.Today);

    private void ApriCertificato(object? sel)
    {
        // Returns when nothing is selected or the row is not a Certificato.
        if (sel is not Certificato row) return;
        var dlg = new CertificatoDialog(row.Id, false);
        // The dashboard reloads whether the dialog was confirmed or not.
        dlg.ShowDialog();
        Carica();
    }
    private void GrdScad_Double(object sender, MouseButtonEventArgs e) => ApriCertificato((sender as DataGrid)?.SelectedItem);
    private void GrdNonCons_Double(object sender, MouseButtonEventArgs e) => ApriCertificato((sender as DataGrid)?.SelectedItem);
    private void GrdRic_Double(object sender, MouseButtonEventArgs e)
    {
        // The patient is fetched again by Id from a fresh context instead of editing the grid row.
        // If it no longer exists, nothing opens.
        if ((sender as DataGrid)?.SelectedItem is not Paziente p) return;
        using var db = new AppDbContext(Sessione.DbPath);
        var obj = db.Pazienti.Find(p.Id);
        if (obj == null) return;
        var dlg = new PazienteDialog(obj, false);
        // ShowDialog blocks, so the context stays open while the dialog edits obj. Unlike
        // certificates, the view reloads only when the dialog returns true.
        if (dlg.ShowDialog() == true) Carica();
    }
    private void GrdWork_Double(object sender, MouseButtonEventArgs e)
    {
        if ((sender as DataGrid)?.SelectedItem is not Appuntamento a) return;
        // The dialog receives the appointment's day (time stripped) and its Id.
        var dlg = new AppuntamentoDialog(a.DataOra.Date, a.Id);
        if (dlg.ShowDialog() == true) Carica();
    }
}
