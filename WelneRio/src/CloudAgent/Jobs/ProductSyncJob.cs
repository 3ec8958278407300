/*
 * Keeps cloud product data current in two passes per run. First it drains queued product changes,
 * then, at most every 30 minutes, it scans every product and sends only those whose content hash
 * differs from the stored one. Both passes build the same payload with BuildBatchItem, hash it
 * with BuildHashInput and ComputeHash, and upload it through SendBatchAsync, which stores each
 * item's hash once the cloud accepts the batch. Department and supplier maps are reloaded for each
 * pass. Persisted state covers queue entries, per-code hashes, and the last full-scan and sync
 * times.
 */
using System.Security.Cryptography;
using System.Text;
using WelneRio.Configuration;
using WelneRio.Data;
using WelneRio.Data.Repositories;
using Microsoft.Extensions.Options;

namespace WelneRio.CloudAgent.Jobs;

/// <summary>
/// Job de sincronización de productos:
/// 1. Procesa cola (triggers) — cambios puntuales con prioridad
/// 2. Full scan periódico — catch-up cada N minutos comparando hashes
/// </summary>
public class ProductSyncJob
{
    private readonly IProductoRepository _productoRepo;
    private readonly IFirebirdContext _dbContext;
    private readonly CloudApiClient _cloudApi;
    private readonly SyncStateDb _stateDb;
    private readonly CloudSettings _settings;
    private readonly ILogger<ProductSyncJob> _logger;

    /// <summary>
    /// For example, after a scan at 10:00 UTC, runs at 10:20 skip the scan and any run from 10:30
    /// on performs it.
    /// </summary>
    private const int FullScanIntervalMinutes = 30;

    public ProductSyncJob(
        IProductoRepository productoRepo,
        IFirebirdContext dbContext,
        CloudApiClient cloudApi,
        SyncStateDb stateDb,
        IOptions<CloudSettings> settings,
        ILogger<ProductSyncJob> logger)
    {
        _productoRepo = productoRepo;
        _dbContext = dbContext;
        _cloudApi = cloudApi;
        _stateDb = stateDb;
        _settings = settings.Value;
        _logger = logger;
    }

    public async Task ExecuteAsync(CancellationToken ct)
    {
        // 1. Procesar cola de cambios (prioridad)
        var queuedChanges = await SyncFromQueueAsync(ct);

        // 2. Full scan periódico como catch-up
        var lastFullScan = _stateDb.GetDateTimeState("LastProductFullScan");
        // A missing timestamp, as on first run, forces a scan.
        var fullScanDue = lastFullScan == null
            || (DateTime.UtcNow - lastFullScan.Value).TotalMinutes >= FullScanIntervalMinutes;

        var fullScanChanges = 0;
        if (fullScanDue)
        {
            fullScanChanges = await FullScanSyncAsync(ct);
            // Written even when the scan stopped early on a cloud failure, so the next scan waits
            // a full interval.
            _stateDb.SetState("LastProductFullScan", DateTime.UtcNow.ToString("O"));
        }

        // Updated on every run, whether or not anything was sent.
        _stateDb.SetState("LastProductSync", DateTime.UtcNow.ToString("O"));

        // queuedChanges counts dequeued entries, including deleted products and entries that were
        // not sent.
        if (queuedChanges > 0 || fullScanChanges > 0)
        {
            _logger.LogInformation(
                "Sync productos: {Queue} de cola, {FullScan} de full scan{SkipNote}",
                queuedChanges, fullScanChanges, fullScanDue ? "" : " (full scan omitido, no es tiempo)");
        }
    }

    /// <summary>
    /// Procesa cambios de la cola de sync (triggers de Firebird).
    /// Estos son los cambios puntuales que se detectan al instante.
    /// </summary>
    private async Task<int> SyncFromQueueAsync(CancellationToken ct)
    {
        // Takes at most BatchSize entries, each a tuple of queue id, product code and local id.
        var pending = _stateDb.DequeuePending("producto", _settings.BatchSize);
        if (pending.Count == 0) return 0;

        _logger.LogInformation("Procesando {Count} productos de la cola de sync...", pending.Count);

        // Load lookup data
        var departamentos = await LoadDepartamentosAsync();
        var proveedores = await LoadProveedoresAsync();

        var batch = new List<ProductoBatchItem>();
        var syncedIds = new List<long>();

        foreach (var (queueId, codigo, eleventaId) in pending)
        {
            if (ct.IsCancellationRequested) break;

            var producto = await _productoRepo.GetByCodigoAsync(codigo);
            if (producto == null)
            {
                // Producto eliminado — marcar como sincronizado
                syncedIds.Add(queueId);
                continue;
            }

            // Built the same way as in the full scan, so hashes from both passes can be compared.
            var item = BuildBatchItem(producto, departamentos, proveedores);
            var hash = ComputeHash(BuildHashInput(item));

            _stateDb.HasHashChanged(codigo, hash); // This updates hash automatically

            batch.Add(item);
            syncedIds.Add(queueId);

            // Because at most BatchSize entries are dequeued, this flush can fire only on the last
            // entry, and only when none were skipped; the final send below then finds an empty
            // batch.
            if (batch.Count >= _settings.BatchSize)
            {
                // On failure the loop stops, and the queue entries of this batch are not marked
                // synced.
                if (!await SendBatchAsync(batch, ct))
                    break; // Abort if cloud fails
                _stateDb.MarkSynced(syncedIds);
                batch.Clear();
                syncedIds.Clear();
            }
        }

        if (batch.Count > 0)
        {
            // The remaining entries are marked synced only if this last send is accepted.
            if (await SendBatchAsync(batch, ct))
                _stateDb.MarkSynced(syncedIds);
        }

        _stateDb.PurgeOldSynced(7);
        // Returns the number of entries dequeued, not the number of products sent.
        return pending.Count;
    }

