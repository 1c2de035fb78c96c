using GeCerMS.Core.Models;
using GeCerMS.Core.Services;

namespace GeCerMS.App.Services;

/// <summary>
/// Stato globale di sessione: utente loggato + percorso DB + licenza attiva.
/// </summary>
public static class Sessione
{
    public static Utente? UtenteCorrente { get; set; }
    /// <summary>
    /// Empty until set; code that opens the database relies on it being assigned after login.
    /// </summary>
    public static string DbPath { get; set; } = "";

    /// <summary>
    /// Evaluated on every read, not cached.
    /// </summary>
    public static bool Registrato => LicenzaService.E_Registrato();
}
