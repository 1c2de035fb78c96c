/*
 * Shows a save dialog limited to Excel files and forwards each message helper to MessaggioWindow
 * with a fixed title based on "GeCMeS"; the two registration helpers pass only the message.
 */
using System.Windows;
using GeCerMS.App.Views;

namespace GeCerMS.App.Services;

/// <summary>Helper per dialog standard.</summary>
public static class Dialogs
{
    public static string? SalvaExcel(string nome)
    {
        var d = new Microsoft.Win32.SaveFileDialog
        {
            FileName = nome,
            Filter = "Excel (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
        };
        // ShowDialog returns a nullable bool, so comparing with true maps both cancel (false) and
        // null to a null path; callers must treat null as "no file chosen".
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public static void Info(string msg) => MessaggioWindow.Info(msg, "GeCMeS");
    public static void Successo(string msg) => MessaggioWindow.Successo(msg, "GeCMeS");
    public static void Avviso(string msg) => MessaggioWindow.Avviso(msg, "GeCMeS — attenzione");
    public static void Errore(string msg) => MessaggioWindow.Errore(msg, "GeCMeS — errore");
    public static bool Conferma(string msg) => MessaggioWindow.Conferma(msg, "GeCMeS — conferma");
    public static void AvvisoRegistrazione(string msg) => MessaggioWindow.AvvisoRegistrazione(msg);
    public static void ErroreRegistrazione(string msg) => MessaggioWindow.ErroreRegistrazione(msg);
}
