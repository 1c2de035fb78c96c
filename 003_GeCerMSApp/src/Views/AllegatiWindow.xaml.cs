/*
 * Lists the files attached to one patient and lets the user add, open and remove them. Added files
 * are copied into an Allegati folder, under a subfolder named by patient id, beside the database
 * file. Each Allegato row stores that path relative to the database folder, and Apri_Click
 * resolves it against the same folder. New attachments take the certificate id given to the
 * constructor, but the list shows all of the patient's attachments whatever their certificate.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GeCerMS.App.Services;
using GeCerMS.Core.Models;
using GeCerMS.Data;

namespace GeCerMS.App.Views;

public partial class AllegatiWindow : Window
{
    private readonly int _pazienteId;
    private readonly int? _certId;

    public AllegatiWindow(int pazienteId, int? certId)
    {
        InitializeComponent();
        _pazienteId = pazienteId;
        _certId = certId;
        using var db = new AppDbContext(Sessione.DbPath);
        var pz = db.Pazienti.Find(pazienteId);
        // If the patient is not found, the title shows only the prefix.
        LblTit.Text = "Cartella clinica — " + pz?.CognomeNome;
        Carica();
    }

    private string Cartella()
    {
        // Called before each use so the folder exists. CreateDirectory does nothing when it is
        // already there.
        var dir = Path.Combine(Path.GetDirectoryName(Sessione.DbPath)!, "Allegati", _pazienteId.ToString());
        Directory.CreateDirectory(dir);
        return dir;
    }

    private void Carica()
    {
        using var db = new AppDbContext(Sessione.DbPath);
        Grd.ItemsSource = db.Allegati.Where(a => a.PazienteId == _pazienteId)
            .OrderByDescending(a => a.DataCaricamento).ToList();
    }

    private Allegato? Sel => Grd.SelectedItem as Allegato;

    private void Aggiungi_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Multiselect = true };
        if (dlg.ShowDialog() != true) return;
        using var db = new AppDbContext(Sessione.DbPath);
        int n = 0;
        foreach (var src in dlg.FileNames)
        {
            var nome = Path.GetFileName(src);
            // A timestamp prefix keeps same-named uploads apart, and the file's place in the
            // selection keeps apart two files with the same name chosen in one upload.
            var dest = Path.Combine(Cartella(), $"{DateTime.Now:yyyyMMdd_HHmmss}_{n++}_{nome}");
            // If a copy throws, SaveChanges below is never reached and no row of this upload is
            // stored, while the files already copied stay in the folder.
            File.Copy(src, dest, overwrite: true);
            db.Allegati.Add(new Allegato
            {
                PazienteId = _pazienteId,
                CertificatoId = _certId,
                NomeOriginale = nome,
                PathArchiviato = Path.GetRelativePath(Path.GetDirectoryName(Sessione.DbPath)!, dest),
                Descrizione = ""
            });
        }
        db.SaveChanges();
        Carica();
    }

    private void Apri_Click(object sender, RoutedEventArgs e)
    {
        if (Sel is null) return;
        var root = Path.GetDirectoryName(Sessione.DbPath)!;
        var path = Path.Combine(root, Sel.PathArchiviato);
        if (!File.Exists(path)) { Dialogs.Errore("File non trovato:\n" + path); return; }
        // UseShellExecute lets the operating system open the file with its associated program
        // instead of trying to run it as an executable.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    }

    private void Rimuovi_Click(object sender, RoutedEventArgs e)
    {
        if (Sel is null) return;
        if (!Dialogs.Conferma("Rimuovere allegato?")) return;
        using var db = new AppDbContext(Sessione.DbPath);
        var a = db.Allegati.Find(Sel.Id);
        // Only the database row is removed; this code leaves the archived file on disk.
        if (a != null) { db.Allegati.Remove(a); db.SaveChanges(); }
        Carica();
    }

    private void Cartella_Click(object sender, RoutedEventArgs e)
    {
        // Opens the patient's folder in the shell, creating it first if it does not exist.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Cartella()) { UseShellExecute = true });
    }
}
