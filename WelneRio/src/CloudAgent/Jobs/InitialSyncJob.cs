/*
 * Pushes a full snapshot of local products and recent sales to the cloud in two sequential phases,
 * and returns true only when both finish with no rejected upload and no cancellation. Department
 * and supplier names are loaded once into id-to-name maps and used to enrich every product.
 * Products are paged by row offset. Sales are paged by a cursor on the highest sale id seen, and
 * each sale's line items are fetched separately. Progress counters are written to the state store
 * after every accepted batch, while the completion flag and last-sync timestamps are written only
 * at the very end.
 */
using WelneRio.Configuration;
using WelneRio.Data;
using WelneRio.Data.Repositories;
using WelneRio.Models.Domain;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace WelneRio.CloudAgent.Jobs;

/// <summary>
/// Job de sincronizacion inicial.
/// Se ejecuta SOLO en la primera conexion exitosa al cloud.
/// Envía TODOS los productos y las ventas recientes en batches grandes.
/// </summary>
public class InitialSyncJob
{
    private readonly IProductoRepository _productoRepo;
    private readonly IVentasRepository _ventasRepo;
    private readonly IFirebirdContext _dbContext;
    private readonly CloudApiClient _cloudApi;
    private readonly SyncStateDb _stateDb;
    private readonly CloudSettings _settings;
    private readonly ILogger<InitialSyncJob> _logger;

    public InitialSyncJob(
        IProductoRepository productoRepo,
        IVentasRepository ventasRepo,
        IFirebirdContext dbContext,
        CloudApiClient cloudApi,
        SyncStateDb stateDb,
        IOptions<CloudSettings> settings,
        ILogger<InitialSyncJob> logger)
    {
        _productoRepo = productoRepo;
        _ventasRepo = ventasRepo;
        _dbContext = dbContext;
        _cloudApi = cloudApi;
        _stateDb = stateDb;
        // The options value is read once here, so this instance keeps the batch size and day
        // window it was constructed with.
        _settings = settings.Value;
        _logger = logger;
    }

