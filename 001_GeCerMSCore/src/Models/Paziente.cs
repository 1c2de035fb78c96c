/*
 * Holds a patient's personal, contact and clinical-history data, mostly as free text, plus a
 * recall flag, timestamps and privacy consent. CognomeNome and Eta are computed on read from the
 * stored fields. The sex enum's numeric values are fixed explicitly.
 */
namespace GeCerMS.Core.Models;

/// <summary>Sesso del paziente (0=M, 1=F).</summary>
public enum Sesso { M = 0, F = 1 }

/// <summary>Paziente in anagrafica.</summary>
public class Paziente
{
    public int Id { get; set; }
    public Sesso Sesso { get; set; } = Sesso.M;
    public string Cognome { get; set; } = "";
    public string Nome { get; set; } = "";

    /// <summary>Cognome + Nome ("Rossi Mario"), ordinamento usato nelle liste.</summary>
    public string CognomeNome => (Cognome + " " + Nome).Trim();
    public DateTime? DataNascita { get; set; }
    public string LuogoNascita { get; set; } = "";
    public string ProvNascita { get; set; } = "";
    public string CodiceFiscale { get; set; } = "";
    public string Indirizzo { get; set; } = "";
    public string Cap { get; set; } = "";
    public string Citta { get; set; } = "";
    public string ProvResidenza { get; set; } = "";
    public string Telefono { get; set; } = "";
    public string Cellulare { get; set; } = "";
    public string Email { get; set; } = "";
    public string Professione { get; set; } = "";
    public string Asl { get; set; } = "";
    public string GruppoSanguigno { get; set; } = "";
    public string TesseraSanitaria { get; set; } = "";
    public string MedicoBase { get; set; } = "";
    public string Vaccinazioni { get; set; } = "";
    public string Patologie { get; set; } = "";
    public string Interventi { get; set; } = "";
    public string Farmaci { get; set; } = "";
    public string Allergie { get; set; } = "";
    public string Protesi { get; set; } = "";
    public string Handicap { get; set; } = "";
    public string Note { get; set; } = "";
    public bool DaRicontattare { get; set; }
    public string MotivoRicontatto { get; set; } = "";
    public DateTime DataCreazione { get; set; } = DateTime.Now;
    public DateTime DataModifica { get; set; } = DateTime.Now;

    // Privacy GDPR Reg. UE 2016/679
    public bool ConsensoPrivacy { get; set; }
    /// <summary>
    /// Nullable and set separately, so in this class a consent flag can exist without a date.
    /// </summary>
    public DateTime? DataConsensoPrivacy { get; set; }

    /// <summary>Età in anni compiuti; null se data di nascita assente.</summary>
    public int? Eta
    {
        get
        {
            if (DataNascita is null) return null;
            DateTime oggi = DateTime.Today;
            // Start from the difference in years, then subtract one if this year's birthday has
            // not come yet.
            int eta = oggi.Year - DataNascita.Value.Year;
            // Moving today back by eta years lets one date comparison handle month and day
            // together. For a person born in October and checked in June 24 years later, eta
            // starts at 24, the shifted date falls in June, October is later, so the result is 23.
            // Someone born on 29 February gets one year older on 1 March in non-leap years.
            if (DataNascita.Value.Date > oggi.AddYears(-eta)) eta--;
            return eta;
        }
    }
}
