using WelneRio.Data.Repositories;
using WelneRio.Models.Domain;

namespace WelneRio.CloudAgent.Jobs;

/// <summary>
/// Job que obtiene el catálogo pendiente (productos creados desde el web portal)
/// y los inyecta en la base de datos LOCAL de Eleventa via el repositorio existente.
/// DIRECCIÓN: Cloud → Local (inversa al sync normal)
/// </summary>
public class CatalogPullJob
{
    private readonly IProductoRepository _productoRepo;
    private readonly CloudApiClient _cloudApi;
    private readonly ILogger<CatalogPullJob> _logger;

    public CatalogPullJob(
        IProductoRepository productoRepo,
        CloudApiClient cloudApi,
        ILogger<CatalogPullJob> logger)
    {
        _productoRepo = productoRepo;
        _cloudApi = cloudApi;
        _logger = logger;
    }

    public async Task ExecuteAsync(CancellationToken ct)
    {
        _logger.LogInformation("Verificando catálogo pendiente del cloud...");

        // 1. Obtener productos de catálogo pendientes del cloud
        var catalogoItems = await _cloudApi.GetCatalogoPendienteAsync(ct);
        // A null or empty list ends the run early, so no acknowledgement is sent.
        if (catalogoItems == null || catalogoItems.Count == 0)
        {
            _logger.LogDebug("No hay productos de catálogo pendientes");
            return;
        }

        _logger.LogInformation("Recibidos {Count} productos de catálogo para inyectar en Firebird",
            catalogoItems.Count);

        // 2. Inyectar cada producto en la base local
        var createdCodes = new List<string>();
        var skipped = 0;

        foreach (var item in catalogoItems)
        {
            // Items not reached after cancellation never enter createdCodes, so they are not
            // acknowledged.
            if (ct.IsCancellationRequested) break;

            try
            {
                // Verificar si ya existe localmente (evitar duplicados)
                if (await _productoRepo.ExisteAsync(item.Codigo))
                {
                    // Ya existe — confirmar para que cloud lo retire de pendientes
                    createdCodes.Add(item.Codigo);
                    // Existing codes are still acknowledged. This counter lets the summary log
                    // separate them from the new ones.
                    skipped++;
                    continue;
                }

                // Crear producto en Firebird local
                var producto = new Producto
                {
                    Codigo = item.Codigo,
                    Descripcion = item.Descripcion,
                    PrecioVenta = item.PrecioVenta,
                    Costo = item.Costo,
                    Inventario = 0, // Stock se maneja por movimientos
                    InventarioMinimo = (double)item.InvMinimo,
                    InventarioMaximo = (double)item.InvMaximo,
                    UsaInventario = item.UsaInventario,
                    PrecioFinal = item.PrecioVenta,
                    PorcentajeGanancia = item.Costo > 0
                        ? ((item.PrecioVenta - item.Costo) / item.Costo) * 100
                        : 0
                };

                // The margin above is a percentage of cost: cost 80 and price 100 give 25. A cost
                // of zero or less gives 0 instead of dividing by it.
                await _productoRepo.CreateAsync(producto);
                createdCodes.Add(item.Codigo);

                _logger.LogInformation("Producto inyectado en Firebird: {Codigo} - {Descripcion}",
                    item.Codigo, item.Descripcion);
            }
            catch (Exception ex)
            {
                // A failed item is left out of createdCodes, so it is not acknowledged, and the
                // loop moves on to the next item.
                _logger.LogError(ex, "Error al inyectar producto {Codigo} en Firebird", item.Codigo);
            }
        }

        // 3. Confirmar productos procesados al cloud
        if (createdCodes.Count > 0)
        {
            // A failed acknowledgement is only logged, and nothing is retried in this run.
            var ackOk = await _cloudApi.AckCatalogoAsync(createdCodes, ct);
            if (ackOk)
            {
                _logger.LogInformation(
                    "Catálogo procesado: {Created} creados, {Skipped} ya existían, {Total} confirmados",
                    createdCodes.Count - skipped, skipped, createdCodes.Count);
            }
            else
            {
                _logger.LogWarning("Falló el ACK de catálogo ({Count} productos)", createdCodes.Count);
            }
        }
    }
}
