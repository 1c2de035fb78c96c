namespace GeCerMS.Core.Models;

/// <summary>
/// Allegato (documento) caricato per un paziente o un certificato —
/// referti, ECG, esami, PDF di terzi.
/// </summary>
public class Allegato
{
    public int Id { get; set; }

    public int PazienteId { get; set; }
    public Paziente? Paziente { get; set; }

    // Certificato collegato (opzionale, per tracciare l'allegato).
    public int? CertificatoId { get; set; }

    public string NomeOriginale { get; set; } = "";
    /// <summary>
    /// This is the stored copy's path. NomeOriginale keeps the uploaded file name for display.
    /// </summary>
    public string PathArchiviato { get; set; } = "";
    public string Descrizione { get; set; } = "";
    public DateTime DataCaricamento { get; set; } = DateTime.Now;
}
