/*
 * Records and reads inventory movements in a Firebird database: stock receipts (entries),
 * adjustments (outputs), per-product history rows and per-warehouse balances. The folio getters
 * compute the next number from the table's MAX and a process-wide counter. The Crear* methods
 * insert one row each and return its generated ID, working either on their own connection or
 * inside a transaction the caller passes in. InsertarMovimientoDesdeCloudAsync chains them in one
 * transaction: it locks the product row, computes the new stock, creates a receipt or an
 * adjustment plus a history row, then updates the balance via ActualizarInventarioProductoAsync
 * before committing. The remaining methods read history back into domain objects.
 */
using FirebirdSql.Data.FirebirdClient;
using WelneRio.Models.Domain;
using System.Data;
using System.Text;
using Microsoft.Extensions.Options;
using WelneRio.Configuration;

namespace WelneRio.Data.Repositories;

/// <summary>
/// Repositorio para gestión de inventario, movimientos y ajustes
/// </summary>
public class InventarioRepository : IInventarioRepository
{
    private readonly IFirebirdContext _context;
    private readonly ILogger<InventarioRepository> _logger;
    /// <summary>
    /// Read once from AppSettings.Api in the constructor and used whenever a movement arrives
    /// without a cash register or user ID.
    /// </summary>
    private readonly int DefaultCajaId;
    private readonly int DefaultUsuarioId;
    private const int DefaultAlmacenId = 1; // Standard Eleventa Warehouse
    // Último folio entregado: dos movimientos simultáneos leen el mismo MAX antes de insertar
    private static readonly object FolioLock = new();
    /// <summary>
    /// Static, so every repository instance in the process shares these last-issued folios under
    /// FolioLock; they only ever grow.
    /// </summary>
    private static int _ultimoFolioRecibo, _ultimoFolioAjuste;

    /// <summary>
    /// Constructor
    /// </summary>
    public InventarioRepository(IFirebirdContext context, ILogger<InventarioRepository> logger, IOptions<AppSettings> options)
    {
        _context = context;
        _logger = logger;
        DefaultCajaId = options.Value.Api.DefaultCajaId;
        DefaultUsuarioId = options.Value.Api.DefaultUsuarioId;
    }

    /// <summary>
    /// Obtener siguiente folio de recibo/entrada
    /// </summary>
    public async Task<int> GetSiguienteFolioReciboAsync()
    {
        using var connection = await _context.CreateConnectionAsync();
        const string sql = "SELECT COALESCE(MAX(FOLIO), 0) + 1 FROM INVENTARIO_RECIBOS";

        using var command = new FbCommand(sql, connection);
        var result = await command.ExecuteScalarAsync();
        // A folio is never repeated within the process even if the previous one is not inserted
        // yet; e.g. the table MAX is 7 so the query gives 8, but if 8 was already handed out the
        // counter makes this call return 9. On an empty table COALESCE yields 0 + 1 = 1.
        lock (FolioLock) return _ultimoFolioRecibo = Math.Max(Convert.ToInt32(result), _ultimoFolioRecibo + 1);
    }

    /// <summary>
    /// Obtener siguiente folio de ajuste
    /// </summary>
    public async Task<int> GetSiguienteFolioAjusteAsync()
    {
        using var connection = await _context.CreateConnectionAsync();
        const string sql = "SELECT COALESCE(MAX(FOLIO), 0) + 1 FROM INVENTARIO_AJUSTES";

        using var command = new FbCommand(sql, connection);
        var result = await command.ExecuteScalarAsync();
        // Same rule as receipts, but with its own counter, so receipt and adjustment folios
        // advance independently.
        lock (FolioLock) return _ultimoFolioAjuste = Math.Max(Convert.ToInt32(result), _ultimoFolioAjuste + 1);
    }

