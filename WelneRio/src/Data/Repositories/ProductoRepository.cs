/*
 * Reads and writes rows of the Firebird PRODUCTOS table and turns them into Producto objects. Each
 * public method opens its own connection from the injected context, runs one parameterized
 * command, and disposes the connection when it finishes, so no connection or transaction is shared
 * between calls. Most reads join INVENTARIO_BALANCES for warehouse 1 and replace the mapped
 * Inventario with that balance. Every row read goes through MapProducto, which needs every
 * PRODUCTOS column, so the queries select p.* or *. Errors are logged and rethrown unchanged, so
 * callers still see the original exception.
 */
using WelneRio.Models.Domain;
using FirebirdSql.Data.FirebirdClient;

namespace WelneRio.Data.Repositories;

/// <summary>
/// Implementación del repositorio de productos
/// </summary>
public class ProductoRepository : IProductoRepository
{
    /// <summary>
    /// Source of new connections; each method takes one per call and releases it through await
    /// using.
    /// </summary>
    private readonly IFirebirdContext _context;
    private readonly ILogger<ProductoRepository> _logger;

    public ProductoRepository(IFirebirdContext context, ILogger<ProductoRepository> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Returns the first non-deleted product with this exact code, or null. FIRST 1 keeps the
    /// result to one row even if the code is repeated. INVENTARIO_REAL is the warehouse-1 balance
    /// when a balance row exists, otherwise the stored DINVENTARIO. For example, a balance of 12
    /// beats DINVENTARIO 30, and with no balance row 30 is used.
    /// </summary>
    public async Task<Producto?> GetByCodigoAsync(string codigo)
    {
        try
        {
            await using var connection = await _context.CreateConnectionAsync();
            await using var command = new FbCommand(@"
                SELECT FIRST 1 p.*, COALESCE(ib.CANTIDAD_ACTUAL, p.DINVENTARIO) AS INVENTARIO_REAL
                FROM PRODUCTOS p
                LEFT JOIN INVENTARIO_BALANCES ib ON ib.PRODUCTO_ID = p.ID AND ib.ALMACEN_ID = 1
                WHERE p.CODIGO = @Codigo
                  AND p.ELIMINADO_EN IS NULL", connection);

            command.Parameters.AddWithValue("@Codigo", codigo);

            await using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                var producto = MapProducto(reader);
                // Replaces the DINVENTARIO value that MapProducto set with the joined balance; a
                // null here becomes 0.
                producto.Inventario = reader.IsDBNull(reader.GetOrdinal("INVENTARIO_REAL"))
                    ? 0 : reader.GetDouble(reader.GetOrdinal("INVENTARIO_REAL"));
                return producto;
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al buscar producto por código: {Codigo}", codigo);
            throw;
        }
    }

    /// <summary>
    /// Same lookup by primary key, but with no ELIMINADO_EN filter and no FIRST, so a soft-deleted
    /// product is still returned.
    /// </summary>
    public async Task<Producto?> GetByIdAsync(int id)
    {
        try
        {
            await using var connection = await _context.CreateConnectionAsync();
            await using var command = new FbCommand(@"
                SELECT p.*, COALESCE(ib.CANTIDAD_ACTUAL, p.DINVENTARIO) AS INVENTARIO_REAL
                FROM PRODUCTOS p
                LEFT JOIN INVENTARIO_BALANCES ib ON ib.PRODUCTO_ID = p.ID AND ib.ALMACEN_ID = 1
                WHERE p.ID = @Id", connection);

            command.Parameters.AddWithValue("@Id", id);

            await using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                var producto = MapProducto(reader);
                producto.Inventario = reader.IsDBNull(reader.GetOrdinal("INVENTARIO_REAL"))
                    ? 0 : reader.GetDouble(reader.GetOrdinal("INVENTARIO_REAL"));
                return producto;
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al buscar producto por ID: {Id}", id);
            throw;
        }
    }

    /// <summary>
    /// Pages through non-deleted products ordered by description, using Firebird FIRST/SKIP. With
    /// limite 100 and offset 200, rows 201 to 300 of that ordering are returned. Both values are
    /// ints inserted directly into the SQL text.
    /// </summary>
    public async Task<List<Producto>> GetAllAsync(int limite = 100, int offset = 0)
    {
        var productos = new List<Producto>();

        try
        {
            await using var connection = await _context.CreateConnectionAsync();
            await using var command = new FbCommand($@"
                SELECT FIRST {limite} SKIP {offset} p.*, COALESCE(ib.CANTIDAD_ACTUAL, p.DINVENTARIO) AS INVENTARIO_REAL
                FROM PRODUCTOS p
                LEFT JOIN INVENTARIO_BALANCES ib ON ib.PRODUCTO_ID = p.ID AND ib.ALMACEN_ID = 1
                WHERE p.ELIMINADO_EN IS NULL
                ORDER BY p.DESCRIPCION", connection);

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var prod = MapProducto(reader);
                prod.Inventario = reader.IsDBNull(reader.GetOrdinal("INVENTARIO_REAL"))
                    ? 0 : reader.GetDouble(reader.GetOrdinal("INVENTARIO_REAL"));
                productos.Add(prod);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener lista de productos");
            throw;
        }

        return productos;
    }

    /// <summary>
    /// Pages through every product ordered by ID, soft-deleted ones included. It has no balance
    /// join, so Inventario keeps the DINVENTARIO column value set by MapProducto. Ordering by ID
    /// keeps the pages stable while rows are read in chunks of limite.
    /// </summary>
    public async Task<List<Producto>> GetAllForSyncAsync(int limite = 500, int offset = 0)
    {
        var productos = new List<Producto>();

        try
        {
            await using var connection = await _context.CreateConnectionAsync();
            await using var command = new FbCommand($@"
                SELECT FIRST {limite} SKIP {offset} *
                FROM PRODUCTOS
                ORDER BY ID", connection);

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                productos.Add(MapProducto(reader));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener productos para sync");
            throw;
        }

        return productos;
    }

    /// <summary>
    /// Substring search on code or description among non-deleted products, limited to limite rows
    /// and sorted by description. Inventario uses the same balance-or-DINVENTARIO rule as the other
    /// reads.
    /// </summary>
    public async Task<List<Producto>> BuscarAsync(string termino, int limite = 50)
    {
        var productos = new List<Producto>();

        try
        {
            await using var connection = await _context.CreateConnectionAsync();
            // LIKE en Firebird es case-sensitive. Usamos CONTAINING
            // que es case-insensitive.
            await using var command = new FbCommand($@"
                SELECT FIRST {limite} p.*, COALESCE(ib.CANTIDAD_ACTUAL, p.DINVENTARIO) AS INVENTARIO_REAL
                FROM PRODUCTOS p
                LEFT JOIN INVENTARIO_BALANCES ib ON ib.PRODUCTO_ID = p.ID AND ib.ALMACEN_ID = 1
                WHERE p.ELIMINADO_EN IS NULL
                  AND (p.CODIGO CONTAINING @Termino OR p.DESCRIPCION CONTAINING @Termino)
                ORDER BY p.DESCRIPCION", connection);

            // The single @Termino parameter feeds both CONTAINING conditions.
            command.Parameters.AddWithValue("@Termino", termino);

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var prod = MapProducto(reader);
                prod.Inventario = reader.IsDBNull(reader.GetOrdinal("INVENTARIO_REAL"))
                    ? 0 : reader.GetDouble(reader.GetOrdinal("INVENTARIO_REAL"));
                productos.Add(prod);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al buscar productos: {Termino}", termino);
            throw;
        }

        return productos;
    }

    /// <summary>
    /// Lists products that track inventory, have a minimum above zero, and whose warehouse-1
    /// balance is at or below that minimum. Here a missing balance counts as 0, not DINVENTARIO.
    /// Results are sorted by shortfall, so a product with minimum 10 and balance 3 (short by 7)
    /// comes before one with minimum 5 and balance 4 (short by 1).
    /// </summary>
    public async Task<List<Producto>> GetProductosBajoStockAsync()
    {
        var productos = new List<Producto>();

        try
        {
            await using var connection = await _context.CreateConnectionAsync();
            await using var command = new FbCommand(@"
                SELECT p.*, COALESCE(ib.CANTIDAD_ACTUAL, 0) AS INVENTARIO_REAL,
                       prov.NOMBRE AS PROVEEDOR_NOMBRE
                FROM PRODUCTOS p
                LEFT JOIN INVENTARIO_BALANCES ib ON ib.PRODUCTO_ID = p.ID AND ib.ALMACEN_ID = 1
                LEFT JOIN PROVEEDORES prov ON prov.ID = p.PROVID
                WHERE p.ELIMINADO_EN IS NULL
                  AND p.USA_INVENTARIO = 't'
                  AND p.DINVMINIMO > 0
                  AND COALESCE(ib.CANTIDAD_ACTUAL, 0) <= p.DINVMINIMO
                ORDER BY (p.DINVMINIMO - COALESCE(ib.CANTIDAD_ACTUAL, 0)) DESC", connection);

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var prod = MapProducto(reader);
                // Override inventario with real balance
                var invOrd = reader.GetOrdinal("INVENTARIO_REAL");
                // Inventario is the balance or 0, matching the value the WHERE clause compared.
                prod.Inventario = reader.IsDBNull(invOrd) ? 0 : reader.GetDouble(invOrd);
                // Set proveedor name if available
                try
                {
                    var provOrd = reader.GetOrdinal("PROVEEDOR_NOMBRE");
                    // The name is trimmed; a null name, for example when PROVID matches no
                    // supplier, stays null.
                    prod.ProveedorNombre = reader.IsDBNull(provOrd) ? null : reader.GetString(provOrd)?.Trim();
                }
                catch { }
                productos.Add(prod);
            }

            _logger.LogInformation("Encontrados {Count} productos bajo stock mínimo", productos.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener productos bajo stock");
            throw;
        }

        return productos;
    }

    /// <summary>
    /// Writes only the DINVENTARIO column. The reads above prefer the warehouse-1 balance, so this
    /// value shows only for products with no balance row. Returns false when no row has this ID.
    /// </summary>
    public async Task<bool> UpdateInventarioAsync(int productoId, double nuevoInventario)
    {
        try
        {
            await using var connection = await _context.CreateConnectionAsync();
            await using var command = new FbCommand(@"
                UPDATE PRODUCTOS
                SET DINVENTARIO = @Inventario
                WHERE ID = @Id", connection);

            command.Parameters.AddWithValue("@Id", productoId);
            command.Parameters.AddWithValue("@Inventario", nuevoInventario);

            var rowsAffected = await command.ExecuteNonQueryAsync();
            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al actualizar inventario del producto: {ProductoId}", productoId);
            throw;
        }
    }

    /// <summary>
    /// Builds an UPDATE that sets only the values supplied. A given cost or price first copies the
    /// current column into its _ANTERIOR column, and a price also sets PFINAL. A description is
    /// applied only when it is not blank. When nothing is supplied the method returns false without
    /// running any SQL.
    /// </summary>
    public async Task<bool> UpdatePreciosAsync(int productoId, decimal? costo, decimal? precioVenta, string? descripcion)
    {
        try
        {
            await using var connection = await _context.CreateConnectionAsync();

            // Build dynamic SET clause based on what's provided
            var setClauses = new List<string>();
            // The command starts with no text because its SET clause is assembled below;
            // parameters are added as each clause is chosen.
            await using var command = new FbCommand { Connection = connection };

            if (costo.HasValue)
            {
                setClauses.Add("PCOSTO_ANTERIOR = PCOSTO");
                setClauses.Add("PCOSTO = @Costo");
                command.Parameters.AddWithValue("@Costo", costo.Value);
            }

            if (precioVenta.HasValue)
            {
                setClauses.Add("PVENTA_ANTERIOR = PVENTA");
                setClauses.Add("PVENTA = @PrecioVenta");
                // PVENTA and PFINAL share the one @PrecioVenta parameter, so both get the same
                // value.
                setClauses.Add("PFINAL = @PrecioVenta");
                command.Parameters.AddWithValue("@PrecioVenta", precioVenta.Value);
            }

            if (!string.IsNullOrWhiteSpace(descripcion))
            {
                setClauses.Add("DESCRIPCION = @Descripcion");
                command.Parameters.AddWithValue("@Descripcion", descripcion);
            }

            // Recalculate profit margin if cost or price changed
            if (costo.HasValue || precioVenta.HasValue)
            {
                // The margin uses the new value where one was given and the stored column
                // otherwise. With a new cost of 80 and a stored PVENTA of 100, it gives (100 - 80)
                // / 80 * 100 = 25. When the effective cost is 0 or null, the margin is 0 and no
                // division happens.
                setClauses.Add(@"PORCENTAJE_GANANCIA = CASE
                    WHEN COALESCE(@NewCosto, PCOSTO, 0) > 0
                    THEN ((COALESCE(@NewPrecio, PVENTA, 0) - COALESCE(@NewCosto, PCOSTO, 0)) / COALESCE(@NewCosto, PCOSTO, 1)) * 100
                    ELSE 0 END");
                // A value that was not supplied is sent as NULL so COALESCE falls back to the
                // stored column.
                if (!costo.HasValue) command.Parameters.AddWithValue("@NewCosto", DBNull.Value);
                else command.Parameters.AddWithValue("@NewCosto", costo.Value);
                if (!precioVenta.HasValue) command.Parameters.AddWithValue("@NewPrecio", DBNull.Value);
                else command.Parameters.AddWithValue("@NewPrecio", precioVenta.Value);
            }

            // Reached only when there is no cost, no price and a blank description.
            if (setClauses.Count == 0)
                return false;

            // @Id is added last because the WHERE clause is appended only after all SET clauses
            // are known.
            var sql = "UPDATE PRODUCTOS SET " + string.Join(", ", setClauses) + " WHERE ID = @Id";
            command.CommandText = sql;
            command.Parameters.AddWithValue("@Id", productoId);

            var rowsAffected = await command.ExecuteNonQueryAsync();

            // A success is logged only when a row changed; the return value gives the same result
            // to the caller.
            if (rowsAffected > 0)
            {
                _logger.LogInformation("Producto actualizado: ID={Id}, Costo={Costo}, PrecioVenta={PrecioVenta}",
                    productoId, costo, precioVenta);
            }

            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al actualizar precios del producto: {ProductoId}", productoId);
            throw;
        }
    }

    /// <summary>
    /// True when at least one non-deleted product has exactly this code; soft-deleted products with
    /// the code are not counted.
    /// </summary>
    public async Task<bool> ExisteAsync(string codigo)
    {
        try
        {
            await using var connection = await _context.CreateConnectionAsync();
            await using var command = new FbCommand(@"
                SELECT COUNT(*) FROM PRODUCTOS
                WHERE CODIGO = @Codigo AND ELIMINADO_EN IS NULL", connection);

            command.Parameters.AddWithValue("@Codigo", codigo);

            var count = await command.ExecuteScalarAsync();
            // COUNT(*) always returns one row, so the scalar is never null here.
            return Convert.ToInt32(count) > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al verificar existencia de producto: {Codigo}", codigo);
            throw;
        }
    }

    /// <summary>
    /// Advances the GEN_PRODUCTOS_ID generator by 1 and returns the new value. RDB$DATABASE has
    /// exactly one row, so the select yields one value. Each call uses up a number whether or not
    /// it is later inserted.
    /// </summary>
    public async Task<int> GetNextIdAsync()
    {
        try
        {
            await using var connection = await _context.CreateConnectionAsync();
            await using var command = new FbCommand("SELECT GEN_ID(GEN_PRODUCTOS_ID, 1) FROM RDB$DATABASE", connection);
            var result = await command.ExecuteScalarAsync();
            return Convert.ToInt32(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener siguiente ID de producto");
            throw;
        }
    }

    /// <summary>
    /// Returns the balance of one product in the chosen warehouse, with no DINVENTARIO fallback.
    /// When the product exists but has no balance row, COALESCE gives 0. When no product has the
    /// ID, the query returns no row, the scalar is null, and the method also returns 0.
    /// </summary>
    public async Task<double> GetExistenciaRealAsync(int productoId, int almacenId = 1)
    {
        try
        {
            await using var connection = await _context.CreateConnectionAsync();
            await using var command = new FbCommand(@"
                SELECT COALESCE(ib.CANTIDAD_ACTUAL, 0)
                FROM PRODUCTOS p
                LEFT JOIN INVENTARIO_BALANCES ib ON ib.PRODUCTO_ID = p.ID AND ib.ALMACEN_ID = @AlmacenId
                WHERE p.ID = @ProductoId", connection);

            command.Parameters.AddWithValue("@ProductoId", productoId);
            command.Parameters.AddWithValue("@AlmacenId", almacenId);

            var result = await command.ExecuteScalarAsync();
            return result != null && result != DBNull.Value ? Convert.ToDouble(result) : 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener existencia real del producto: {Id}", productoId);
            throw;
        }
    }

    public async Task<Dictionary<string, (Producto Producto, double ExistenciaReal)>> GetProductosConExistenciaBatchAsync(IEnumerable<string> codigos)
    {
        var result = new Dictionary<string, (Producto, double)>(StringComparer.OrdinalIgnoreCase);
        var codigosList = codigos.Distinct().ToList();
        // An empty input returns an empty dictionary before any connection is opened, which also
        // avoids an empty IN () list.
        if (codigosList.Count == 0) return result;

        try
        {
            await using var connection = await _context.CreateConnectionAsync();
            // One numbered placeholder per code, for example three codes give "@C0,@C1,@C2", so
            // the values are bound as parameters and not inserted into the SQL.
            var placeholders = string.Join(",", codigosList.Select((_, i) => $"@C{i}"));

            var sql = $@"
                SELECT p.*, COALESCE(ib.CANTIDAD_ACTUAL, 0) AS EXISTENCIA_REAL
                FROM PRODUCTOS p
                LEFT JOIN INVENTARIO_BALANCES ib ON ib.PRODUCTO_ID = p.ID AND ib.ALMACEN_ID = 1
                WHERE p.CODIGO IN ({placeholders})
                  AND p.ELIMINADO_EN IS NULL";

            await using var command = new FbCommand(sql, connection);
            for (int i = 0; i < codigosList.Count; i++)
                command.Parameters.AddWithValue($"@C{i}", codigosList[i]);

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var prod = MapProducto(reader);
                // This existence falls back to 0, not to DINVENTARIO, and is returned beside the
                // product; prod.Inventario keeps the DINVENTARIO value.
                var existencia = reader.IsDBNull(reader.GetOrdinal("EXISTENCIA_REAL"))
                    ? 0 : reader.GetDouble(reader.GetOrdinal("EXISTENCIA_REAL"));
                // Rows with an empty or null code are skipped so that no empty key is stored.
                var codigo = prod.Codigo?.Trim() ?? "";
                if (!string.IsNullOrEmpty(codigo))
                    result[codigo] = (prod, existencia);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener productos batch ({Count} códigos)", codigosList.Count);
            throw;
        }

        return result;
    }

    /// <summary>
    /// Inserts a product under an ID taken from the generator and returns that ID. Columns not
    /// listed in the INSERT are left to their database defaults.
    /// </summary>
    public async Task<int> CreateAsync(Producto producto)
    {
        try
        {
            await using var connection = await _context.CreateConnectionAsync();

            // Generar ID usando el generador de la base de datos
            var newId = await GetNextIdAsync();

            await using var command = new FbCommand(@"
                INSERT INTO PRODUCTOS (
                    ID, CODIGO, DESCRIPCION, TVENTA, PCOSTO, PVENTA,
                    DEPT, DINVENTARIO, DINVMINIMO, DINVMAXIMO,
                    PORCENTAJE_GANANCIA, PFINAL, ES_KIT, USA_INVENTARIO
                ) VALUES (
                    @Id, @Codigo, @Descripcion, @TipoVenta, @Costo, @PrecioVenta,
                    @DepartamentoId, @Inventario, @InvMinimo, @InvMaximo,
                    @PorcentajeGanancia, @PrecioFinal, @EsKit, @UsaInventario
                )", connection);

            command.Parameters.AddWithValue("@Id", newId);
            command.Parameters.AddWithValue("@Codigo", producto.Codigo);
            command.Parameters.AddWithValue("@Descripcion", producto.Descripcion ?? (object)DBNull.Value);
            // An empty sale type is stored as "U", the same default MapProducto uses when reading
            // a null TVENTA.
            command.Parameters.AddWithValue("@TipoVenta", string.IsNullOrEmpty(producto.TipoVenta) ? "U" : producto.TipoVenta);
            command.Parameters.AddWithValue("@Costo", producto.Costo);
            command.Parameters.AddWithValue("@PrecioVenta", producto.PrecioVenta);
            // The ternary boxes both branches as object, so a missing department is stored as
            // NULL.
            command.Parameters.AddWithValue("@DepartamentoId", producto.DepartamentoId.HasValue ? producto.DepartamentoId.Value : DBNull.Value);
            command.Parameters.AddWithValue("@Inventario", producto.Inventario);
            command.Parameters.AddWithValue("@InvMinimo", producto.InventarioMinimo);
            command.Parameters.AddWithValue("@InvMaximo", producto.InventarioMaximo);
            command.Parameters.AddWithValue("@PorcentajeGanancia", producto.PorcentajeGanancia);
            // A final price of zero or less falls back to the sale price. For example, PrecioFinal
            // 0 and PrecioVenta 25.5 store 25.5.
            command.Parameters.AddWithValue("@PrecioFinal", producto.PrecioFinal > 0 ? producto.PrecioFinal : producto.PrecioVenta);
            // Booleans are stored as 't'/'f' characters, which GetBoolSafe reads back as
            // true/false.
            command.Parameters.AddWithValue("@EsKit", producto.EsKit ? "t" : "f");
            command.Parameters.AddWithValue("@UsaInventario", producto.UsaInventario ? "t" : "f");

            await command.ExecuteNonQueryAsync();

            _logger.LogInformation("Producto creado: ID={Id}, Codigo={Codigo}", newId, producto.Codigo);
            return newId;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al crear producto: {Codigo}", producto.Codigo);
            throw;
        }
    }

    /// <summary>
    /// Builds a Producto from the current reader row. GetOrdinal is called for each listed column,
    /// so the query must include them all. Null text and integer columns become "", null, "U" or 0
    /// as written per field. Decimal and boolean columns go through the helpers below, which fall
    /// back to 0 or false.
    /// </summary>
    private static Producto MapProducto(FbDataReader reader)
    {
        var producto = new Producto
        {
            Id = reader.GetInt32(reader.GetOrdinal("ID")),
            Codigo = reader.IsDBNull(reader.GetOrdinal("CODIGO")) ? "" : reader.GetString(reader.GetOrdinal("CODIGO")),
            Descripcion = reader.IsDBNull(reader.GetOrdinal("DESCRIPCION")) ? null : reader.GetString(reader.GetOrdinal("DESCRIPCION")),
            TipoVenta = reader.IsDBNull(reader.GetOrdinal("TVENTA")) ? "U" : reader.GetString(reader.GetOrdinal("TVENTA")),
            Costo = GetDecimalSafe(reader, "PCOSTO"),
            PrecioVenta = GetDecimalSafe(reader, "PVENTA"),
            DepartamentoId = reader.IsDBNull(reader.GetOrdinal("DEPT")) ? null : reader.GetInt32(reader.GetOrdinal("DEPT")),
            ProveedorId = reader.IsDBNull(reader.GetOrdinal("PROVID")) ? null : reader.GetInt32(reader.GetOrdinal("PROVID")),
            UnidadMedidaId = reader.IsDBNull(reader.GetOrdinal("UMEDIDA")) ? null : reader.GetInt32(reader.GetOrdinal("UMEDIDA")),
            PrecioMayoreo = GetDecimalSafe(reader, "MAYOREO"),
            Prioridad = reader.IsDBNull(reader.GetOrdinal("IPRIORIDAD")) ? (short)0 : reader.GetInt16(reader.GetOrdinal("IPRIORIDAD")),
            Inventario = reader.IsDBNull(reader.GetOrdinal("DINVENTARIO")) ? 0 : reader.GetDouble(reader.GetOrdinal("DINVENTARIO")),
            InventarioMinimo = reader.IsDBNull(reader.GetOrdinal("DINVMINIMO")) ? 0 : reader.GetDouble(reader.GetOrdinal("DINVMINIMO")),
            InventarioMaximo = reader.IsDBNull(reader.GetOrdinal("DINVMAXIMO")) ? 0 : reader.GetDouble(reader.GetOrdinal("DINVMAXIMO")),
            ChecadoEn = reader.IsDBNull(reader.GetOrdinal("CHECADO_EN")) ? null : reader.GetDateTime(reader.GetOrdinal("CHECADO_EN")),
            PorcentajeGanancia = GetDecimalSafe(reader, "PORCENTAJE_GANANCIA"),
            Impuestos = reader.IsDBNull(reader.GetOrdinal("IMPUESTOS")) ? null : reader.GetString(reader.GetOrdinal("IMPUESTOS")),
            PrecioVentaAnterior = GetDecimalSafe(reader, "PVENTA_ANTERIOR"),
            CostoAnterior = GetDecimalSafe(reader, "PCOSTO_ANTERIOR"),
            PrecioMayoreoAnterior = GetDecimalSafe(reader, "PMAYOREO_ANTERIOR"),
            MedidaId = reader.IsDBNull(reader.GetOrdinal("MEDIDA_ID")) ? null : reader.GetInt32(reader.GetOrdinal("MEDIDA_ID")),
            PrecioFinal = GetDecimalSafe(reader, "PFINAL"),
            PrecioMayoreoFinal = GetDecimalSafe(reader, "PMAYOREOFINAL"),
            EsKit = GetBoolSafe(reader, "ES_KIT"),
            UsaInventario = GetBoolSafe(reader, "USA_INVENTARIO"),
            EliminadoEn = reader.IsDBNull(reader.GetOrdinal("ELIMINADO_EN")) ? null : reader.GetDateTime(reader.GetOrdinal("ELIMINADO_EN"))
        };

        return producto;
    }

    // Helper para manejar decimales de forma segura
    private static decimal GetDecimalSafe(FbDataReader reader, string column)
    {
        try
        {
            var ordinal = reader.GetOrdinal(column);
            if (reader.IsDBNull(ordinal))
                return 0m;

            var value = reader.GetValue(ordinal);
            // Convert.ToDecimal accepts whatever numeric type the driver returns for the column.
            return Convert.ToDecimal(value);
        }
        catch
        {
            return 0m;
        }
    }

    // Helper para manejar booleanos de Firebird (que se guardan como CHAR(1) con 't' o 'f')
    private static bool GetBoolSafe(FbDataReader reader, string column)
    {
        try
        {
            var ordinal = reader.GetOrdinal(column);
            if (reader.IsDBNull(ordinal))
                return false;

            var value = reader.GetValue(ordinal)?.ToString()?.Trim().ToLower() ?? "";
            return value == "t" || value == "true" || value == "1" || value == "s";
        }
        catch
        {
            return false;
        }
    }
}
