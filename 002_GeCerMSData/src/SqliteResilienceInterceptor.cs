using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;
using System.Data.Common;

namespace GeCerMS.Data;

/// <summary>
/// Imposta <c>PRAGMA busy_timeout</c> su ogni connessione aperta, così le chiamate
/// verso SQLite <i>aspettano</i> un blocco transitorio invece di fallire subito
/// con "database is locked". Indispensabile poiché più PC accedono allo stesso
/// file (<see href="https://www.sqlite.org/lockingv3.html">locking v3</see>).
/// </summary>
public class SqliteResilienceInterceptor : DbConnectionInterceptor
{
    /// <summary>
    /// In milliseconds: a locked database is retried for up to 10 seconds before SQLITE_BUSY is
    /// reported.
    /// </summary>
    public const int BusyTimeoutMs = 10_000;

    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        try
        {
            using var cmd = connection.CreateCommand();
            // busy_timeout applies per connection, so it has to be set on every open.
            cmd.CommandText = $"PRAGMA busy_timeout={BusyTimeoutMs}";
            cmd.ExecuteNonQuery();
        }
        catch
        {
            // Best-effort: se la PRAGMA non è applicabile lasciamo proseguire.
        }

        base.ConnectionOpened(connection, eventData);
    }
}

/// <summary>
/// Riconosce i codici SQLite transitori, recuperabili con un nuovo tentativo:
/// <c>SQLITE_BUSY</c> (5) e <c>SQLITE_LOCKED</c> (6).
/// </summary>
public static class SqliteErrorCodes
{
    public const int Busy = 5;
    public const int Locked = 6;

    public static bool IsTransient(SqliteException ex)
    {
        // Extended result codes are not unwrapped here, so only the primary values 5 and 6 count
        // as transient.
        return ex.SqliteErrorCode is Busy or Locked;
    }
}
