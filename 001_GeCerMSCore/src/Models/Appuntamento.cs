using System.ComponentModel.DataAnnotations.Schema;

namespace GeCerMS.Core.Models;

/// <summary>Agenda visite. Un appuntamento può riguardare anche un paziente non in anagrafica.</summary>
public enum TipoAppuntamento { Visita, CertificatoSportivo, ECG, Controllo, Altro }
public enum StatoAppuntamento { Programmato, Eseguito, Annullato }

public class Appuntamento
{
    public int Id { get; set; }

    public DateTime DataOra { get; set; } = DateTime.Today.AddHours(9);
    public int DurataMinuti { get; set; } = 30;

    // Null = paziente non in anagrafica (resta solo il nome).
    public int? PazienteId { get; set; }

    public string PazienteNome { get; set; } = "";

    public TipoAppuntamento Tipo { get; set; }
    public StatoAppuntamento Stato { get; set; }
    public string Note { get; set; } = "";

    public DateTime DataCreazione { get; set; } = DateTime.Now;

    // Calcolati.
    [NotMapped] public DateTime OraFine => DataOra.AddMinutes(DurataMinuti);
}
