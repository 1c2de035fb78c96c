namespace GeCerMS.Core.Models;

/// <summary>
/// Stato della licenza (tabella Licenza).
/// Il seriale segue il calcolo di LicenzaService.
/// </summary>
public class Licenza
{
    /// <summary>
    /// Defaults to 1, since the table is meant to hold a single licence row.
    /// </summary>
    public int Id { get; set; } = 1;

    /// <summary>Nome registrato.</summary>
    public string NomeUtente { get; set; } = "";

    /// <summary>Seriale a 16 caratteri come da LicenzaService.CalcolaSeriale.</summary>
    public string Seriale { get; set; } = "";

    public DateTime? DataRegistrazione { get; set; }

    /// <summary>
    /// Set by whoever checks the pair; nothing here keeps it in step with Seriale.
    /// </summary>
    public bool Verificata { get; set; }
}