    /// <summary>
    /// Crear recibo de inventario (entrada)
    /// </summary>
    public async Task<int> CrearReciboAsync(InventarioRecibo recibo, FbTransaction? transaccion = null)
    {
        // A connection is opened only when no transaction is given; with a transaction this
        // variable is null, and disposing null in a using is a no-op, so the caller's connection
        // stays open.
        using var connection = transaccion == null ? await _context.CreateConnectionAsync() : null;
        const string sql = @"
            INSERT INTO INVENTARIO_RECIBOS (FOLIO, RECIBIDO_EN, ORDEN_DE_COMPRA_ID, CAJA_ID, USUARIO_ID, ALMACEN_ID)
            VALUES (@Folio, @RecibidoEn, @OrdenDeCompraId, @CajaId, @UsuarioId, @AlmacenId)
            RETURNING ID";

        // With a caller transaction the command runs on that transaction's connection, so the
        // insert commits or rolls back together with the caller's other work.
        using var command = new FbCommand(sql, connection ?? transaccion!.Connection, transaccion);
        command.Parameters.AddWithValue("@Folio", recibo.Folio);
        command.Parameters.AddWithValue("@RecibidoEn", recibo.RecibidoEn);
        command.Parameters.AddWithValue("@OrdenDeCompraId", (object?)recibo.OrdenDeCompraId ?? DBNull.Value);
        command.Parameters.AddWithValue("@CajaId", recibo.CajaId ?? DefaultCajaId);
        command.Parameters.AddWithValue("@UsuarioId", recibo.UsuarioId ?? DefaultUsuarioId);
        // AlmacenId goes through as given; unlike adjustments, receipts get no fallback to
        // warehouse 1 here.
        command.Parameters.AddWithValue("@AlmacenId", recibo.AlmacenId);

        // RETURNING ID makes the insert produce the new row's ID as a scalar, which callers use to
        // link the history row.
        var id = await command.ExecuteScalarAsync();
        return Convert.ToInt32(id);
    }

    /// <summary>
    /// Crear ajuste de inventario (salida)
    /// </summary>
    public async Task<int> CrearAjusteAsync(InventarioAjuste ajuste, FbTransaction? transaccion = null)
    {
        using var connection = transaccion == null ? await _context.CreateConnectionAsync() : null;
        const string sql = @"
            INSERT INTO INVENTARIO_AJUSTES (FOLIO, CUANDO_FUE, PRODUCTO_ID, CANTIDAD, COSTO_UNITARIO, DESCRIPCION, MOTIVO, CAJA_ID, USUARIO_ID, ALMACEN_ID)
            VALUES (@Folio, @CuandoFue, @ProductoId, @Cantidad, @CostoUnitario, @Descripcion, @Motivo, @CajaId, @UsuarioId, @AlmacenId)
            RETURNING ID";

        using var command = new FbCommand(sql, connection ?? transaccion!.Connection, transaccion);
        command.Parameters.AddWithValue("@Folio", ajuste.Folio);
        command.Parameters.AddWithValue("@CuandoFue", ajuste.CuandoFue);
        command.Parameters.AddWithValue("@ProductoId", ajuste.ProductoId);
        command.Parameters.AddWithValue("@Cantidad", ajuste.Cantidad);
        command.Parameters.AddWithValue("@CostoUnitario", ajuste.CostoUnitario);
        command.Parameters.AddWithValue("@Descripcion", ajuste.Descripcion);
        command.Parameters.AddWithValue("@Motivo", ajuste.Motivo);
        command.Parameters.AddWithValue("@CajaId", ajuste.CajaId ?? DefaultCajaId);
        command.Parameters.AddWithValue("@UsuarioId", ajuste.UsuarioId ?? DefaultUsuarioId);
        // Caja, user and warehouse fall back to the configured defaults and to warehouse 1 when
        // the adjustment leaves them null.
        command.Parameters.AddWithValue("@AlmacenId", ajuste.AlmacenId ?? DefaultAlmacenId);

        var id = await command.ExecuteScalarAsync();
        return Convert.ToInt32(id);
    }

