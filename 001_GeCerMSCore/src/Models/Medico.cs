namespace GeCerMS.Core.Models;

/// <summary>Medico certificatore: firma i certificati.</summary>
public class Medico
{
    public int Id { get; set; }
    public string CognomeNome { get; set; } = "";
    public string CodiceIdentificativo { get; set; } = "";
    public string Specializzazione { get; set; } = "";
    public string Telefono { get; set; } = "";
    public string Email { get; set; } = "";
    /// <summary>
    /// Only active doctors are offered for new certificates; a doctor with certificates is
    /// deactivated instead of deleted.
    /// </summary>
    public bool Attivo { get; set; } = true;
}
