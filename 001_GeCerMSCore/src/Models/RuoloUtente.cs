namespace GeCerMS.Core.Models;

/// <summary>Ruoli utenti.</summary>
public enum RuoloUtente { Admin, Medico, Segreteria }
