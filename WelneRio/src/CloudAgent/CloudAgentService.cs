using WelneRio.CloudAgent.Jobs;
using WelneRio.Configuration;
using Microsoft.Extensions.Options;

namespace WelneRio.CloudAgent;

/// <summary>
/// Servicio en segundo plano del agente cloud. Cuando Cloud:Enabled es true ejecuta cada
/// Cloud:SyncIntervalSeconds: heartbeat, sincronización inicial (una sola vez), productos, ventas
/// y la descarga de movimientos, traspasos y catálogo.
/// </summary>
public class CloudAgentService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SyncStateDb _stateDb;
    private readonly CloudSettings _settings;
    private readonly ILogger<CloudAgentService> _logger;

    /// <summary>
    /// Resultado del último heartbeat.
    /// </summary>
    public bool IsConnected { get; private set; }

    /// <summary>
    /// Fin del último ciclo de sincronización completo.
    /// </summary>
    public DateTime? LastSync { get; private set; }

    public CloudAgentService(
        IServiceScopeFactory scopeFactory,
        SyncStateDb stateDb,
        IOptions<CloudSettings> settings,
        ILogger<CloudAgentService> logger)
    {
        _scopeFactory = scopeFactory;
        _stateDb = stateDb;
        _settings = settings.Value;
        _logger = logger;
    }

    /// <summary>
    /// When Cloud:Enabled is false this returns at once and the hosted service does nothing more
    /// until the process restarts.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_settings.Enabled)
        {
            _logger.LogInformation("Agente cloud deshabilitado (Cloud:Enabled = false)");
            return;
        }

        _logger.LogInformation("Agente cloud iniciado: {Url}, cada {Segundos} s", _settings.CloudUrl, _settings.SyncIntervalSeconds);

        while (!stoppingToken.IsCancellationRequested)
        {
            await EjecutarCicloAsync(stoppingToken);

            try
            {
                // The delay starts after the cycle ends, so the real period is the cycle's
                // duration plus SyncIntervalSeconds. Stopping during the delay throws, which ends
                // the loop.
                await Task.Delay(TimeSpan.FromSeconds(_settings.SyncIntervalSeconds), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task EjecutarCicloAsync(CancellationToken ct)
    {
        // Each cycle gets a new scope, so every job and its dependencies are created fresh and
        // disposed when the cycle ends.
        using var scope = _scopeFactory.CreateScope();
        var services = scope.ServiceProvider;

        IsConnected = await EjecutarJobAsync("heartbeat", () => services.GetRequiredService<HeartbeatJob>().ExecuteAsync(ct));
        // If the heartbeat fails, no other job runs and LastSync keeps its old value.
        if (!IsConnected) return;

        // The incremental product and sales jobs are skipped until InitialSyncCompleted is stored.
        // The three pull jobs below run either way.
        if (!_stateDb.GetBoolState("InitialSyncCompleted", false))
        {
            await EjecutarJobAsync("sync inicial", () => services.GetRequiredService<InitialSyncJob>().ExecuteAsync(ct));
        }
        else
        {
            await EjecutarJobAsync("productos", () => services.GetRequiredService<ProductSyncJob>().ExecuteAsync(ct));
            await EjecutarJobAsync("ventas", () => services.GetRequiredService<SalesSyncJob>().ExecuteAsync(ct));
        }

        await EjecutarJobAsync("movimientos", () => services.GetRequiredService<MovementPullJob>().ExecuteAsync(ct));
        await EjecutarJobAsync("traspasos", () => services.GetRequiredService<TraspasoPullJob>().ExecuteAsync(ct));
        await EjecutarJobAsync("catálogo", () => services.GetRequiredService<CatalogPullJob>().ExecuteAsync(ct));

        // This is set even when jobs failed, because EjecutarJobAsync swallows their errors. It
        // uses local time.
        LastSync = DateTime.Now;
    }

    /// <summary>
    /// Ejecuta un job aislando sus errores para que no detengan el resto del ciclo.
    /// </summary>
    private async Task<bool> EjecutarJobAsync(string nombre, Func<Task> job)
    {
        // A job that returns no result counts as successful when it does not throw.
        return await EjecutarJobAsync(nombre, async () => { await job(); return true; });
    }

    /// <summary>
    /// Every exception is logged and turned into false, including OperationCanceledException when
    /// the service is stopping.
    /// </summary>
    private async Task<bool> EjecutarJobAsync(string nombre, Func<Task<bool>> job)
    {
        try
        {
            return await job();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error en el job cloud de {Job}", nombre);
            return false;
        }
    }
}
