using GeCerMS.Core.Models;
using GeCerMS.Data;

namespace GeCerMS.App.Services;

/// <summary>
/// Helper per scrivere entry nel log di audit (separato dai metodi del Data layer
/// così serve anche al frontend WPF senza dipendere da metodi pubblici del DAL).
/// </summary>
public static class AuditHelper
{
    /// <summary>
    /// Only adds the entry to the context; nothing is persisted until the caller saves changes on
    /// db.
    /// </summary>
    public static void Log(AppDbContext db, string azione, string dettagli)
    {
        db.Audit.Add(new AuditLog
        {
            Utente = Sessione.UtenteCorrente?.Username ?? "?",
            Azione = azione,
            Dettagli = dettagli
        });
    }
}
