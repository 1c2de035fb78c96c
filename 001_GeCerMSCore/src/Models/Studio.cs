namespace GeCerMS.Core.Models;

/// <summary>Dati dello studio (una sola riga), stampati su certificati, fatture e worklist.</summary>
public class Studio
{
    public int Id { get; set; }
    public string Intestazione { get; set; } = "";
    public string Indirizzo { get; set; } = "";
    public string Citta { get; set; } = "";
    public string Telefono { get; set; } = "";
    public string Email { get; set; } = "";
    public string Pec { get; set; } = "";
    public string PartitaIva { get; set; } = "";
}