    /// <summary>
    /// A false result still leaves behind whatever progress counters and last sale id were written
    /// for batches the cloud had already accepted.
    /// </summary>
    public async Task<bool> ExecuteAsync(CancellationToken ct)
    {
        _logger.LogInformation("Iniciando sincronizacion inicial (primera conexion)...");

        // Both loaders catch their own errors and return an empty or partial map, so a failed
        // lookup only leaves Departamento or Proveedor null and does not stop the sync.
        var departamentos = await LoadDepartamentosAsync();
        var proveedores = await LoadProveedoresAsync();
        // The same size is used both as the read page size and as the upload batch size, for
        // products and for sales.
        var batchSize = _settings.InitialBatchSize;
        var totalProducts = 0;
        var totalSales = 0;
        var offset = 0;

        // ─── Fase 1: Todos los productos ───
        _logger.LogInformation("Fase 1: Sincronizando todos los productos...");

        // Cancellation is checked once per page; leaving early is turned into a false result by
        // the check after phase 2.
        while (!ct.IsCancellationRequested)
        {
            var productos = await _productoRepo.GetAllForSyncAsync(batchSize, offset);
            if (productos.Count == 0) break;

            var productBatch = new List<ProductoBatchItem>();
            foreach (var p in productos)
            {
                // A product with a null or blank code is left out of the upload, but it still
                // counts toward the page size, so the offset stays aligned with the rows the
                // repository returns.
                var codigo = p.Codigo?.Trim() ?? "";
                if (string.IsNullOrEmpty(codigo)) continue;

                // Only active departments are in the lookup, so a product in an inactive or
                // unknown department is sent with a null Departamento.
                productBatch.Add(new ProductoBatchItem
                {
                    Codigo = codigo,
                    Descripcion = p.Descripcion?.Trim(),
                    PrecioVenta = p.PrecioVenta,
                    Costo = p.Costo,
                    Existencia = (decimal)p.Inventario,
                    EleventaId = p.Id,
                    UsaInventario = p.UsaInventario,
                    Departamento = p.DepartamentoId.HasValue && departamentos.ContainsKey(p.DepartamentoId.Value)
                        ? departamentos[p.DepartamentoId.Value] : null,
                    Proveedor = p.ProveedorId.HasValue && proveedores.ContainsKey(p.ProveedorId.Value)
                        ? proveedores[p.ProveedorId.Value] : null,
                    InvMinimo = (decimal)p.InventarioMinimo,
                    InvMaximo = (decimal)p.InventarioMaximo
                });
            }

            // If every product on the page had a blank code, an empty product list is still sent.
            // A null result is the only failure signal.
            var result = await _cloudApi.SyncInitialBatchAsync(productBatch, [], ct);
            if (result == null)
            {
                _logger.LogWarning("Falló sync inicial de productos en offset {Offset}", offset);
                return false;
            }

            // The total adds what the cloud reports as received, which can differ from
            // productBatch.Count.
            totalProducts += result.ProductosRecibidos;
            _stateDb.SetState("InitialSyncProductsSent", totalProducts.ToString());

            _logger.LogInformation(
                "Productos sync inicial: enviados={Count}, recibidos={Received}, total={Total}",
                productBatch.Count, result.ProductosRecibidos, totalProducts);

            // A short page marks the last one and saves an extra query; with a size of 500 and
            // 1200 rows, pages at offsets 0, 500 and 1000 are read, and the 200-row page ends the
            // loop.
            if (productos.Count < batchSize) break;
            offset += batchSize;
        }

        // ─── Fase 2: Ventas recientes ───
        var salesSince = DateTime.Now.AddDays(-_settings.SalesDaysToSync);
        // The window is counted from the local clock; for example, with SalesDaysToSync = 30 it
        // covers the 30 days before this moment.
        _logger.LogInformation("Fase 2: Sincronizando ventas desde {Desde}...", salesSince);

        // The cursor starts at 0 on every run and then holds the largest sale id of the previous
        // page.
        var desdeId = 0;
        while (!ct.IsCancellationRequested)
        {
            var ventas = await _ventasRepo.GetVentasDesdeFechaAsync(salesSince, desdeId, batchSize);
            if (ventas.Count == 0) break;

            var salesBatch = new List<VentaBatchItem>();
            foreach (var venta in ventas)
            {
                // Line items are queried once per sale, so each page costs one extra database
                // round trip per sale.
                var articulos = await _ventasRepo.GetArticulosDeVentaAsync(venta.Id);
                // The date falls back from VendidoEn to CreadoEn and then to the current local
                // time.
                salesBatch.Add(new VentaBatchItem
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

            var result = await _cloudApi.SyncInitialBatchAsync([], salesBatch, ct);
            if (result == null)
            {
                _logger.LogWarning("Falló sync inicial de ventas en ID {DesdeId}", desdeId);
                return false;
            }

            // The cursor advances only after the cloud has accepted the page.
            var maxId = ventas.Max(v => v.Id);
            desdeId = maxId;
            totalSales += result.VentasRecibidas;

            _stateDb.SetState("InitialSyncSalesSent", totalSales.ToString());
            _logger.LogInformation("Ventas sync inicial: enviadas={Count}, recibidas={Received}, total={Total}",
                salesBatch.Count, result.VentasRecibidas, totalSales);

            // Stored after every accepted page, so it reflects the highest sale id sent even if a
            // later page fails.
            _stateDb.SetState("LastSalesEleventaId", maxId.ToString());
            if (ventas.Count < batchSize) break;
        }

        // Cancelado (el servicio se detiene): no se marca como completada, se retoma en el siguiente arranque
        if (ct.IsCancellationRequested) return false;

        // ─── Finalizar ───
        _stateDb.SetState("InitialSyncCompleted", true.ToString());
        // Both timestamps use UTC in round-trip "O" format, the same format the other jobs write
        // and read.
        _stateDb.SetState("LastProductSync", DateTime.UtcNow.ToString("O"));
        _stateDb.SetState("LastSalesSync", DateTime.UtcNow.ToString("O"));

        _logger.LogInformation("Sincronizacion inicial completada: {Products} productos, {Sales} ventas",
            totalProducts, totalSales);
        return true;
    }

    /// <summary>
    /// Builds a map from department id to trimmed name for rows with ACTIVO = 't'; a repeated id
    /// keeps the last name. On an exception it logs and returns whatever rows were read before the
    /// failure.
    /// </summary>
    private async Task<Dictionary<int, string>> LoadDepartamentosAsync()
    {
        var dict = new Dictionary<int, string>();
        try
        {
            await using var connection = await _dbContext.CreateConnectionAsync();
            await using var command = new FbCommand("SELECT ID, NOMBRE FROM DEPARTAMENTOS WHERE ACTIVO = 't'", connection);
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                dict[reader.GetInt32(0)] = reader.GetString(1).Trim();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "No se pudieron cargar departamentos");
        }
        return dict;
    }

    /// <summary>
    /// Same as the department loader but with no active filter, so every supplier row is included.
    /// </summary>
    private async Task<Dictionary<int, string>> LoadProveedoresAsync()
    {
        var dict = new Dictionary<int, string>();
        try
        {
            await using var connection = await _dbContext.CreateConnectionAsync();
            await using var command = new FbCommand("SELECT ID, NOMBRE FROM PROVEEDORES", connection);
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                dict[reader.GetInt32(0)] = reader.GetString(1).Trim();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "No se pudieron cargar proveedores");
        }
        return dict;
    }
}
