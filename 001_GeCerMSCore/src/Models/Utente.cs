namespace GeCerMS.Core.Models;

/// <summary>Utente del programma: accesso con username e password, diritti dal ruolo.</summary>
public class Utente
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    /// <summary>Formato di PasswordService.Hash: mai la password in chiaro.</summary>
    public string PasswordHash { get; set; } = "";
    public RuoloUtente Ruolo { get; set; }
    /// <summary>An inactive user can't log in.</summary>
    public bool Attivo { get; set; } = true;
    /// <summary>Set when the password was given by someone else; the login asks for a new one.</summary>
    public bool DeveCambiarePassword { get; set; }
}
