/*
 * Pushes local sales to the cloud in batches, resuming from a sale-id cursor stored in SyncStateDb
 * under LastSalesEleventaId. Each pass reads a batch of sales after the cursor and loads their
 * articles in one batched query. It then maps both into VentaBatchItem records and posts them
 * through CloudApiClient. The cursor moves to the batch's highest id only after a non-null reply,
 * so a failed post leaves those sales to be sent again on the next run.
 */
using WelneRio.Configuration;
using WelneRio.Data.Repositories;
using Microsoft.Extensions.Options;

namespace WelneRio.CloudAgent.Jobs;

/// <summary>
/// Job que sincroniza ventas de Eleventa local al cloud.
/// Lee ventas mayores a ultima sync y las envía en batch.
/// </summary>
public class SalesSyncJob
{
    private readonly IVentasRepository _ventasRepo;
    private readonly CloudApiClient _cloudApi;
    private readonly SyncStateDb _stateDb;
    private readonly CloudSettings _settings;
    private readonly ILogger<SalesSyncJob> _logger;

    public SalesSyncJob(
        IVentasRepository ventasRepo,
        CloudApiClient cloudApi,
        SyncStateDb stateDb,
        IOptions<CloudSettings> settings,
        ILogger<SalesSyncJob> logger)
    {
        _ventasRepo = ventasRepo;
        _cloudApi = cloudApi;
        _stateDb = stateDb;
        _settings = settings.Value;
        _logger = logger;
    }

    public async Task ExecuteAsync(CancellationToken ct)
    {
        // Zero is the starting cursor when no sync has been recorded yet.
        var ultimoId = _stateDb.GetIntState("LastSalesEleventaId", 0);
        _logger.LogInformation("Iniciando sincronización de ventas desde ID {DesdeId}...", ultimoId);

        int totalSynced = 0;
        int desdeId = ultimoId;

        while (!ct.IsCancellationRequested)
        {
            // BatchSize caps each read; cancellation is checked before each read and is also
            // passed to the cloud call.
            var ventas = await _ventasRepo.GetVentasDesdeIdAsync(desdeId, _settings.BatchSize);
            if (ventas.Count == 0) break;

            var ticketIds = ventas.Select(v => v.Id).ToList();
            var articulosPorVenta = await _ventasRepo.GetArticulosDeVentasBatchAsync(ticketIds);

            var batch = new List<VentaBatchItem>();
            foreach (var venta in ventas)
            {
                // A sale with no entry in the article dictionary is sent with an empty article
                // list rather than skipped.
                var articulos = articulosPorVenta.GetValueOrDefault(venta.Id) ?? new List<Models.Domain.VentaArticulo>();

                // Fecha falls back from VendidoEn to CreadoEn to the local clock; trimmed text
                // fields stay null when they are null.
                batch.Add(new VentaBatchItem
                {
                    EleventaId = venta.Id,
                    Folio = venta.Folio.ToString(),
                    Fecha = venta.VendidoEn ?? venta.CreadoEn ?? DateTime.Now,
                    Subtotal = venta.Subtotal,
                    Impuestos = venta.Impuestos,
                    Total = venta.Total,
                    Ganancia = venta.Ganancia,
                    FormaPago = venta.FormaPago?.Trim(),
                    Cancelada = venta.EstaCancelado,
                    Articulos = articulos.Select(a => new VentaArticuloBatchItem
                    {
                        Codigo = a.ProductoCodigo?.Trim(),
                        Descripcion = a.ProductoNombre?.Trim(),
                        Cantidad = (decimal)a.Cantidad,
                        Precio = a.PrecioFinal,
                        Ganancia = a.Ganancia
                    }).ToList()
                });
            }

            var resultado = await _cloudApi.SyncVentasBatchAsync(batch, ct);
            if (resultado == null)
            {
                _logger.LogWarning("Falló sync de ventas en ID {DesdeId}", desdeId);
                break;
            }

            // Using the maximum rather than the last element keeps the cursor right whatever order
            // the repository returns.
            int maxId = ventas.Max(v => v.Id);
            desdeId = maxId;
            totalSynced += batch.Count;

            _logger.LogInformation(
                "Ventas sincronizadas: batch={Count}, insertadas={Ins}, actualizadas={Upd}, errores={Err}",
                batch.Count, resultado.Insertados, resultado.Actualizados, resultado.Errores);

            // The cursor is saved after every accepted batch, so a later failure or cancellation
            // keeps the progress already made.
            _stateDb.SetState("LastSalesEleventaId", maxId.ToString());
            _stateDb.SetState("LastSalesSync", DateTime.UtcNow.ToString("O"));

            // A short batch means nothing more is waiting: with BatchSize 500, 320 rows end the
            // loop here, while exactly 500 cause one more read that ends at the empty check.
            if (ventas.Count < _settings.BatchSize) break;
        }

        _logger.LogInformation("Sincronización de ventas completada: {Total} ventas procesadas", totalSynced);
    }
}
