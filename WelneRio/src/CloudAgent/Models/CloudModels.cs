/*
 * Holds the data shapes exchanged with the cloud: pending movements, transfers and catalog items
 * pulled down; product and sale batches pushed up; and status and sync-count responses.
 * LocalSyncState is the only type with behaviour. It stores sync timestamps and counters in a JSON
 * file next to the executable, and SyncStateDb reads that file once when it imports the old state
 * into SQLite.
 */
namespace WelneRio.CloudAgent;

// ==================== MOVIMIENTOS (Entradas) ====================

public class MovimientoPendienteResponse
{
    public long Id { get; set; }
    public string Codigo { get; set; } = "";
    public string Tipo { get; set; } = ""; // "Entrada", "Salida", "Compra", etc.
    public decimal Cantidad { get; set; }
    /// <summary>
    /// Nullable, so a movement can arrive without a cost, unlike the catalog item's required Costo.
    /// </summary>
    public decimal? Costo { get; set; }
    public string? Observaciones { get; set; }
    public string? Origen { get; set; }
    public DateTime CreatedAt { get; set; }
}

// ==================== TRASPASOS ====================

public class TraspasoPendienteResponse
{
    public long Id { get; set; }
    public string Tipo { get; set; } = ""; // "Recibido", "Enviado"
    public Guid OrigenSucursalId { get; set; }
    public Guid DestinoSucursalId { get; set; }
    public string Estado { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so a transfer whose JSON omits the articles can still be iterated
    /// without a null check.
    /// </summary>
    public List<TraspasoArticuloResponse> Articulos { get; set; } = new();
}

public class TraspasoArticuloResponse
{
    public string Codigo { get; set; } = "";
    public string? Descripcion { get; set; }
    public decimal Cantidad { get; set; }
    public decimal? Costo { get; set; }
}

// ==================== CATÁLOGO ====================

public class CatalogoItemResponse
{
    public long Id { get; set; }
    public string Codigo { get; set; } = "";
    public string? Descripcion { get; set; }
    public decimal PrecioVenta { get; set; }
    /// <summary>
    /// The catalog pull uses this as the margin base: (PrecioVenta − Costo) / Costo × 100 only when
    /// Costo &gt; 0, else 0. For example, a price of 150 and a cost of 100 give a margin of 50.
    /// </summary>
    public decimal Costo { get; set; }
    public bool UsaInventario { get; set; }
    public string? Departamento { get; set; }
    public string? Proveedor { get; set; }
    /// <summary>
    /// Decimal here, but the catalog pull casts both stock limits to double when it builds the
    /// local product.
    /// </summary>
    public decimal InvMinimo { get; set; }
    public decimal InvMaximo { get; set; }
}

// ==================== BATCHES (Local → Cloud) ====================

public class ProductoBatchItem
{
    public string Codigo { get; set; } = "";
    public string? Descripcion { get; set; }
    public decimal PrecioVenta { get; set; }
    public decimal Costo { get; set; }
    /// <summary>
    /// Part of the change-detection hash input built from the product's fields, so a stock change
    /// alone makes the product count as changed.
    /// </summary>
    public decimal Existencia { get; set; }
    public int EleventaId { get; set; }
    public bool UsaInventario { get; set; }
    public string? Departamento { get; set; }
    public string? Proveedor { get; set; }
    public decimal InvMinimo { get; set; }
    public decimal InvMaximo { get; set; }
}

public class VentaBatchItem
{
    public int EleventaId { get; set; }
    public string Folio { get; set; } = "";
    public DateTime Fecha { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Impuestos { get; set; }
    public decimal Total { get; set; }
    public decimal Ganancia { get; set; }
    public string? FormaPago { get; set; }
    public bool Cancelada { get; set; }
    /// <summary>
    /// Initialised to an empty list, so a sale serialized without adding any lines sends an empty
    /// array rather than null.
    /// </summary>
    public List<VentaArticuloBatchItem> Articulos { get; set; } = new();
}

public class VentaArticuloBatchItem
{
    public string? Codigo { get; set; }
    public string? Descripcion { get; set; }
    public decimal Cantidad { get; set; }
    public decimal Precio { get; set; }
    public decimal Ganancia { get; set; }
}

public class SyncBatchResponse
{
    /// <summary>
    /// Counts returned by the cloud for one pushed batch.
    /// </summary>
    public int Insertados { get; set; }
    public int Actualizados { get; set; }
    public int Errores { get; set; }
}

// ==================== STATUS & SYNC STATE ====================

public class SyncStatusResponse
{
    public Guid TenantId { get; set; }
    public Guid SucursalId { get; set; }
    public string? SucursalNombre { get; set; }
    public int MaxProductos { get; set; }
    public int MaxSyncInterval { get; set; }
    public int ProductosActuales { get; set; }
    public int MovimientosPendientes { get; set; }
    public bool InitialSyncCompleted { get; set; }
}

public class InitialSyncResponse
{
    public int ProductosRecibidos { get; set; }
    public int VentasRecibidas { get; set; }
    public int Errores { get; set; }
    public List<string> Detalles { get; set; }
}

/// <summary>
/// Estado local de sincronización persistido en cloud-sync-state.json
/// </summary>
public class LocalSyncState
{
    /// <summary>
    /// Null means the step has never completed; SyncStateDb's import copies only the timestamps
    /// that have a value, in round-trip "O" format.
    /// </summary>
    public DateTime? LastProductSync { get; set; }
    public DateTime? LastSalesSync { get; set; }
    public DateTime? LastMovementPull { get; set; }
    public DateTime? LastTraspasoPull { get; set; }
    /// <summary>
    /// Defaults to 0 when the file is missing or unreadable, because Load then returns a new
    /// instance.
    /// </summary>
    public int LastSalesEleventaId { get; set; } = 0;
    public bool InitialSyncCompleted { get; set; } = false;
    /// <summary>
    /// The JSON import in SyncStateDb copies LastSalesEleventaId and InitialSyncCompleted but not
    /// this counter or the next one.
    /// </summary>
    public int InitialSyncProductsSent { get; set; } = 0;
    public int InitialSyncSalesSent { get; set; } = 0;

    /// <summary>
    /// Resolved next to the executable, the same path SyncStateDb looks for when it imports the old
    /// state.
    /// </summary>
    private static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "cloud-sync-state.json");
    /// <summary>
    /// Shared by Load and Save; WriteIndented only changes the written file, so reading works on
    /// either layout.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Per-instance lock: it orders Save calls on one object, but two separate instances or a
    /// concurrent static Load are not coordinated by it.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// A missing file, a read error or invalid JSON all produce a fresh default state, so callers
    /// never get null.
    /// </summary>
    public static LocalSyncState Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                // The ?? covers a file that contains the JSON literal null, which deserializes to
                // null instead of throwing.
                return System.Text.Json.JsonSerializer.Deserialize<LocalSyncState>(json, JsonOptions) ?? new();
            }
        }
        catch { /* Si falla, empezar de cero */ }
        return new LocalSyncState();
    }

    /// <summary>
    /// Overwrites the whole file with the public properties. Any I/O or serialization error is
    /// swallowed, so a failed save leaves the previous file and the caller is not told.
    /// </summary>
    public void Save()
    {
        lock (_lock)
        {
            try
            {
                var json = System.Text.Json.JsonSerializer.Serialize(this, JsonOptions);
                File.WriteAllText(FilePath, json);
            }
            catch { /* Best effort */ }
        }
    }
}
