using GeCerMS.Core.Models;

namespace GeCerMS.App.Services;

/// <summary>
/// Profili utente:
///  Admin  — tutto, inclusa amministrazione (utenti, anagrafiche 0.0, registrazione)
///  Medico — tutto il software operativo, TRANNE amministrazione
///  Segreteria — solo l'attività certificativa/fatturazione
/// </summary>
public static class Diritti
{
    /// <summary>
    /// With no logged-in user, the role falls back to the most restricted profile, Segreteria.
    /// </summary>
    private static RuoloUtente Ruolo => Sessione.UtenteCorrente?.Ruolo ?? RuoloUtente.Segreteria;

    // ── profilo ──
    public static bool Admin => Ruolo == RuoloUtente.Admin;
    public static bool Medico => Ruolo == RuoloUtente.Medico;

    // ── AMMINISTRAZIONE (riservata ad Admin) ──
    public static bool GestireUtenti => Admin;
    public static bool DatiStudio => Admin;
    public static bool DbCondivisoRestore => Admin;
    public static bool Registrazione => Admin;
    public static bool GestireMedici => Admin;

    // ── CLINICO/OPERATIVO (Admin e Medico) ──
    public static bool Tariffario => Admin || Medico;
    /// <summary>
    /// Shared by certificate and invoice deletion, so a change here affects both.
    /// </summary>
    public static bool Eliminare => Admin || Medico; // eliminazione certificati/fatture

    // ── tutti e tre (utente loggato) ──
    public static bool Backup => true;
    public static bool Operativo => true;

    /// <summary>Controllo comodo: avvisa e ritorna false se non abilitato.</summary>
    public static bool Richiedi(bool permesso, string chiaraDescrizione)
    {
        if (permesso) return true;
        Dialogs.Avviso($"Operazione riservata ({chiaraDescrizione}).\nProfilo attuale: {Ruolo}.");
        return false;
    }
}
