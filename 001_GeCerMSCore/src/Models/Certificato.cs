/*
 * Holds a sports medical certificate: it links a patient and a doctor by id, and keeps its own
 * copy of the patient's personal data next to the visit, ECG and issue details. Read-only
 * properties build the display number and classify expiry against today's date.
 */
namespace GeCerMS.Core.Models;

/// <summary>
/// Tipo di certificato medico sportivo.
/// </summary>
public enum TipoCertificato { NonAgonistico, Agonistico }

/// <summary>
/// Certificato medico: i dati anagrafici del paziente vengono copiati nel certificato.
/// </summary>
public class Certificato
{
    public int Id { get; set; }

    // ------- identificativo (anno/numero) -------
    public int Anno { get; set; } = DateTime.Now.Year;
    public int Numero { get; set; }
    /// <summary>
    /// The number is zero-padded to four digits, so Anno 2024 with Numero 7 gives "2024/0007";
    /// numbers above 9999 print in full.
    /// </summary>
    public string NumeroCompleto => $"{Anno}/{Numero:0000}";

    public TipoCertificato Tipo { get; set; }

    // ------- relazioni -------
    public int PazienteId { get; set; }
    public Paziente? Paziente { get; set; }
    public int MedicoId { get; set; }
    public Medico? Medico { get; set; }
    // ------- anagrafica congelata -------
    public string CognomeNome { get; set; } = "";
    public DateTime? DataNascita { get; set; }
    public string LuogoNascita { get; set; } = "";
    public string Residenza { get; set; } = "";
    public string CodiceFiscale { get; set; } = "";

    // ------- dati sportivi -------
    public string Sport { get; set; } = "";
    public string SocietaSportiva { get; set; } = "";

    // ------- visita/ECG -------
    public DateTime DataVisita { get; set; } = DateTime.Today;
    public DateTime DataEcg { get; set; } = DateTime.Today;
    public string EsitoEcg { get; set; } = "Nei limiti della norma";

    // ------- emissione -------
    public string LuogoEmissione { get; set; } = "";
    public DateTime DataEmissione { get; set; } = DateTime.Today;
    public DateTime DataScadenza { get; set; } = DateTime.Today.AddYears(1);

    public bool Consegnato { get; set; } = true;
    public string Note { get; set; } = "";

    // ------- verifica -------
    public string CodiceVerifica { get; set; } = "";

    public DateTime DataCreazione { get; set; } = DateTime.Now;

    /// <summary>
    /// Counts as expiring only while not yet expired and with at most 30 days left: expiry 30 days
    /// ahead gives true, 31 days ahead gives false.
    /// </summary>
    public bool InScadenza => !Scaduto && (DataScadenza - DateTime.Today).TotalDays <= 30;
    /// <summary>
    /// Compares dates only, so a certificate expires from the day after DataScadenza.
    /// </summary>
    public bool Scaduto => DataScadenza.Date < DateTime.Today;
}
