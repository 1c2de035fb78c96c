namespace GeCerMS.Core.Models;

/// <summary>Registro di tutte le operazioni significative sul sistema.</summary>
public class AuditLog
{
    public int Id { get; set; }
    /// <summary>
    /// Local time at construction, not UTC.
    /// </summary>
    public DateTime Data { get; set; } = DateTime.Now;

    public string Utente { get; set; } = "";
    public string Azione { get; set; } = "";
    public string Dettagli { get; set; } = "";
}
