/*
 * Checks the local database connection, reduces the outcome to the string "ok" or "error", and
 * sends it to the cloud through CloudApiClient.HeartbeatAsync. The method's return value reports
 * whether that cloud call succeeded, not whether the database is reachable.
 */
using WelneRio.Data;

namespace WelneRio.CloudAgent.Jobs;

/// <summary>
/// Job que envía heartbeat al cloud.
/// También verifica la conexión a Firebird.
/// </summary>
public class HeartbeatJob
{
    private readonly IFirebirdContext _dbContext;
    private readonly CloudApiClient _cloudApi;
    private readonly ILogger<HeartbeatJob> _logger;

    public HeartbeatJob(
        IFirebirdContext dbContext,
        CloudApiClient cloudApi,
        ILogger<HeartbeatJob> logger)
    {
        _dbContext = dbContext;
        _cloudApi = cloudApi;
        _logger = logger;
    }

    public async Task<bool> ExecuteAsync(CancellationToken ct)
    {
        // Verificar Firebird
        string estadoFirebird;
        // An exception from the connection test is turned into "error" rather than propagated, so
        // a database failure still produces a heartbeat that reports it.
        try
        {
            var ok = await _dbContext.TestConnectionAsync();
            estadoFirebird = ok ? "ok" : "error";
        }
        catch
        {
            estadoFirebird = "error";
        }

        var success = await _cloudApi.HeartbeatAsync(estadoFirebird, ct);

        if (success)
        {
            _logger.LogDebug("Heartbeat enviado (Firebird: {Estado})", estadoFirebird);
        }
        else
        {
            _logger.LogWarning("Falló el envío de heartbeat al cloud");
        }

        // A false result here means the cloud did not accept the heartbeat, even when the database
        // check returned "ok".
        return success;
    }
}
