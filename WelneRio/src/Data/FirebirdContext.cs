/*
 * Opens Firebird connections from the configured connection string and checks that the database
 * answers, caching only a success for 60 seconds. Failures are not cached, and
 * InvalidateConnectionCache clears a cached success so the next check queries again.
 */
using WelneRio.Configuration;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace WelneRio.Data;

/// <summary>
/// Contexto de conexión a Firebird con cache de estado
/// </summary>
public class FirebirdContext : IFirebirdContext
{
    private readonly DatabaseSettings _settings;
    private readonly ILogger<FirebirdContext> _logger;
    /// <summary>
    /// Only true is ever stored here, so a failed check is retried on the very next call.
    /// </summary>
    private bool? _lastDbStatus;
    private DateTime _lastDbCheck = DateTime.MinValue;
    private static readonly TimeSpan CacheDuration = TimeSpan.FromSeconds(60);

    public FirebirdContext(IOptions<AppSettings> options, ILogger<FirebirdContext> logger)
    {
        _settings = options.Value.Database;
        _logger = logger;
    }

    /// <summary>
    /// Returns an already opened connection; the caller owns it and must dispose it, as
    /// TestConnectionAsync does with await using.
    /// </summary>
    public async Task<FbConnection> CreateConnectionAsync()
    {
        var connection = new FbConnection(_settings.ConnectionString);
        await connection.OpenAsync();
        return connection;
    }

    public void InvalidateConnectionCache()
    {
        _lastDbStatus = null;
        _lastDbCheck = DateTime.MinValue;
    }

    public async Task<bool> TestConnectionAsync()
    {
        // Example: after a success at 10:00:00, calls until 10:00:59 skip the query, and at
        // 10:01:00 the query runs again.
        if (_lastDbStatus == true && (DateTime.UtcNow - _lastDbCheck) < CacheDuration)
        {
            return true;
        }

        try
        {
            await using var connection = await CreateConnectionAsync();
            await using var command = new FbCommand("SELECT 1 FROM RDB$DATABASE", connection);
            await command.ExecuteScalarAsync();
            
            _lastDbStatus = true;
            _lastDbCheck = DateTime.UtcNow;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al probar conexión con Firebird");
            _lastDbStatus = null;
            return false;
        }
    }
}
