using System.IO;
using System.Text.Json;

namespace GeCerMS.Data;

/// <summary>
/// Percorsi dei dati: la cartella Data accanto al programma, oppure il database indicato da
/// gecerms.config.json (così più PC condividono lo stesso file).
/// </summary>
public static class DbPathResolver
{
    public static string DataDir => Path.Combine(AppContext.BaseDirectory, "Data");
    public static string AllegatiDir => Path.Combine(DataDir, "Allegati");

    /// <summary>The "DbPath" of the config file when it sets one, else Data\gecerms.db.</summary>
    public static string Risolvi()
    {
        var config = Path.Combine(AppContext.BaseDirectory, "gecerms.config.json");
        if (File.Exists(config))
        {
            using var json = JsonDocument.Parse(File.ReadAllText(config));
            if (json.RootElement.TryGetProperty("DbPath", out var p) && !string.IsNullOrWhiteSpace(p.GetString()))
                return p.GetString()!;
        }
        return Path.Combine(DataDir, "gecerms.db");
    }
}
