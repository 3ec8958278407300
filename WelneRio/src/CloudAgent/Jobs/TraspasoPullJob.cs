/*
 * Downloads pending inventory transfers from the cloud, applies each article as a local inventory
 * movement and then acknowledges the transfer. Per-article keys in SyncStateDb record what has
 * been applied. If a transfer comes back after a failed acknowledgement or an exception partway
 * through, movements already written are not repeated. Errors are logged per transfer and the loop
 * goes on to the next one.
 */
using WelneRio.Data.Repositories;

namespace WelneRio.CloudAgent.Jobs;

/// <summary>
/// Job que pull traspasos de inventario del cloud (traspasos de salida).
/// Aplica movimientos de inventario local y envía ACK al cloud.
/// </summary>
public class TraspasoPullJob
{
    private readonly IInventarioRepository _inventarioRepo;
    private readonly CloudApiClient _cloudApi;
    private readonly SyncStateDb _stateDb;
    private readonly ILogger<TraspasoPullJob> _logger;

    public TraspasoPullJob(
        IInventarioRepository inventarioRepo,
        CloudApiClient cloudApi,
        SyncStateDb stateDb,
        ILogger<TraspasoPullJob> logger)
    {
        _inventarioRepo = inventarioRepo;
        _cloudApi = cloudApi;
        _stateDb = stateDb;
        _logger = logger;
    }

    public async Task ExecuteAsync(CancellationToken ct)
    {
        _logger.LogInformation("Descargando traspasos pendientes del cloud...");

        var traspasos = await _cloudApi.GetTraspasosPendientesAsync(ct);
        // A null reply and an empty list are handled the same way: nothing is applied and
        // LastTraspasoPull is not updated.
        if (traspasos == null || traspasos.Count == 0)
        {
            _logger.LogDebug("No hay traspasos pendientes del cloud");
            return;
        }

        _logger.LogInformation("Recibidos {Count} traspasos del cloud", traspasos.Count);

        foreach (var traspaso in traspasos)
        {
            if (ct.IsCancellationRequested) break;

            try
            {
                string accion;

                // Only the exact string salida takes this branch; every other Tipo value is
                // handled as an incoming transfer.
                if (traspaso.Tipo == "salida")
                {
                    foreach (var art in traspaso.Articulos)
                    {
                        // Un artículo ya aplicado en un intento anterior (sin ACK) no se aplica otra vez
                        var clave = $"Traspaso{traspaso.Id}:{traspaso.Articulos.IndexOf(art)}";
                        // The key joins transfer id and article position, so the third article of
                        // transfer 7 is Traspaso7:2; any stored value marks it as done.
                        if (_stateDb.GetState(clave) != null) continue;
                        // An outgoing transfer is written as an ajuste movement with the quantity
                        // negated.
                        await _inventarioRepo.InsertarMovimientoDesdeCloudAsync(art.Codigo, "ajuste", -art.Cantidad, art.Costo,
                            $"Traspaso salida #{traspaso.Id}");
                        // The key is written only after the movement call returns, so an exception
                        // from that call leaves the article to be applied on a later pull.
                        _stateDb.SetState(clave, "aplicado");
                    }
                    accion = "salida_ejecutada";
                }
                else
                {
                    foreach (var art in traspaso.Articulos)
                    {
                        var clave = $"Traspaso{traspaso.Id}:{traspaso.Articulos.IndexOf(art)}";
                        if (_stateDb.GetState(clave) != null) continue;
                        await _inventarioRepo.InsertarMovimientoDesdeCloudAsync(art.Codigo, "entrada", art.Cantidad, art.Costo,
                            $"Traspaso entrada #{traspaso.Id}");
                        _stateDb.SetState(clave, "aplicado");
                    }
                    accion = "entrada_ejecutada";
                }

                // Enviar ACK
                var ackEnviado = await _cloudApi.AckTraspasoAsync(traspaso.Id, accion, ct);
                // After a failed ACK the applied keys remain, so if the transfer is pulled again
                // its movements are skipped and only the ACK is repeated.
                if (ackEnviado)
                    _logger.LogInformation("Traspaso {Id} procesado: {Accion} ({ArticuloCount} artículos)", traspaso.Id, accion, traspaso.Articulos.Count);
                else
                    _logger.LogWarning("Traspaso {Id} aplicado localmente pero falló el ACK", traspaso.Id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error al procesar traspaso {Id}", traspaso.Id);
            }
        }

        // This is recorded after the loop even when some transfers failed or the loop was
        // cancelled.
        _stateDb.SetState("LastTraspasoPull", DateTime.UtcNow.ToString("O"));
    }
}
