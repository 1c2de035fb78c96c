/*
 * Shows the registration status and lets the user enter a name and serial to register the program.
 * The constructor fills the label and fields from the values LicenzaService reads back.
 * Registra_Click checks them with Verifica, writes them to the registry, refreshes the label and
 * closes the window with DialogResult true, while Annulla closes it with false.
 */
using System;
using System.Windows;
using GeCerMS.App.Services;
using GeCerMS.Core.Services;

namespace GeCerMS.App.Views;

public partial class RegistrazioneWindow : Window
{
    public RegistrazioneWindow()
    {
        InitializeComponent();
        AggiornaStato();
    }

    private void AggiornaStato()
    {
        if (Sessione.Registrato)
        {
            // When registered, the label turns green and the fields are prefilled with the stored
            // name and serial.
            var (nome, _) = LicenzaService.LeggiDaRegistro();
            LblStato.Text = $"✔ Software REGISTRATO a: {nome} (uso illimitato)";
            LblStato.Foreground = System.Windows.Media.Brushes.Green;
            T_Nome.Text = nome;
            T_Ser.Text = LicenzaService.LeggiDaRegistro().Item2;
        }
        else
        {
            LblStato.Text = "⚠ Software NON registrato (limiti attivi: 3 pazienti, 3 certificati)";
            LblStato.Foreground = System.Windows.Media.Brushes.DarkOrange;
            var (nome, ser) = LicenzaService.LeggiDaRegistro();
            T_Nome.Text = nome; T_Ser.Text = ser;
        }
    }

    private void Registra_Click(object sender, RoutedEventArgs e)
    {
        var (ok, msg) = LicenzaService.Verifica(T_Nome.Text, T_Ser.Text);
        // A failed check shows the service's message and keeps the window open for correction.
        if (!ok) { Dialogs.Errore(msg); return; }
        try
        {
            // DialogResult is set only after the save succeeds, so a save exception leaves the
            // window open with its old status.
            LicenzaService.SalvaSuRegistro(T_Nome.Text, T_Ser.Text);
            AggiornaStato();
            Dialogs.Successo("Grazie per aver registrato GeCMeS!\nLa tua copia è ora attiva, senza limiti di pazienti e certificati.");
            DialogResult = true;
        }
        catch (Exception ex) { Dialogs.Errore("Salvataggio licenza fallito:\n" + ex.Message); }
    }

    private void Annulla_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Sito_Click(object sender, RoutedEventArgs e)
        => InfoWindow.ApriUrl("https://www.software-house.example/gecmes/registrazione");
}
