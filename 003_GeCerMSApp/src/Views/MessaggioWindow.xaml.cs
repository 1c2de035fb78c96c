using System.Windows;
using System.Windows.Controls;

namespace GeCerMS.App.Views;

/// <summary>Tipi di messaggio: icona e colore dell'header.</summary>
public enum TipoMessaggio { Info, Successo, Avviso, Errore, Conferma }

/// <summary>
/// Finestra di dialogo coerente con la UI: header colorato per tipo, titolo, testo ridotto e bottoni
/// grandi (✖ No / ✔ Sì per le conferme). Sostituisce MessageBox nell'app.
/// </summary>
public partial class MessaggioWindow : Window
{
    /// <summary>Pagina di registrazione dell'app (va TENUTO IDENTICO all'URL dell'installer).</summary>
    private const string UrlRegistrazione = "https://www.registrazione.example/gecmes/registrazione";

    /// <summary>
    /// With conferma the bar gets No/Sì. Otherwise it gets OK, plus an optional extra button only
    /// when extraTesto is not blank.
    /// </summary>
    private MessaggioWindow(string titolo, string messaggio, TipoMessaggio tipo, bool conferma,
                            string? extraTesto = null, string? extraUrl = null)
    {
        InitializeComponent();
        LblTit.Text = titolo;
        LblMsg.Text = messaggio;
        (string ico, string? colore) = tipo switch
        {
            TipoMessaggio.Successo => ("✔", "#1E9E5A"),
            TipoMessaggio.Avviso => ("⚠", "#E8930C"),
            TipoMessaggio.Errore => ("✖", "#C0392B"),
            TipoMessaggio.Conferma => ("?", "#0F6FDE"),
            _ => ("ℹ", "#0F6FDE")
        };
        // Info, and any value not listed, falls back to "ℹ" in blue. Every branch yields a hex
        // string, so the conversion below always has a colour to parse.
        Ico.Text = ico;
        IcoBg.Background = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colore)!);

        if (conferma)
        {
            var sì = new Button { Content = "✔ Sì", Width = 110 };
            var no = new Button { Content = "✖ No", Width = 110, Style = (Style)Application.Current.FindResource("BtnGhost") };
            sì.Click += (_, _) => DialogResult = true;
            no.Click += (_, _) => DialogResult = false;
            // No is added first, so Sì sits rightmost in the same place OK takes in the other bar.
            Bar.Children.Add(no);
            Bar.Children.Add(sì);
        }
        else
        {
            // Eventuale bottone di approfondimento (es. pagina di registrazione) prima di OK.
            if (!string.IsNullOrWhiteSpace(extraTesto))
            {
                var ext = new Button
                {
                    Content = extraTesto,
                    Width = 220,
                    Style = (Style)Application.Current.FindResource("BtnGhost")
                };
                // A missing extraUrl is passed on as an empty string.
                ext.Click += (_, _) => InfoWindow.ApriUrl(extraUrl ?? "");
                Bar.Children.Add(ext);
            }
            // OK is added last so it stays rightmost after any extra button.
            var ok = new Button { Content = "OK", Width = 110 };
            ok.Click += (_, _) => DialogResult = true;
            Bar.Children.Add(ok);
        }
    }

    /// <summary>
    /// Returns the DialogResult from ShowDialog. Closing with the title-bar X gives false, so
    /// Conferma treats that the same as No.
    /// </summary>
    private static bool? Mostra(string titolo, string messaggio, TipoMessaggio tipo, bool conferma,
                                string? extraTesto = null, string? extraUrl = null)
    {
        var w = new MessaggioWindow(titolo, messaggio, tipo, conferma, extraTesto, extraUrl);
        try
        {
            // The main window becomes the owner only when it is visible, because WPF refuses an
            // owner that has not been shown. Without an owner, CenterOwner leaves the dialog
            // centred on screen.
            var owner = Application.Current?.MainWindow;
            if (owner is not null && owner.IsVisible) w.Owner = owner;
        }
        catch { /* senza owner resta centrata allo schermo */ }
        return w.ShowDialog();
    }

    /// <summary>Informazione generica ("ℹ").</summary>
    public static void Info(string messaggio, string titolo = "GeCMeS")
        => Mostra(titolo, messaggio, TipoMessaggio.Info, false);

    /// <summary>Operazione eseguita con successo.</summary>
    public static void Successo(string messaggio, string titolo = "GeCMeS")
        => Mostra(titolo, messaggio, TipoMessaggio.Successo, false);

    /// <summary>Avviso / validazione ("⚠").</summary>
    public static void Avviso(string messaggio, string titolo = "GeCMeS — attenzione")
        => Mostra(titolo, messaggio, TipoMessaggio.Avviso, false);

    /// <summary>Errore ("✖").</summary>
    public static void Errore(string messaggio, string titolo = "GeCMeS — errore")
        => Mostra(titolo, messaggio, TipoMessaggio.Errore, false);

    /// <summary>Conferma sì/no ("✖ No" / "✔ Sì"). True se l'utente conferma.</summary>
    public static bool Conferma(string messaggio, string titolo = "GeCMeS — conferma")
        => Mostra(titolo, messaggio, TipoMessaggio.Conferma, true) == true;

    /// <summary>Avviso di versione non registrata, con bottone che apre la pagina di registrazione.</summary>
    public static void AvvisoRegistrazione(string messaggio)
        => Mostra("GeCMeS — versione non registrata", messaggio, TipoMessaggio.Avviso, false,
                  "🌐 Esegui la registrazione…", UrlRegistrazione);

    /// <summary>Errore di versione non registrata, con bottone che apre la pagina di registrazione.</summary>
    public static void ErroreRegistrazione(string messaggio)
        => Mostra("GeCMeS — versione non registrata", messaggio, TipoMessaggio.Errore, false,
                  "🌐 Esegui la registrazione…", UrlRegistrazione);
}