    /// <summary>
    /// Crear registro en historial de inventario
    /// </summary>
    public async Task<int> CrearHistorialAsync(InventarioHistorial historial, FbTransaction? transaccion = null)
    {
        using var connection = transaccion == null ? await _context.CreateConnectionAsync() : null;
        const string sql = @"
            INSERT INTO INVENTARIO_HISTORIAL
            (PRODUCTO_ID, CUANDO_FUE, CANTIDAD_ANTERIOR, CANTIDAD, DESCRIPCION, COSTO_UNITARIO, COSTO_DESPUES,
             AJUSTE_ID, RECIBO_INVENTARIO_ID, VENTA_ID, TRANSFERENCIA_ID, CAJA_ID, USUARIO_ID, ALMACEN_ID, VENTA_POR_KIT)
            VALUES
            (@ProductoId, @CuandoFue, @CantidadAnterior, @Cantidad, @Descripcion, @CostoUnitario, @CostoDespues,
             @AjusteId, @ReciboInventarioId, @VentaId, @TransferenciaId, @CajaId, @UsuarioId, @AlmacenId, @VentaPorKit)
            RETURNING ID";

        using var command = new FbCommand(sql, connection ?? transaccion!.Connection, transaccion);
        command.Parameters.AddWithValue("@ProductoId", historial.ProductoId);
        command.Parameters.AddWithValue("@CuandoFue", historial.CuandoFue);
        command.Parameters.AddWithValue("@CantidadAnterior", historial.CantidadAnterior);
        command.Parameters.AddWithValue("@Cantidad", historial.Cantidad);
        // A null description is stored as SQL NULL; otherwise it is re-encoded with ToLatin1String
        // first.
        command.Parameters.AddWithValue("@Descripcion", historial.Descripcion != null ? ToLatin1String(historial.Descripcion) : DBNull.Value);
        command.Parameters.AddWithValue("@CostoUnitario", historial.CostoUnitario);
        command.Parameters.AddWithValue("@CostoDespues", historial.CostoDespues);
        // Each of the four link IDs is optional; a row normally carries one of them, which
        // GetHistorialRecienteAsync later uses to label the movement type.
        command.Parameters.AddWithValue("@AjusteId", (object?)historial.AjusteId ?? DBNull.Value);
        command.Parameters.AddWithValue("@ReciboInventarioId", (object?)historial.ReciboInventarioId ?? DBNull.Value);
        command.Parameters.AddWithValue("@VentaId", (object?)historial.VentaId ?? DBNull.Value);
        command.Parameters.AddWithValue("@TransferenciaId", (object?)historial.TransferenciaId ?? DBNull.Value);
        command.Parameters.AddWithValue("@CajaId", historial.CajaId ?? DefaultCajaId);
        command.Parameters.AddWithValue("@UsuarioId", historial.UsuarioId ?? DefaultUsuarioId);
        command.Parameters.AddWithValue("@AlmacenId", historial.AlmacenId);
        // The flag is stored as the text "t" or "f" rather than a boolean.
        command.Parameters.AddWithValue("@VentaPorKit", historial.VentaPorKit ? "t" : "f");

        var id = await command.ExecuteScalarAsync();
        return Convert.ToInt32(id);
    }

