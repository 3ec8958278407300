/*
 * Downloads the inventory movements the cloud reports as pending since the last pull, applies each
 * one locally, and then acknowledges the processed ones back to the cloud. The stored
 * LastMovementPull time is both the query input and, at the end, overwritten with the current UTC
 * time. Failures are isolated per movement: an exception leaves that movement unacknowledged,
 * while a false result from the repository is acknowledged anyway.
 */
using WelneRio.Data.Repositories;

namespace WelneRio.CloudAgent.Jobs;

/// <summary>
/// Job que descarga movimientos pendientes del cloud y los aplica en Eleventa local.
/// </summary>
public class MovementPullJob
{
    private readonly IInventarioRepository _inventarioRepo;
    private readonly CloudApiClient _cloudApi;
    private readonly SyncStateDb _stateDb;
    private readonly ILogger<MovementPullJob> _logger;

    public MovementPullJob(
        IInventarioRepository inventarioRepo,
        CloudApiClient cloudApi,
        SyncStateDb stateDb,
        ILogger<MovementPullJob> logger)
    {
        _inventarioRepo = inventarioRepo;
        _cloudApi = cloudApi;
        _stateDb = stateDb;
        _logger = logger;
    }

    public async Task ExecuteAsync(CancellationToken ct)
    {
        _logger.LogInformation("Descargando movimientos pendientes del cloud...");

        var lastPull = _stateDb.GetDateTimeState("LastMovementPull");
        // A null result and an empty list are handled alike: the method returns without touching
        // LastMovementPull, so the next pull asks with the same timestamp.
        var movimientos = await _cloudApi.GetMovimientosPendientesAsync(lastPull, ct);

        if (movimientos == null || movimientos.Count == 0)
        {
            _logger.LogDebug("No hay movimientos pendientes del cloud");
            return;
        }

        _logger.LogInformation("Recibidos {Count} movimientos del cloud", movimientos.Count);

        var processedIds = new List<long>();

        foreach (var mov in movimientos)
        {
            // Stopping here still acknowledges the movements processed so far.
            if (ct.IsCancellationRequested) break;

            try
            {
                var aplicado = await _inventarioRepo.InsertarMovimientoDesdeCloudAsync(
                    mov.Codigo,
                    mov.Tipo,
                    mov.Cantidad,
                    mov.Costo,
                    mov.Observaciones);

                if (aplicado)
                {
                    processedIds.Add(mov.Id);
                    _logger.LogInformation("Movimiento cloud aplicado: {Codigo} {Tipo} {Cantidad}",
                        mov.Codigo, mov.Tipo, mov.Cantidad);
                }
                else
                {
                    _logger.LogWarning("No se pudo aplicar movimiento cloud: {Codigo} (producto no encontrado)", mov.Codigo);
                    // Marcar como procesado de todas formas para no reintentar indefinidamente
                    processedIds.Add(mov.Id);
                }
            }
            catch (Exception ex)
            {
                // This movement's id is not added to processedIds, so it is left out of the
                // acknowledgement.
                _logger.LogError(ex, "Error al aplicar movimiento cloud: {Codigo} {Tipo}", mov.Codigo, mov.Tipo);
            }
        }

        // ACK - marcar como procesados en el cloud
        if (processedIds.Count > 0)
        {
            // A failed acknowledgement is only logged; the pull timestamp below is updated either
            // way.
            var ackOk = await _cloudApi.AckMovimientosAsync(processedIds, ct);
            if (ackOk)
            {
                _logger.LogInformation("ACK enviado para {Count} movimientos", processedIds.Count);
            }
            else
            {
                _logger.LogWarning("Falló el ACK de movimientos");
            }
        }

        // The timestamp is set to when processing finished, not to when the download was
        // requested.
        _stateDb.SetState("LastMovementPull", DateTime.UtcNow.ToString("O"));
    }
}