    /// <summary>
    /// Full scan: carga TODOS los productos de Eleventa y los compara con hashes en SQLite.
    /// Solo envía los que cambiaron.
    /// </summary>
    private async Task<int> FullScanSyncAsync(CancellationToken ct)
    {
        _logger.LogInformation("Ejecutando full scan de productos (catch-up)...");

        var departamentos = await LoadDepartamentosAsync();
        var proveedores = await LoadProveedoresAsync();
        var offset = 0;
        var batchSize = _settings.BatchSize;
        var totalChanged = 0;
        // Every nonblank code seen is collected and handed to PruneHashes at the end of the scan.
        var activeCodes = new HashSet<string>();
        var pendingBatch = new List<ProductoBatchItem>();

        while (!ct.IsCancellationRequested)
        {
            var productos = await _productoRepo.GetAllForSyncAsync(batchSize, offset);
            if (productos.Count == 0) break;

            foreach (var p in productos)
            {
                var codigo = p.Codigo?.Trim() ?? "";
                if (string.IsNullOrEmpty(codigo)) continue;

                activeCodes.Add(codigo);
                var item = BuildBatchItem(p, departamentos, proveedores);
                var hash = ComputeHash(BuildHashInput(item));

                // Any stored value other than the fresh hash, including no stored value, counts as
                // a change.
                if (_stateDb.GetHash(codigo) != hash)
                {
                    pendingBatch.Add(item);
                    // Counts products queued for sending, including any in a batch whose upload
                    // later fails.
                    totalChanged++;
                }

                // Changed items add up across pages, so a flush can happen in the middle of a
                // page.
                if (pendingBatch.Count >= batchSize)
                {
                    // Returning here skips the final send and PruneHashes.
                    if (!await SendBatchAsync(pendingBatch, ct))
                        return totalChanged; // El cloud falló: el siguiente scan reenvía lo que falta
                    pendingBatch.Clear();
                }
            }

            // A short page is the last one.
            if (productos.Count < batchSize) break;
            offset += batchSize;
        }

        // Enviar lo que falta
        if (pendingBatch.Count > 0)
            await SendBatchAsync(pendingBatch, ct);

        // Reached only when no mid-scan batch was rejected.
        _stateDb.PruneHashes(activeCodes);
        _logger.LogInformation("Full scan completado: {Changed} productos cambiados", totalChanged);
        return totalChanged;
    }

    /// <summary>
    /// A blank code becomes an empty string, and an unknown department or supplier id becomes null.
    /// </summary>
    private static ProductoBatchItem BuildBatchItem(
        Models.Domain.Producto p,
        Dictionary<int, string> departamentos,
        Dictionary<int, string> proveedores) => new()
    {
        Codigo = p.Codigo?.Trim() ?? "",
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
    };

    /// <summary>
    /// A null result from the cloud is the only failure signal. On success, the hash of every item
    /// in the batch is stored under its code.
    /// </summary>
    private async Task<bool> SendBatchAsync(List<ProductoBatchItem> batch, CancellationToken ct)
    {
        var result = await _cloudApi.SyncProductosBatchAsync(batch, ct);
        if (result == null)
        {
            // Cloud failed — dejar en cola para reintentar
            _logger.LogWarning("Fallo sync de productos batch ({Count} items)", batch.Count);
            return false;
        }
        _logger.LogInformation("Productos batch: enviados={Count}, insertados={Ins}, actualizados={Upd}, errores={Err}",
            batch.Count, result.Insertados, result.Actualizados, result.Errores);
        // El hash se guarda solo cuando el cloud recibió el producto: si falla, el siguiente scan lo reenvía
        foreach (var item in batch)
            _stateDb.SetHash(item.Codigo, ComputeHash(BuildHashInput(item)));
        return true;
    }

    /// <summary>
    /// Codigo and EleventaId are not part of the hash, so a change to only those fields is not
    /// detected. Decimals are formatted with the current culture, so 12.5 becomes "12.5" or "12,5"
    /// and hashes differently under each.
    /// </summary>
    public static string BuildHashInput(ProductoBatchItem p) =>
        $"{p.Descripcion}|{p.PrecioVenta}|{p.Costo}|{p.Existencia}|{p.InvMinimo}|{p.InvMaximo}|{p.UsaInventario}|{p.Departamento}|{p.Proveedor}";

    /// <summary>
    /// Keeps the first 16 of the 32 SHA-256 bytes and returns them as 32 uppercase hex characters.
    /// </summary>
    private static string ComputeHash(string input)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes, 0, 16);
    }

    /// <summary>
    /// Builds a map from active department id to trimmed name. On an exception it logs and returns
    /// the rows read so far.
    /// </summary>
    private async Task<Dictionary<int, string>> LoadDepartamentosAsync()
    {
        var dict = new Dictionary<int, string>();
        try
        {
            await using var connection = await _dbContext.CreateConnectionAsync();
            await using var command = new FirebirdSql.Data.FirebirdClient.FbCommand(
                "SELECT ID, NOMBRE FROM DEPARTAMENTOS WHERE ACTIVO = 't'", connection);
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
    /// Loads every supplier id and trimmed name with no filter. On an exception it logs and returns
    /// the rows read so far.
    /// </summary>
    private async Task<Dictionary<int, string>> LoadProveedoresAsync()
    {
        var dict = new Dictionary<int, string>();
        try
        {
            await using var connection = await _dbContext.CreateConnectionAsync();
            await using var command = new FirebirdSql.Data.FirebirdClient.FbCommand(
                "SELECT ID, NOMBRE FROM PROVEEDORES", connection);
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