    /// <summary>
    /// Actualizar balance de inventario en INVENTARIO_BALANCES
    /// (dentro de la transacción del llamador si la pasa; si no, en una propia)
    /// </summary>
    public async Task<bool> ActualizarInventarioProductoAsync(int productoId, double nuevoInventario, int almacenId = 1, FbTransaction? transaccion = null)
    {
        // Own connection and transaction exist only when the caller passes none; otherwise all
        // three statements join the caller's transaction.
        using var propia = transaccion == null ? await _context.CreateConnectionAsync() : null;
        using var transaccionPropia = propia == null ? null : await propia.BeginTransactionAsync();
        var transaction = transaccion ?? transaccionPropia!;
        var connection = transaction.Connection;

        try
        {
            // 1. Actualizar PRODUCTOS (para retrocompatibilidad y visualización rápida)
            const string sqlProducto = "UPDATE PRODUCTOS SET DINVENTARIO = @Inventario WHERE ID = @Id";
            // Writes the stock figure on the product row itself; this statement does not use
            // almacenId, so the product row takes nuevoInventario whichever warehouse is passed.
            using var cmdProducto = new FbCommand(sqlProducto, connection, transaction);
            cmdProducto.Parameters.AddWithValue("@Id", productoId);
            cmdProducto.Parameters.AddWithValue("@Inventario", nuevoInventario);
            await cmdProducto.ExecuteNonQueryAsync();

            // 2. Verificar si existe registro en INVENTARIO_BALANCES
            const string sqlCheck = "SELECT COUNT(*) FROM INVENTARIO_BALANCES WHERE PRODUCTO_ID = @ProductoId AND ALMACEN_ID = @AlmacenId";
            using var cmdCheck = new FbCommand(sqlCheck, connection, transaction);
            cmdCheck.Parameters.AddWithValue("@ProductoId", productoId);
            cmdCheck.Parameters.AddWithValue("@AlmacenId", almacenId);
            // Count-then-write acts as an upsert: an existing product/warehouse balance is
            // overwritten, a missing one is inserted.
            var exists = Convert.ToInt32(await cmdCheck.ExecuteScalarAsync()) > 0;

            if (exists)
            {
                const string sqlUpdate = "UPDATE INVENTARIO_BALANCES SET CANTIDAD_ACTUAL = @CantidadActual WHERE PRODUCTO_ID = @ProductoId AND ALMACEN_ID = @AlmacenId";
                using var cmdUpdate = new FbCommand(sqlUpdate, connection, transaction);
                cmdUpdate.Parameters.AddWithValue("@CantidadActual", nuevoInventario);
                cmdUpdate.Parameters.AddWithValue("@ProductoId", productoId);
                cmdUpdate.Parameters.AddWithValue("@AlmacenId", almacenId);
                await cmdUpdate.ExecuteNonQueryAsync();
            }
            else
            {
                const string sqlInsert = "INSERT INTO INVENTARIO_BALANCES (PRODUCTO_ID, CANTIDAD_ACTUAL, ALMACEN_ID) VALUES (@ProductoId, @CantidadActual, @AlmacenId)";
                using var cmdInsert = new FbCommand(sqlInsert, connection, transaction);
                cmdInsert.Parameters.AddWithValue("@ProductoId", productoId);
                cmdInsert.Parameters.AddWithValue("@CantidadActual", nuevoInventario);
                cmdInsert.Parameters.AddWithValue("@AlmacenId", almacenId);
                await cmdInsert.ExecuteNonQueryAsync();
            }

            // Commits only a transaction this method opened; a caller's transaction is left for
            // the caller to commit.
            if (transaccionPropia != null) await transaction.CommitAsync();
            // The result is true whenever no exception occurs; failures surface as exceptions, not
            // as false.
            return true;
        }
        catch
        {
            // Rolls back only its own transaction, then rethrows so the caller can roll back its
            // own.
            if (transaccionPropia != null) await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Obtener historial de movimientos de un producto
    /// </summary>
    public async Task<List<InventarioHistorial>> GetHistorialByProductoAsync(int productoId, int limite = 50)
    {
        var historial = new List<InventarioHistorial>();

        using var connection = await _context.CreateConnectionAsync();
        const string sqlTemplate = @"
            SELECT FIRST {0} *
            FROM INVENTARIO_HISTORIAL
            WHERE PRODUCTO_ID = @ProductoId
            ORDER BY CUANDO_FUE DESC";

        // The limit is formatted into the SQL text as FIRST n; e.g. limite 50 produces SELECT
        // FIRST 50 *.
        var sql = string.Format(sqlTemplate, limite);

        using var command = new FbCommand(sql, connection);
        command.Parameters.AddWithValue("@ProductoId", productoId);

        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // VentaId, TransferenciaId, CajaId and VentaPorKit are not read back and keep their
            // default values; a missing cost reads as 0 via GetDecimalSafe.
            historial.Add(new InventarioHistorial
            {
                Id = reader.GetInt32(reader.GetOrdinal("ID")),
                ProductoId = reader.GetInt32(reader.GetOrdinal("PRODUCTO_ID")),
                CuandoFue = reader.GetDateTime(reader.GetOrdinal("CUANDO_FUE")),
                CantidadAnterior = reader.GetFloat(reader.GetOrdinal("CANTIDAD_ANTERIOR")),
                Cantidad = reader.GetFloat(reader.GetOrdinal("CANTIDAD")),
                Descripcion = reader.IsDBNull(reader.GetOrdinal("DESCRIPCION")) ? null : reader.GetString(reader.GetOrdinal("DESCRIPCION")),
                CostoUnitario = GetDecimalSafe(reader, "COSTO_UNITARIO"),
                CostoDespues = GetDecimalSafe(reader, "COSTO_DESPUES"),
                AjusteId = reader.IsDBNull(reader.GetOrdinal("AJUSTE_ID")) ? null : reader.GetInt32(reader.GetOrdinal("AJUSTE_ID")),
                ReciboInventarioId = reader.IsDBNull(reader.GetOrdinal("RECIBO_INVENTARIO_ID")) ? null : reader.GetInt32(reader.GetOrdinal("RECIBO_INVENTARIO_ID")),
                UsuarioId = reader.IsDBNull(reader.GetOrdinal("USUARIO_ID")) ? null : reader.GetInt32(reader.GetOrdinal("USUARIO_ID")),
                AlmacenId = reader.GetInt32(reader.GetOrdinal("ALMACEN_ID"))
            });
        }

        // Newest first, empty when the product has no history.
        return historial;
    }

    /// <summary>
    /// Insertar movimiento de inventario desde cloud
    /// </summary>
    public async Task<bool> InsertarMovimientoDesdeCloudAsync(string codigo, string tipo, decimal cantidad, decimal? costo, string? observaciones)
    {
        // One connection and transaction cover every write below, so a failure leaves none of them
        // committed.
        using var connection = await _context.CreateConnectionAsync();
        // Todo el movimiento en una transacción: si un paso falla no queda nada escrito
        using var transaction = await connection.BeginTransactionAsync();

        // 1. Buscar producto por código (bloqueado hasta el commit: nadie cambia la existencia entre la lectura y la escritura)
        const string sqlProducto = @"
            SELECT FIRST 1 ID, DINVENTARIO, PCOSTO
            FROM PRODUCTOS
            WHERE CODIGO = @Codigo AND ELIMINADO_EN IS NULL
            WITH LOCK";

        using var cmdProducto = new FbCommand(sqlProducto, connection, transaction);
        cmdProducto.Parameters.AddWithValue("@Codigo", codigo);

        // WITH LOCK holds the product row until commit, so a concurrent movement on the same code
        // waits instead of reading the same old stock.
        using var readerProducto = await cmdProducto.ExecuteReaderAsync();
        if (!await readerProducto.ReadAsync())
        {
            _logger.LogWarning("Producto no encontrado para movimiento cloud: {Codigo}", codigo);
            // Returns before any write; the transaction is disposed uncommitted.
            return false;
        }

        var productoId = readerProducto.GetInt32(0);
        // A NULL stock or cost on the product is treated as zero.
        var inventarioActual = readerProducto.IsDBNull(1) ? 0.0 : Convert.ToDouble(readerProducto.GetValue(1));
        var costoActual = readerProducto.IsDBNull(2) ? 0.0m : Convert.ToDecimal(readerProducto.GetValue(2));

        // The reader is closed before the next commands run on the same connection and
        // transaction.
        await readerProducto.DisposeAsync();

        // 2. Calcular nuevo inventario
        var costoUnitario = costo ?? costoActual;
        // The quantity is signed: callers send positive for an entry and negative for an
        // adjustment, and both branches simply add it.
        var inventarioNuevo = (double)cantidad;

        // The comparison is exact and case-sensitive; any tipo other than "entrada" takes the
        // adjustment branch.
        if (tipo == "entrada")
        {
            inventarioNuevo = inventarioActual + inventarioNuevo;
        }
        else // ajuste_negativo
        {
            inventarioNuevo = inventarioActual + inventarioNuevo; // cantidad ya es negativa
            // Stock is clamped at zero; e.g. current 5 with cantidad -8 gives -3, stored as 0,
            // while the history row still records 5 before and -8 moved.
            if (inventarioNuevo < 0) inventarioNuevo = 0.0;
        }

        // 3. Registrar movimiento en historial
        var cuandoFue = DateTime.Now;
        // Observations, when present, become the history description; otherwise a text naming the
        // movement type is used.
        var descripcion = observaciones ?? $"Movimiento cloud: {tipo}";

        if (tipo == "entrada")
        {
            // Entrada: Crear recibo
            var folio = await GetSiguienteFolioReciboAsync();
            // CajaId and UsuarioId are left null so CrearReciboAsync fills in the configured
            // defaults.
            var recibo = new InventarioRecibo
            {
                Folio = folio,
                RecibidoEn = cuandoFue,
                AlmacenId = DefaultAlmacenId
                // CajaId y UsuarioId se asignarán en CrearReciboAsync si son null
            };
            // Passing the transaction puts the receipt in the same unit as the history and balance
            // writes.
            var reciboId = await CrearReciboAsync(recibo, transaction);

            // The history row links to the new receipt; the cost before and after are both the
            // unit cost, taken from costo or, if null, the product's current cost.
            var historialEntrada = new InventarioHistorial
            {
                ProductoId = productoId,
                CuandoFue = cuandoFue,
                CantidadAnterior = inventarioActual,
                Cantidad = (double)cantidad,
                Descripcion = descripcion,
                CostoUnitario = costoUnitario,
                CostoDespues = costoUnitario,
                ReciboInventarioId = reciboId,
                AlmacenId = DefaultAlmacenId,
                VentaPorKit = false
            };
            // Written before the balance update, with CantidadAnterior taken from the locked read.
            await CrearHistorialAsync(historialEntrada, transaction);
        }
        else
        {
            // Ajuste negativo: Crear ajuste
            var folio = await GetSiguienteFolioAjusteAsync();
            // The adjustment row keeps the product code in Descripcion and the observations text
            // in Motivo; warehouse, cash register and user fall back to defaults in
            // CrearAjusteAsync.
            var ajuste = new InventarioAjuste
            {
                Folio = folio,
                CuandoFue = cuandoFue,
                ProductoId = productoId,
                Cantidad = (double)cantidad,
                CostoUnitario = costoUnitario,
                Descripcion = codigo,
                Motivo = descripcion
            };
            // Its returned ID links the history row below.
            var ajusteId = await CrearAjusteAsync(ajuste, transaction);

            var historialAjuste = new InventarioHistorial
            {
                ProductoId = productoId,
                CuandoFue = cuandoFue,
                CantidadAnterior = inventarioActual,
                Cantidad = (double)cantidad,
                Descripcion = descripcion,
                CostoUnitario = costoUnitario,
                CostoDespues = costoUnitario,
                AjusteId = ajusteId,
                AlmacenId = DefaultAlmacenId,
                VentaPorKit = false
            };
            // Both branches write exactly one movement row and one history row before the balance
            // changes.
            await CrearHistorialAsync(historialAjuste, transaction);
        }

        // 4. Actualizar inventario del producto
        await ActualizarInventarioProductoAsync(productoId, inventarioNuevo, DefaultAlmacenId, transaction);
        // Commits receipt or adjustment, history, product stock and balance together;
        // ActualizarInventarioProductoAsync does not commit because the transaction was passed in.
        await transaction.CommitAsync();

        // Logs before and after stock so a movement can be traced against the balance.
        _logger.LogInformation("Movimiento cloud aplicado: {Codigo} {Tipo} {Cantidad}, Inventario: {Anterior} -> {Nuevo}",
            codigo, tipo, cantidad, inventarioActual, inventarioNuevo);

        return true;
    }

    /// <summary>
    /// Reads a possibly NULL numeric column as decimal, returning 0 for NULL whatever the stored
    /// numeric type.
    /// </summary>
    private static decimal GetDecimalSafe(FbDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        if (reader.IsDBNull(ordinal)) return 0m;
        return Convert.ToDecimal(reader.GetValue(ordinal));
    }

    /// <summary>
    /// Obtener historial reciente de movimientos con detalle de producto y tipo
    /// </summary>
    public async Task<List<HistorialConProducto>> GetHistorialRecienteAsync(int limite = 20)
    {
        // Lists movements across all products joined to their code and description.
        var historial = new List<HistorialConProducto>();

        using var connection = await _context.CreateConnectionAsync();
        const string sqlTemplate = @"
            SELECT FIRST {0} h.ID, p.CODIGO, p.DESCRIPCION, h.CUANDO_FUE, h.CANTIDAD,
                   CASE
                       WHEN h.RECIBO_INVENTARIO_ID IS NOT NULL THEN 'Entrada'
                       WHEN h.AJUSTE_ID IS NOT NULL THEN 'Ajuste'
                       WHEN h.VENTA_ID IS NOT NULL THEN 'Venta'
                       ELSE 'Otro'
                   END AS TIPO
            FROM INVENTARIO_HISTORIAL h
            INNER JOIN PRODUCTOS p ON h.PRODUCTO_ID = p.ID
            WHERE h.CUANDO_FUE >= DATEADD(-30 DAY TO CURRENT_DATE)
            ORDER BY h.CUANDO_FUE DESC";

        // As in GetHistorialByProductoAsync, the limit becomes literal text in the FIRST clause.
        var sql = string.Format(sqlTemplate, limite);

        using var command = new FbCommand(sql, connection);
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Each row's movement type comes from the CASE: a receipt link wins over an adjustment
            // link, which wins over a sale link; otherwise "Otro".
            historial.Add(new HistorialConProducto
            {
                Id = reader.GetInt32(reader.GetOrdinal("ID")),
                CodigoBarras = reader.GetString(reader.GetOrdinal("CODIGO")),
                Descripcion = reader.IsDBNull(reader.GetOrdinal("DESCRIPCION")) ? null : reader.GetString(reader.GetOrdinal("DESCRIPCION")),
                Fecha = reader.GetDateTime(reader.GetOrdinal("CUANDO_FUE")),
                Cantidad = reader.GetFloat(reader.GetOrdinal("CANTIDAD")),
                Tipo = reader.GetString(reader.GetOrdinal("TIPO")).Trim()
            });
        }

        return historial;
    }

    /// <summary>
    /// Encodes the text to Latin-1 bytes and turns each byte back into the char of the same code,
    /// so the result holds only code points 0 to 255; e.g. "ñ" stays "ñ", while a character outside
    /// Latin-1 such as "€" becomes "?" through the encoder's replacement.
    /// </summary>
    private static string ToLatin1String(string text)
    {
        var bytes = Encoding.Latin1.GetBytes(text);
        var chars = new char[bytes.Length];
        for (int i = 0; i < bytes.Length; i++)
        {
            // Byte value maps straight to the char with the same number, with no further decoding.
            chars[i] = (char)bytes[i];
        }
        return new string(chars);
    }
}
