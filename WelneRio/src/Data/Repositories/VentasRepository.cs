/*
 * Reads point-of-sale data from a Firebird database: sale tickets and their line items, shifts,
 * daily cut summaries, per-department totals, departments, and user and register names. It also
 * builds the sales aggregates used for reports, product consumption and monthly forecasting. Each
 * query method opens its own connection from the injected context and runs one SQL command with
 * named parameters. It turns the rows into domain objects or tuples through the private Map
 * methods, which rely on the null-tolerant helpers at the bottom. Most ticket queries keep only
 * rows with ESTA_CANCELADO = 'f' and ACTIVO = 't', and their date ranges include both ends.
 * Failures are logged and rethrown, except in the two name lookups, which log and return null.
 */
using FirebirdSql.Data.FirebirdClient;
using WelneRio.Data;
using WelneRio.Models.Domain;

namespace WelneRio.Data.Repositories;

/// <summary>
/// Implementación del Repository para Ventas
/// Acceso a datos de tickets, artículos y cortes en Firebird
/// </summary>
public class VentasRepository : IVentasRepository
{
    /// <summary>
    /// Connection source; each query asks it for a new connection and disposes of it when the
    /// method ends, so no connection is shared between calls or kept in the instance.
    /// </summary>
    private readonly IFirebirdContext _context;
    /// <summary>
    /// Receives the error logged in each catch block before the exception is rethrown or, in the
    /// two name lookups, swallowed.
    /// </summary>
    private readonly ILogger<VentasRepository> _logger;

    /// <summary>
    /// Stores the context and logger as given; nothing touches the database until a query method is
    /// called.
    /// </summary>
    public VentasRepository(IFirebirdContext context, ILogger<VentasRepository> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Obtiene una venta por ID
    /// </summary>
    public async Task<Venta?> GetVentaByIdAsync(int id)
    {
        try
        {
            // The using declarations dispose of reader, command and connection in reverse order
            // when the method leaves, including on the early return below and when an exception is
            // rethrown.
            using var connection = await _context.CreateConnectionAsync();
            // The LEFT JOIN adds NOMBRE_CAJERO, which MapVenta reads, and keeps the ticket even
            // when no user matches, leaving the name null.
            using var command = new FbCommand(@"
                SELECT FIRST 1 v.*, u.NOMBRE_COMPLETO AS NOMBRE_CAJERO
                FROM VENTATICKETS v
                LEFT JOIN USUARIOS u ON v.CAJERO_ID = u.ID
                WHERE v.ID = @Id", connection);
            command.Parameters.AddWithValue("@Id", id);

            using var reader = await command.ExecuteReaderAsync();
            // Unlike the range queries, no canceled or active filter applies here, so a canceled
            // ticket is still returned by its ID; null means no row has that ID.
            if (await reader.ReadAsync())
            {
                return MapVenta(reader);
            }
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener venta: {Id}", id);
            // throw; keeps the original stack trace, so callers see the driver's exception after
            // it has been logged.
            throw;
        }
    }

    /// <summary>
    /// Obtiene ventas por rango de fechas
    /// </summary>
    public async Task<List<Venta>> GetVentasByFechaAsync(DateTime desde, DateTime hasta, int limite = 100)
    {
        var ventas = new List<Venta>();
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            // limite is written into the SQL text as an integer after FIRST, and rows are sorted
            // newest first, so with limite 100 and 250 matching tickets only the 100 latest come
            // back.
            var sql = $@"
                SELECT FIRST {limite} v.*, u.NOMBRE_COMPLETO AS NOMBRE_CAJERO
                FROM VENTATICKETS v
                LEFT JOIN USUARIOS u ON v.CAJERO_ID = u.ID
                WHERE v.VENDIDO_EN >= @Desde AND v.VENDIDO_EN <= @Hasta
                  AND v.ESTA_CANCELADO = 'f'
                  AND v.ACTIVO = 't'
                ORDER BY v.VENDIDO_EN DESC";

            using var command = new FbCommand(sql, connection);
            // Both bounds are inclusive: a hasta at midnight keeps tickets sold exactly at
            // midnight but drops everything later that day, so a whole day is covered only when
            // hasta reaches that day's end.
            command.Parameters.AddWithValue("@Desde", desde);
            command.Parameters.AddWithValue("@Hasta", hasta);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                ventas.Add(MapVenta(reader));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener ventas por fecha");
            throw;
        }
        // An empty list means no matching tickets; errors never reach this line because the catch
        // rethrows.
        return ventas;
    }

    /// <summary>
    /// Obtiene el total de ventas en un rango de fechas
    /// </summary>
    public async Task<decimal> GetTotalVentasAsync(DateTime desde, DateTime hasta)
    {
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            // COALESCE turns the SUM of an empty range, which is NULL in SQL, into 0, and an
            // aggregate without GROUP BY yields exactly one row, so the scalar is a number.
            using var command = new FbCommand(@"
                SELECT COALESCE(SUM(TOTAL), 0)
                FROM VENTATICKETS
                WHERE VENDIDO_EN >= @Desde AND VENDIDO_EN <= @Hasta
                  AND ESTA_CANCELADO = 'f'
                  AND ACTIVO = 't'", connection);

            command.Parameters.AddWithValue("@Desde", desde);
            command.Parameters.AddWithValue("@Hasta", hasta);

            var result = await command.ExecuteScalarAsync();
            // The ?? 0 covers only a null from ExecuteScalarAsync; a DBNull is already ruled out
            // by COALESCE.
            return Convert.ToDecimal(result ?? 0);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al calcular total ventas");
            throw;
        }
    }

    /// <summary>
    /// Obtiene el total de ganancia en un rango de fechas
    /// </summary>
    public async Task<decimal> GetTotalGananciaAsync(DateTime desde, DateTime hasta)
    {
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            // Same filter and bounds as GetTotalVentasAsync, summing GANANCIA instead of TOTAL, so
            // both figures describe the same set of tickets.
            using var command = new FbCommand(@"
                SELECT COALESCE(SUM(GANANCIA), 0)
                FROM VENTATICKETS
                WHERE VENDIDO_EN >= @Desde AND VENDIDO_EN <= @Hasta
                  AND ESTA_CANCELADO = 'f'
                  AND ACTIVO = 't'", connection);

            command.Parameters.AddWithValue("@Desde", desde);
            command.Parameters.AddWithValue("@Hasta", hasta);

            var result = await command.ExecuteScalarAsync();
            return Convert.ToDecimal(result ?? 0);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al calcular total ganancia");
            throw;
        }
    }

    /// <summary>
    /// Obtiene el número de tickets en un rango de fechas
    /// </summary>
    public async Task<int> GetNumeroTicketsAsync(DateTime desde, DateTime hasta)
    {
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            // Counts ticket rows, not line items: with two active tickets and one canceled ticket
            // in the range, the result is 2.
            using var command = new FbCommand(@"
                SELECT COUNT(*)
                FROM VENTATICKETS
                WHERE VENDIDO_EN >= @Desde AND VENDIDO_EN <= @Hasta
                  AND ESTA_CANCELADO = 'f'
                  AND ACTIVO = 't'", connection);

            command.Parameters.AddWithValue("@Desde", desde);
            command.Parameters.AddWithValue("@Hasta", hasta);

            var result = await command.ExecuteScalarAsync();
            // COUNT(*) never yields NULL, so the fallback only guards a null scalar.
            return Convert.ToInt32(result ?? 0);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al contar tickets");
            throw;
        }
    }

    /// <summary>
    /// Obtiene los artículos de un ticket
    /// </summary>
    public async Task<List<VentaArticulo>> GetArticulosByTicketIdAsync(int ticketId)
    {
        var articulos = new List<VentaArticulo>();
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            // Neither returned lines nor the parent ticket's state are filtered, so every line of
            // the ticket comes back in line-ID order, including lines with FUE_DEVUELTO set.
            using var command = new FbCommand(@"
                SELECT * FROM VENTATICKETS_ARTICULOS
                WHERE TICKET_ID = @TicketId
                ORDER BY ID", connection);
            command.Parameters.AddWithValue("@TicketId", ticketId);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                articulos.Add(MapVentaArticulo(reader));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener artículos del ticket: {TicketId}", ticketId);
            throw;
        }
        // A ticket with no lines, or an unknown ID, gives an empty list rather than null.
        return articulos;
    }

    /// <summary>
    /// Obtiene productos más vendidos en un rango de fechas
    /// </summary>
    public async Task<List<(string Codigo, string Nombre, double CantidadVendida, decimal TotalVentas, decimal TotalGanancia, string? Departamento)>> GetTopProductosVendidosAsync(DateTime desde, DateTime hasta, int limite = 10)
    {
        // The element names here differ from the return type's (CantidadTotal versus
        // CantidadVendida); tuple conversion is positional, so only the order of the six elements
        // matters.
        var productos = new List<(string Codigo, string Nombre, double CantidadTotal, decimal TotalVentas, decimal TotalGanancia, string? Departamento)>();
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            // Grouping includes the product name and the department name, so one code sold under
            // two departments gives two rows: 5 units under one and 3 under the other appear as
            // separate rows, not one row of 8. The sort by units runs before FIRST, so limite
            // keeps the top sellers by quantity, not by money.
            var sql = $@"
                SELECT FIRST {limite}
                    va.PRODUCTO_CODIGO,
                    va.PRODUCTO_NOMBRE,
                    SUM(va.CANTIDAD) AS TOTAL_CANTIDAD,
                    SUM(va.TOTAL_ARTICULO) AS TOTAL_VENTAS,
                    SUM(va.GANANCIA) AS TOTAL_GANANCIA,
                    d.NOMBRE AS DEPARTAMENTO
                FROM VENTATICKETS_ARTICULOS va
                INNER JOIN VENTATICKETS vt ON va.TICKET_ID = vt.ID
                LEFT JOIN DEPARTAMENTOS d ON va.DEPARTAMENTO_ID = d.ID
                WHERE vt.VENDIDO_EN >= @Desde AND vt.VENDIDO_EN <= @Hasta
                  AND vt.ESTA_CANCELADO = 'f'
                  AND vt.ACTIVO = 't'
                  AND (va.FUE_DEVUELTO IS NULL OR va.FUE_DEVUELTO = 'f')
                GROUP BY va.PRODUCTO_CODIGO, va.PRODUCTO_NOMBRE, d.NOMBRE
                ORDER BY TOTAL_CANTIDAD DESC";

            using var command = new FbCommand(sql, connection);
            // Lines flagged FUE_DEVUELTO and lines of canceled or inactive tickets are left out; a
            // flagged line is dropped whole, and CANTIDAD_DEVUELTA is not subtracted anywhere in
            // this query.
            command.Parameters.AddWithValue("@Desde", desde);
            command.Parameters.AddWithValue("@Hasta", hasta);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // PRODUCTO_CODIGO is read without a null check; the name falls back to an empty
                // string, and the department is null when the LEFT JOIN finds no department row.
                productos.Add((
                    reader.GetString(reader.GetOrdinal("PRODUCTO_CODIGO")).Trim(),
                    reader.IsDBNull(reader.GetOrdinal("PRODUCTO_NOMBRE")) ? "" : reader.GetString(reader.GetOrdinal("PRODUCTO_NOMBRE")).Trim(),
                    Convert.ToDouble(reader.GetValue(reader.GetOrdinal("TOTAL_CANTIDAD"))),
                    GetDecimalSafe(reader, "TOTAL_VENTAS"),
                    GetDecimalSafe(reader, "TOTAL_GANANCIA"),
                    reader.IsDBNull(reader.GetOrdinal("DEPARTAMENTO")) ? null : reader.GetString(reader.GetOrdinal("DEPARTAMENTO")).Trim()
                ));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener top productos vendidos");
            throw;
        }
        return productos;
    }

    /// <summary>
    /// Obtiene resumen agregado de un rango de fechas (una sola query)
    /// </summary>
    public async Task<(decimal TotalVentas, decimal TotalGanancia, int NumTickets)> GetResumenRangoAsync(DateTime desde, DateTime hasta)
    {
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            // Yields the same three values as GetTotalVentasAsync, GetTotalGananciaAsync and
            // GetNumeroTicketsAsync under the identical filter, but in one round trip on one
            // connection.
            using var command = new FbCommand(@"
                SELECT COALESCE(SUM(TOTAL), 0), COALESCE(SUM(GANANCIA), 0), COUNT(*)
                FROM VENTATICKETS
                WHERE VENDIDO_EN >= @Desde AND VENDIDO_EN <= @Hasta
                  AND ESTA_CANCELADO = 'f'
                  AND ACTIVO = 't'", connection);

            command.Parameters.AddWithValue("@Desde", desde);
            command.Parameters.AddWithValue("@Hasta", hasta);

            using var reader = await command.ExecuteReaderAsync();
            // An aggregate without GROUP BY returns one row even for an empty range, so this
            // branch gives (0, 0, 0) there through COALESCE and COUNT. The reads are by position
            // and follow the SELECT order, so reordering the columns would swap the tuple
            // elements.
            if (await reader.ReadAsync())
            {
                return (
                    Convert.ToDecimal(reader.GetValue(0)),
                    Convert.ToDecimal(reader.GetValue(1)),
                    Convert.ToInt32(reader.GetValue(2))
                );
            }
            return (0m, 0m, 0);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener resumen de rango");
            throw;
        }
    }

    /// <summary>
    /// Obtiene tendencia diaria de ventas en un rango de fechas
    /// </summary>
    public async Task<List<(DateTime Fecha, decimal TotalVentas, decimal TotalGanancia, int NumeroTickets)>> GetTendenciaDiariaAsync(DateTime desde, DateTime hasta)
    {
        // Element names differ from the return type's (Dia and NumTickets versus Fecha and
        // NumeroTickets); the conversion on return is positional.
        var resultado = new List<(DateTime Dia, decimal TotalVentas, decimal TotalGanancia, int NumTickets)>();
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            // CAST to DATE drops the time, so all tickets of one calendar day fall into one group,
            // and DIA is read back as a midnight DateTime. Days without sales produce no row: a
            // three-day range with sales only on the first and third days gives two entries, not
            // three with a zero.
            using var command = new FbCommand(@"
                SELECT
                    CAST(VENDIDO_EN AS DATE) AS DIA,
                    COALESCE(SUM(TOTAL), 0) AS TOTAL_VENTAS,
                    COALESCE(SUM(GANANCIA), 0) AS TOTAL_GANANCIA,
                    COUNT(*) AS NUM_TICKETS
                FROM VENTATICKETS
                WHERE VENDIDO_EN >= @Desde AND VENDIDO_EN <= @Hasta
                  AND ESTA_CANCELADO = 'f'
                  AND ACTIVO = 't'
                GROUP BY CAST(VENDIDO_EN AS DATE)
                ORDER BY DIA", connection);

            command.Parameters.AddWithValue("@Desde", desde);
            command.Parameters.AddWithValue("@Hasta", hasta);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                resultado.Add((
                    reader.GetDateTime(reader.GetOrdinal("DIA")),
                    Convert.ToDecimal(reader.GetValue(reader.GetOrdinal("TOTAL_VENTAS"))),
                    Convert.ToDecimal(reader.GetValue(reader.GetOrdinal("TOTAL_GANANCIA"))),
                    Convert.ToInt32(reader.GetValue(reader.GetOrdinal("NUM_TICKETS")))
                ));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener tendencia diaria");
            throw;
        }
        return resultado;
    }

    /// <summary>
    /// Obtiene ventas agrupadas por hora en un rango de fechas (todos los días)
    /// </summary>
    public async Task<List<(int Hora, decimal TotalVentas, int NumeroTickets)>> GetVentasPorHoraRangoAsync(DateTime desde, DateTime hasta)
    {
        var resultado = new List<(int Hora, decimal TotalVentas, int NumeroTickets)>();
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            // EXTRACT(HOUR) gives 0 to 23 and the grouping ignores the date, so sales at 10:15 on
            // one day and 10:40 on another both add to hour 10; hours without sales are absent
            // from the list.
            using var command = new FbCommand(@"
                SELECT
                    EXTRACT(HOUR FROM VENDIDO_EN) AS HORA,
                    COALESCE(SUM(TOTAL), 0) AS TOTAL_VENTAS,
                    COUNT(*) AS NUMERO_TICKETS
                FROM VENTATICKETS
                WHERE VENDIDO_EN >= @Desde AND VENDIDO_EN <= @Hasta
                  AND ESTA_CANCELADO = 'f'
                  AND ACTIVO = 't'
                GROUP BY EXTRACT(HOUR FROM VENDIDO_EN)
                ORDER BY HORA", connection);

            command.Parameters.AddWithValue("@Desde", desde);
            command.Parameters.AddWithValue("@Hasta", hasta);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Convert.ToInt32 accepts whatever integer type the driver returns for EXTRACT,
                // which a direct GetInt32 might not.
                resultado.Add((
                    Convert.ToInt32(reader.GetValue(reader.GetOrdinal("HORA"))),
                    GetDecimalSafe(reader, "TOTAL_VENTAS"),
                    Convert.ToInt32(reader.GetValue(reader.GetOrdinal("NUMERO_TICKETS")))
                ));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener ventas por hora (rango)");
            throw;
        }
        return resultado;
    }

    /// <summary>
    /// Obtiene ventas agrupadas por hora en un día específico
    /// </summary>
    public async Task<List<(int Hora, decimal TotalVentas, int NumeroTickets)>> GetVentasPorHoraAsync(DateTime fecha)
    {
        var resultado = new List<(int Hora, decimal TotalVentas, int NumeroTickets)>();
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            // Same hourly grouping as GetVentasPorHoraRangoAsync, limited to the one calendar day
            // of VENDIDO_EN.
            using var command = new FbCommand(@"
                SELECT
                    EXTRACT(HOUR FROM VENDIDO_EN) AS HORA,
                    COALESCE(SUM(TOTAL), 0) AS TOTAL_VENTAS,
                    COUNT(*) AS NUMERO_TICKETS
                FROM VENTATICKETS
                WHERE CAST(VENDIDO_EN AS DATE) = @Fecha
                  AND ESTA_CANCELADO = 'f'
                  AND ACTIVO = 't'
                GROUP BY EXTRACT(HOUR FROM VENDIDO_EN)
                ORDER BY HORA", connection);

            // fecha.Date strips the time from the argument, so any time of day passed in selects
            // the whole day.
            command.Parameters.AddWithValue("@Fecha", fecha.Date);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                resultado.Add((
                    Convert.ToInt32(reader.GetValue(reader.GetOrdinal("HORA"))),
                    GetDecimalSafe(reader, "TOTAL_VENTAS"),
                    Convert.ToInt32(reader.GetValue(reader.GetOrdinal("NUMERO_TICKETS")))
                ));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener ventas por hora");
            throw;
        }
        return resultado;
    }

    /// <summary>
    /// Obtiene turnos en un rango de fechas
    /// </summary>
    public async Task<List<Turno>> GetTurnosByFechaAsync(DateTime desde, DateTime hasta)
    {
        var turnos = new List<Turno>();
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            // Only INICIO_EN is tested, so a shift is chosen by its start: one opened before desde
            // and closed inside the range is left out. The joins supply NOMBRE_CAJERO and
            // NOMBRE_CAJA for MapTurno.
            using var command = new FbCommand(@"
                SELECT t.*, u.NOMBRE_COMPLETO AS NOMBRE_CAJERO, c.NOMBRE AS NOMBRE_CAJA
                FROM TURNOS t
                LEFT JOIN USUARIOS u ON u.ID = t.ID_CAJERO
                LEFT JOIN CAJAS c ON c.ID = t.ID_CAJA
                WHERE t.INICIO_EN >= @Desde AND t.INICIO_EN <= @Hasta
                ORDER BY t.INICIO_EN DESC", connection);

            command.Parameters.AddWithValue("@Desde", desde);
            command.Parameters.AddWithValue("@Hasta", hasta);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                turnos.Add(MapTurno(reader));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener turnos por fecha");
            throw;
        }
        return turnos;
    }

    /// <summary>
    /// Obtiene un turno por ID
    /// </summary>
    public async Task<Turno?> GetTurnoByIdAsync(int id)
    {
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            // This query reads TURNOS alone, so unless that table has NOMBRE_CAJERO or NOMBRE_CAJA
            // columns, GetStringSafe leaves both names null in MapTurno; GetTurnosByFechaAsync
            // fills them through its joins.
            using var command = new FbCommand(@"SELECT FIRST 1 * FROM TURNOS WHERE ID = @Id", connection);
            command.Parameters.AddWithValue("@Id", id);

            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                return MapTurno(reader);
            }
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener turno: {Id}", id);
            throw;
        }
    }

    /// <summary>
    /// Obtiene cortes de operaciones por período
    /// </summary>
    public async Task<List<CorteOperacion>> GetCortesPorPeriodoAsync(DateTime desde, DateTime hasta)
    {
        var cortes = new List<CorteOperacion>();
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            using var command = new FbCommand(@"
                SELECT * FROM CORTE_OPERACIONES
                WHERE DIA >= @Desde AND DIA <= @Hasta
                ORDER BY DIA", connection);
            // Both bounds are cut to midnight of their day before the query runs, so a hasta at
            // 18:00 is sent as 00:00 of that same day.
            command.Parameters.AddWithValue("@Desde", desde.Date);
            command.Parameters.AddWithValue("@Hasta", hasta.Date);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                cortes.Add(MapCorteOperacion(reader));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener cortes por período");
            throw;
        }
        return cortes;
    }

    /// <summary>
    /// Obtiene ventas por departamento
    /// </summary>
    public async Task<List<VentaPorDepartamento>> GetVentasPorDepartamentoAsync(int? turnoId = null)
    {
        var resultado = new List<VentaPorDepartamento>();
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            // Reads stored per-department accumulations rather than tickets, so no date,
            // cancellation or active filter applies here.
            var sql = @"
                SELECT cvd.*, d.NOMBRE AS NOMBRE_DEPARTAMENTO
                FROM CORTE_VENTAS_POR_DEPTO cvd
                LEFT JOIN DEPARTAMENTOS d ON cvd.ID_DEPARTAMENTO = d.ID";

            // With turnoId null no WHERE is added, and rows from every shift come back together,
            // not merged by department.
            if (turnoId.HasValue)
                sql += " WHERE cvd.ID_TURNO = @TurnoId";

            // ORDER BY has to follow the optional WHERE, which is why it is appended only after
            // it.
            sql += " ORDER BY cvd.ACUMULADO_VENTAS DESC";

            using var command = new FbCommand(sql, connection);
            // The parameter is added under the same condition as its placeholder, keeping the SQL
            // and the parameter list in step.
            if (turnoId.HasValue)
                command.Parameters.AddWithValue("@TurnoId", turnoId.Value);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                resultado.Add(MapVentaPorDepartamento(reader));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener ventas por departamento");
            throw;
        }
        return resultado;
    }

    /// <summary>
    /// Obtiene departamentos activos
    /// </summary>
    public async Task<List<Departamento>> GetDepartamentosAsync()
    {
        var departamentos = new List<Departamento>();
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            // Only rows with ACTIVO = 't' are read, so Activo below comes out true for every
            // returned department; NOMBRE is read with GetString and must not be NULL.
            using var command = new FbCommand(@"SELECT * FROM DEPARTAMENTOS WHERE ACTIVO = 't' ORDER BY NOMBRE", connection);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                departamentos.Add(new Departamento
                {
                    Id = reader.GetInt32(reader.GetOrdinal("ID")),
                    Nombre = reader.GetString(reader.GetOrdinal("NOMBRE")).Trim(),
                    Activo = GetBoolSafe(reader, "ACTIVO")
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener departamentos");
            throw;
        }
        return departamentos;
    }

    /// <summary>
    /// Obtiene nombre de usuario por ID
    /// </summary>
    public async Task<string?> GetNombreUsuarioAsync(int usuarioId)
    {
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            using var command = new FbCommand(@"SELECT FIRST 1 NOMBRE_COMPLETO FROM USUARIOS WHERE ID = @Id", connection);
            command.Parameters.AddWithValue("@Id", usuarioId);

            // ExecuteScalarAsync gives null when no user has that ID, and that stays null. A row
            // whose NOMBRE_COMPLETO is NULL gives DBNull, whose ToString is empty, so that case
            // returns an empty string.
            var result = await command.ExecuteScalarAsync();
            return result?.ToString()?.Trim();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener nombre de usuario: {Id}", usuarioId);
            // This method logs and returns null instead of rethrowing, so a failed query looks the
            // same to callers as a missing user.
            return null;
        }
    }

    /// <summary>
    /// Obtiene nombre de caja por ID
    /// </summary>
    public async Task<string?> GetNombreCajaAsync(int cajaId)
    {
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            using var command = new FbCommand(@"SELECT FIRST 1 NOMBRE FROM CAJAS WHERE ID = @Id", connection);
            command.Parameters.AddWithValue("@Id", cajaId);

            // Same shape as GetNombreUsuarioAsync: null for no row or an error, and an empty
            // string for a NULL name.
            var result = await command.ExecuteScalarAsync();
            return result?.ToString()?.Trim();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener nombre de caja: {Id}", cajaId);
            return null;
        }
    }

    /// <summary>
    /// Obtiene consumo de productos agrupado por código
    /// </summary>
    public async Task<List<(string Codigo, string Nombre, double CantidadVendida, int DiasConVentas, double InventarioActual, double InventarioMinimo, double InventarioMaximo, decimal Costo, int? DepartamentoId, int? ProveedorId, string? ProveedorNombre)>> GetConsumoProductosAsync(DateTime desde, DateTime hasta, int limite = 50)
    {
        // Element names differ from the return type's (CantidadTotal, ExistenciaActual, InvMinimo,
        // InvMaximo); the eleven elements convert by position.
        var resultado = new List<(string Codigo, string Nombre, double CantidadTotal, int DiasConVentas, double ExistenciaActual, double InvMinimo, double InvMaximo, decimal Costo, int? DepartamentoId, int? ProveedorId, string? ProveedorNombre)>();
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            // PRODUCTOS is LEFT JOINed, but the WHERE test p.USA_INVENTARIO = 't' is false when no
            // product matches, so only codes with a product that is not deleted and uses inventory
            // remain. Stock comes only from the INVENTARIO_BALANCES row with ALMACEN_ID = 1 and is
            // 0 when there is none.
            var sql = $@"
                SELECT FIRST {limite}
                    va.PRODUCTO_CODIGO,
                    va.PRODUCTO_NOMBRE,
                    SUM(va.CANTIDAD) AS CANTIDAD_TOTAL,
                    COUNT(DISTINCT CAST(vt.VENDIDO_EN AS DATE)) AS DIAS_CON_VENTAS,
                    COALESCE(ib.CANTIDAD_ACTUAL, 0) AS EXISTENCIA_ACTUAL,
                    COALESCE(p.DINVMINIMO, 0) AS INV_MINIMO,
                    COALESCE(p.DINVMAXIMO, 0) AS INV_MAXIMO,
                    COALESCE(p.PCOSTO, 0) AS COSTO,
                    p.DEPT AS DEPARTAMENTO_ID,
                    p.PROVID AS PROVEEDOR_ID,
                    prov.NOMBRE AS PROVEEDOR_NOMBRE
                FROM VENTATICKETS_ARTICULOS va
                INNER JOIN VENTATICKETS vt ON vt.ID = va.TICKET_ID
                LEFT JOIN PRODUCTOS p ON p.CODIGO = va.PRODUCTO_CODIGO AND p.ELIMINADO_EN IS NULL
                LEFT JOIN INVENTARIO_BALANCES ib ON ib.PRODUCTO_ID = p.ID AND ib.ALMACEN_ID = 1
                LEFT JOIN PROVEEDORES prov ON prov.ID = p.PROVID
                WHERE vt.VENDIDO_EN >= @Desde AND vt.VENDIDO_EN <= @Hasta
                    AND vt.ESTA_CANCELADO = 'f' AND vt.ACTIVO = 't'
                    AND (va.FUE_DEVUELTO IS NULL OR va.FUE_DEVUELTO = 'f')
                    AND p.USA_INVENTARIO = 't'
                GROUP BY va.PRODUCTO_CODIGO, va.PRODUCTO_NOMBRE, ib.CANTIDAD_ACTUAL,
                    p.DINVMINIMO, p.DINVMAXIMO, p.PCOSTO, p.DEPT, p.PROVID, prov.NOMBRE
                ORDER BY CANTIDAD_TOTAL DESC";

            using var command = new FbCommand(sql, connection);
            // DIAS_CON_VENTAS counts distinct calendar days: a product sold on three tickets
            // spread over two days gives 2. Rows are ordered by units before FIRST keeps limite of
            // them.
            command.Parameters.AddWithValue("@Desde", desde);
            command.Parameters.AddWithValue("@Hasta", hasta);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Values are read as objects first so that each can be tested for DBNull; a NULL
                // then becomes 0 instead of a conversion exception.
                var cantidadTotal = reader.GetValue(reader.GetOrdinal("CANTIDAD_TOTAL"));
                var diasConVentas = reader.GetValue(reader.GetOrdinal("DIAS_CON_VENTAS"));
                var existencia = reader.GetValue(reader.GetOrdinal("EXISTENCIA_ACTUAL"));
                var minimo = reader.GetValue(reader.GetOrdinal("INV_MINIMO"));
                var maximo = reader.GetValue(reader.GetOrdinal("INV_MAXIMO"));

                // Code and name fall back to empty strings, department, supplier ID and supplier
                // name stay null when absent, and COSTO passes through GetDecimalSafe.
                resultado.Add((
                    GetStringSafe(reader, "PRODUCTO_CODIGO")?.Trim() ?? "",
                    GetStringSafe(reader, "PRODUCTO_NOMBRE")?.Trim() ?? "",
                    cantidadTotal is DBNull ? 0.0 : Convert.ToDouble(cantidadTotal),
                    diasConVentas is DBNull ? 0 : Convert.ToInt32(diasConVentas),
                    existencia is DBNull ? 0.0 : Convert.ToDouble(existencia),
                    minimo is DBNull ? 0.0 : Convert.ToDouble(minimo),
                    maximo is DBNull ? 0.0 : Convert.ToDouble(maximo),
                    GetDecimalSafe(reader, "COSTO"),
                    GetIntNullable(reader, "DEPARTAMENTO_ID"),
                    GetIntNullable(reader, "PROVEEDOR_ID"),
                    GetStringSafe(reader, "PROVEEDOR_NOMBRE")?.Trim()
                ));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener consumo de productos");
            throw;
        }
        return resultado;
    }

    /// <summary>
    /// Obtiene el consumo de un producto en un período
    /// </summary>
    public async Task<(double CantidadTotal, int DiasConVentas)> GetConsumoProductoAsync(
        string codigo, DateTime desde, DateTime hasta)
    {
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            // One aggregate row without GROUP BY: a product sold 3 units on one day and 2 on
            // another gives (5, 2), and one never sold in the range gives (0, 0). Unlike
            // GetConsumoProductosAsync, this query does not require the product to use inventory.
            using var command = new FbCommand(@"
                SELECT
                    COALESCE(SUM(va.CANTIDAD), 0) AS CANTIDAD_TOTAL,
                    COUNT(DISTINCT CAST(vt.VENDIDO_EN AS DATE)) AS DIAS_CON_VENTAS
                FROM VENTATICKETS_ARTICULOS va
                INNER JOIN VENTATICKETS vt ON vt.ID = va.TICKET_ID
                WHERE va.PRODUCTO_CODIGO = @Codigo
                    AND vt.VENDIDO_EN >= @Desde AND vt.VENDIDO_EN <= @Hasta
                    AND vt.ESTA_CANCELADO = 'f' AND vt.ACTIVO = 't'
                    AND (va.FUE_DEVUELTO IS NULL OR va.FUE_DEVUELTO = 'f')", connection);

            command.Parameters.AddWithValue("@Codigo", codigo);
            command.Parameters.AddWithValue("@Desde", desde);
            command.Parameters.AddWithValue("@Hasta", hasta);

            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                return (
                    Convert.ToDouble(reader.GetValue(reader.GetOrdinal("CANTIDAD_TOTAL"))),
                    Convert.ToInt32(reader.GetValue(reader.GetOrdinal("DIAS_CON_VENTAS")))
                );
            }
            return (0, 0);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener consumo del producto: {Codigo}", codigo);
            throw;
        }
    }

    // =========================================================================
    // Métodos para Pronosticador
    // =========================================================================

    /// <summary>
    /// Obtiene totales de consumo agrupados por producto y mes para múltiples meses.
    /// Retorna código, mes (1-12), año y total vendido del mes.
    /// </summary>
    public async Task<List<(string Codigo, int Mes, int Anio, double TotalMes)>> GetConsumoMensualHistoricoAsync(
        DateTime desde, DateTime hasta, int limite = 500)
    {
        var resultado = new List<(string Codigo, int Mes, int Anio, double TotalMes)>();
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            // FIRST counts product-month rows, not products. With limite 500 and 40 codes having
            // 13 months each (520 rows), the last 20 rows in code order are cut, so the last code
            // loses all 13 months and the one before it loses its 7 oldest. MES runs from 1 to 12
            // and ANIO is the calendar year, newest first within each code.
            var sql = $@"
                SELECT FIRST {limite}
                    va.PRODUCTO_CODIGO,
                    EXTRACT(MONTH FROM vt.VENDIDO_EN) AS MES,
                    EXTRACT(YEAR  FROM vt.VENDIDO_EN) AS ANIO,
                    SUM(va.CANTIDAD)                  AS TOTAL_MES
                FROM VENTATICKETS_ARTICULOS va
                INNER JOIN VENTATICKETS vt ON vt.ID = va.TICKET_ID
                LEFT  JOIN PRODUCTOS p     ON p.CODIGO = va.PRODUCTO_CODIGO AND p.ELIMINADO_EN IS NULL
                WHERE vt.VENDIDO_EN >= @Desde
                  AND vt.VENDIDO_EN <= @Hasta
                  AND vt.ESTA_CANCELADO = 'f'
                  AND vt.ACTIVO = 't'
                  AND (va.FUE_DEVUELTO IS NULL OR va.FUE_DEVUELTO = 'f')
                  AND p.USA_INVENTARIO = 't'
                GROUP BY va.PRODUCTO_CODIGO, MES, ANIO
                ORDER BY va.PRODUCTO_CODIGO, ANIO DESC, MES DESC";

            using var command = new FbCommand(sql, connection);
            command.Parameters.AddWithValue("@Desde", desde);
            command.Parameters.AddWithValue("@Hasta", hasta);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var codigo = GetStringSafe(reader, "PRODUCTO_CODIGO")?.Trim() ?? "";
                var mes    = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("MES")));
                var anio   = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("ANIO")));
                var total  = reader.GetValue(reader.GetOrdinal("TOTAL_MES"));
                // A NULL sum becomes 0.0, and month and year go through Convert.ToInt32 to accept
                // whichever integer type the driver returns.
                resultado.Add((codigo, mes, anio, total is DBNull ? 0.0 : Convert.ToDouble(total)));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener consumo mensual histórico");
            throw;
        }
        return resultado;
    }

    /// <summary>
    /// Pages through tickets by ID, returning up to limite active, non-canceled tickets whose ID is
    /// greater than desdeId, in ascending order. To continue, pass the largest ID received: with
    /// desdeId 1200 and a last returned ID of 1750, the next call uses 1750. Skipped tickets leave
    /// gaps, a ticket is never returned by a later page even if its state changes, and an empty
    /// list means nothing newer exists yet.
    /// </summary>
    public async Task<List<Venta>> GetVentasDesdeIdAsync(int desdeId, int limite = 500)
    {
        var ventas = new List<Venta>();
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            var sql = $@"
                SELECT FIRST {limite} v.*, u.NOMBRE_COMPLETO AS NOMBRE_CAJERO
                FROM VENTATICKETS v
                LEFT JOIN USUARIOS u ON v.CAJERO_ID = u.ID
                WHERE v.ID > @DesdeId
                  AND v.ESTA_CANCELADO = 'f'
                  AND v.ACTIVO = 't'
                ORDER BY v.ID ASC";

            using var command = new FbCommand(sql, connection);
            command.Parameters.AddWithValue("@DesdeId", desdeId);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                ventas.Add(MapVenta(reader));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener ventas desde ID {DesdeId}", desdeId);
            throw;
        }
        return ventas;
    }

    /// <summary>
    /// Obtiene ventas desde ID con filtro de fecha (primera sincronización)
    /// </summary>
    public async Task<List<Venta>> GetVentasDesdeFechaAsync(DateTime desde, int desdeId, int limite = 500)
    {
        var ventas = new List<Venta>();
        try
        {
            using var connection = await _context.CreateConnectionAsync();
            // Same ID paging as GetVentasDesdeIdAsync, with an extra lower bound on VENDIDO_EN and
            // no upper bound; with a desdeId below every ticket ID it starts from the first ticket
            // sold at or after desde.
            var sql = $@"
                SELECT FIRST {limite} v.*, u.NOMBRE_COMPLETO AS NOMBRE_CAJERO
                FROM VENTATICKETS v
                LEFT JOIN USUARIOS u ON v.CAJERO_ID = u.ID
                WHERE v.ID > @DesdeId
                  AND v.VENDIDO_EN >= @Desde
                  AND v.ESTA_CANCELADO = 'f'
                  AND v.ACTIVO = 't'
                ORDER BY v.ID ASC";

            using var command = new FbCommand(sql, connection);
            command.Parameters.AddWithValue("@DesdeId", desdeId);
            command.Parameters.AddWithValue("@Desde", desde);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                ventas.Add(MapVenta(reader));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener ventas desde fecha {Desde} ID {DesdeId}", desde, desdeId);
            throw;
        }
        return ventas;
    }

    /// <summary>
    /// Obtiene artículos de una venta - método genérico para uso en Application layer
    /// </summary>
    public async Task<List<VentaArticulo>> GetArticulosDeVentaAsync(int ventaId)
    {
        // Delegates to GetArticulosByTicketIdAsync, so it shares that method's ordering, its lack
        // of filters and its error logging.
        return await GetArticulosByTicketIdAsync(ventaId);
    }

    /// <summary>
    /// Fetches the lines of many tickets in one query and groups them by TicketId. Tickets without
    /// lines get no key, so reading them with the indexer throws KeyNotFoundException; duplicate
    /// IDs in the input add nothing, because IN matches each line once.
    /// </summary>
    public async Task<Dictionary<int, List<VentaArticulo>>> GetArticulosDeVentasBatchAsync(List<int> ticketIds)
    {
        var result = new Dictionary<int, List<VentaArticulo>>();
        // Returns before touching the database, since an IN list with no values is not valid SQL.
        if (ticketIds.Count == 0) return result;

        try
        {
            using var connection = await _context.CreateConnectionAsync();
            // The integer IDs are joined with commas directly into the IN list, so this command
            // carries no parameters.
            var idsParam = string.Join(",", ticketIds);
            // Sorting by TICKET_ID and then ID keeps each ticket's lines in ID order inside its
            // list.
            var sql = "SELECT * FROM VENTATICKETS_ARTICULOS WHERE TICKET_ID IN (" + idsParam + ") ORDER BY TICKET_ID, ID";

            using var command = new FbCommand(sql, connection);
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var articulo = MapVentaArticulo(reader);
                // The first line of a ticket creates its list, and later lines append to it.
                if (!result.ContainsKey(articulo.TicketId))
                    result[articulo.TicketId] = new List<VentaArticulo>();
                result[articulo.TicketId].Add(articulo);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener artículos en batch ({Count} tickets)", ticketIds.Count);
            throw;
        }

        return result;
    }

    // =========================
    // MAPPING METHODS
    // =========================

    private static Venta MapVenta(FbDataReader reader)
    {
        // Only ID is read strictly and must not be NULL. Every other column goes through a helper,
        // so a NULL, a column absent from the query or a failed conversion gives 0, null or false.
        return new Venta
        {
            Id = reader.GetInt32(reader.GetOrdinal("ID")),
            Folio = GetIntSafe(reader, "FOLIO"),
            CajaId = GetIntNullable(reader, "CAJA_ID"),
            CajeroId = GetIntNullable(reader, "CAJERO_ID"),
            NombreCajero = GetStringSafe(reader, "NOMBRE_CAJERO"),
            CreadoEn = GetDateTimeNullable(reader, "CREADO_EN"),
            VendidoEn = GetDateTimeNullable(reader, "VENDIDO_EN"),
            PagadoEn = GetDateTimeNullable(reader, "PAGADO_EN"),
            Subtotal = GetDecimalSafe(reader, "SUBTOTAL"),
            Impuestos = GetDecimalSafe(reader, "IMPUESTOS"),
            Total = GetDecimalSafe(reader, "TOTAL"),
            Ganancia = GetDecimalSafe(reader, "GANANCIA"),
            NumeroArticulos = GetIntSafe(reader, "NUMERO_ARTICULOS"),
            FormaPago = GetStringSafe(reader, "FORMA_PAGO"),
            TurnoId = GetIntNullable(reader, "TURNO_ID"),
            OperacionId = GetIntNullable(reader, "OPERACION_ID"),
            EstaCancelado = GetBoolSafe(reader, "ESTA_CANCELADO"),
            Activo = GetBoolSafe(reader, "ACTIVO")
        };
    }

    /// <summary>
    /// ID, TICKET_ID and PRODUCTO_CODIGO are read directly and must not be NULL, and CANTIDAD is
    /// converted without a null check. Discount percent and returned quantity become 0 when NULL,
    /// and FueDevuelto is true only for the texts GetBoolSafe accepts.
    /// </summary>
    private static VentaArticulo MapVentaArticulo(FbDataReader reader)
    {
        return new VentaArticulo
        {
            Id = reader.GetInt32(reader.GetOrdinal("ID")),
            TicketId = reader.GetInt32(reader.GetOrdinal("TICKET_ID")),
            ProductoCodigo = reader.GetString(reader.GetOrdinal("PRODUCTO_CODIGO")).Trim(),
            ProductoNombre = GetStringSafe(reader, "PRODUCTO_NOMBRE"),
            Cantidad = Convert.ToDouble(reader.GetValue(reader.GetOrdinal("CANTIDAD"))),
            Ganancia = GetDecimalSafe(reader, "GANANCIA"),
            DepartamentoId = GetIntNullable(reader, "DEPARTAMENTO_ID"),
            PrecioUsado = GetDecimalSafe(reader, "PRECIO_USADO"),
            PrecioFinal = GetDecimalSafe(reader, "PRECIO_FINAL"),
            TotalArticulo = GetDecimalSafe(reader, "TOTAL_ARTICULO"),
            PorcentajeDescuento = reader.IsDBNull(reader.GetOrdinal("PORCENTAJE_DESCUENTO")) ? 0 : Convert.ToDouble(reader.GetValue(reader.GetOrdinal("PORCENTAJE_DESCUENTO"))),
            CantidadDevuelta = reader.IsDBNull(reader.GetOrdinal("CANTIDAD_DEVUELTA")) ? 0 : Convert.ToDouble(reader.GetValue(reader.GetOrdinal("CANTIDAD_DEVUELTA"))),
            FueDevuelto = GetBoolSafe(reader, "FUE_DEVUELTO")
        };
    }

    /// <summary>
    /// Shift columns are named ID_CAJA and ID_CAJERO, unlike CAJA_ID and CAJERO_ID on tickets. The
    /// two name fields depend on the query having joined USUARIOS and CAJAS.
    /// </summary>
    private static Turno MapTurno(FbDataReader reader)
    {
        return new Turno
        {
            Id = reader.GetInt32(reader.GetOrdinal("ID")),
            CajaId = GetIntNullable(reader, "ID_CAJA"),
            CajeroId = GetIntNullable(reader, "ID_CAJERO"),
            InicioEn = GetDateTimeNullable(reader, "INICIO_EN"),
            TerminoEn = GetDateTimeNullable(reader, "TERMINO_EN"),
            DineroInicial = GetDecimalSafe(reader, "DINERO_INICIAL"),
            AcumuladoVentas = GetDecimalSafe(reader, "ACUMULADO_VENTAS"),
            AcumuladoGanancia = GetDecimalSafe(reader, "ACUMULADO_GANANCIA"),
            VentasEfectivo = GetDecimalSafe(reader, "VENTAS_EFECTIVO"),
            VentasTarjeta = GetDecimalSafe(reader, "VENTAS_TARJETA"),
            VentasVales = GetDecimalSafe(reader, "VENTAS_VALES"),
            VentasCredito = GetDecimalSafe(reader, "VENTAS_CREDITO"),
            VentasTransferencia = GetDecimalSafe(reader, "VENTAS_TRANSFERENCIA"),
            VentasCheque = GetDecimalSafe(reader, "VENTAS_CHEQUE"),
            NumeroVentas = GetIntSafe(reader, "NUMERO_VENTAS"),
            DevolucionesVentasEfectivo = GetDecimalSafe(reader, "DEVOLUCIONES_VENTAS_EFECTIVO"),
            DevolucionesVentasTarjeta = GetDecimalSafe(reader, "DEVOLUCIONES_VENTAS_TARJETA"),
            EfectivoAlCierre = GetDecimalSafe(reader, "EFECTIVO_AL_CIERRE"),
            NombreCajero = GetStringSafe(reader, "NOMBRE_CAJERO"),
            NombreCaja = GetStringSafe(reader, "NOMBRE_CAJA")
        };
    }

    /// <summary>
    /// ID and DIA are read directly and must not be NULL; every amount and the sale count fall back
    /// to 0.
    /// </summary>
    private static CorteOperacion MapCorteOperacion(FbDataReader reader)
    {
        return new CorteOperacion
        {
            Id = reader.GetInt32(reader.GetOrdinal("ID")),
            Dia = reader.GetDateTime(reader.GetOrdinal("DIA")),
            CajaId = GetIntNullable(reader, "ID_CAJA"),
            AcumuladoVentas = GetDecimalSafe(reader, "ACUMULADO_VENTAS"),
            AcumuladoGanancia = GetDecimalSafe(reader, "ACUMULADO_GANANCIA"),
            VentasEfectivo = GetDecimalSafe(reader, "VENTAS_EFECTIVO"),
            VentasTarjeta = GetDecimalSafe(reader, "VENTAS_TARJETA"),
            VentasVales = GetDecimalSafe(reader, "VENTAS_VALES"),
            VentasCredito = GetDecimalSafe(reader, "VENTAS_CREDITO"),
            VentasTransferencia = GetDecimalSafe(reader, "VENTAS_TRANSFERENCIA"),
            NumeroVentas = GetIntSafe(reader, "NUMERO_VENTAS")
        };
    }

    /// <summary>
    /// A NULL department ID becomes 0 through GetIntSafe, while the shift ID stays nullable.
    /// NombreDepartamento is null when the LEFT JOIN found no department, and the profit column
    /// here is ACUMULADO_GANANCIAS, with a final S.
    /// </summary>
    private static VentaPorDepartamento MapVentaPorDepartamento(FbDataReader reader)
    {
        return new VentaPorDepartamento
        {
            Id = reader.GetInt32(reader.GetOrdinal("ID")),
            DepartamentoId = GetIntSafe(reader, "ID_DEPARTAMENTO"),
            NombreDepartamento = GetStringSafe(reader, "NOMBRE_DEPARTAMENTO"),
            AcumuladoVentas = GetDecimalSafe(reader, "ACUMULADO_VENTAS"),
            AcumuladoGanancias = GetDecimalSafe(reader, "ACUMULADO_GANANCIAS"),
            TurnoId = GetIntNullable(reader, "ID_TURNO")
        };
    }

    // =========================
    // HELPER METHODS
    // =========================

    private static decimal GetDecimalSafe(FbDataReader reader, string column)
    {
        // Any failure, from a missing column to an unconvertible value, yields 0, so 0 cannot be
        // told apart from NULL or an error; every decimal field in the mappers goes through this
        // helper.
        try
        {
            var ordinal = reader.GetOrdinal(column);
            if (reader.IsDBNull(ordinal)) return 0;
            return Convert.ToDecimal(reader.GetValue(ordinal));
        }
        catch { return 0; }
    }

    /// <summary>
    /// Same pattern for integers: NULL or any failure gives 0, so for counts such as FOLIO and
    /// NUMERO_VENTAS a NULL reads the same as a real zero.
    /// </summary>
    private static int GetIntSafe(FbDataReader reader, string column)
    {
        try
        {
            var ordinal = reader.GetOrdinal(column);
            if (reader.IsDBNull(ordinal)) return 0;
            return Convert.ToInt32(reader.GetValue(ordinal));
        }
        catch { return 0; }
    }

    /// <summary>
    /// Returns null for NULL or any failure, which keeps an absent reference such as CAJA_ID
    /// distinct from the value 0.
    /// </summary>
    private static int? GetIntNullable(FbDataReader reader, string column)
    {
        try
        {
            var ordinal = reader.GetOrdinal(column);
            if (reader.IsDBNull(ordinal)) return null;
            return Convert.ToInt32(reader.GetValue(ordinal));
        }
        catch { return null; }
    }

    /// <summary>
    /// Trims the text, which removes the trailing padding of Firebird CHAR columns; callers that
    /// trim again get the same result.
    /// </summary>
    private static string? GetStringSafe(FbDataReader reader, string column)
    {
        try
        {
            var ordinal = reader.GetOrdinal(column);
            if (reader.IsDBNull(ordinal)) return null;
            return reader.GetString(ordinal).Trim();
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns null for NULL or any failure and otherwise passes on the driver's DateTime with no
    /// time-zone adjustment.
    /// </summary>
    private static DateTime? GetDateTimeNullable(FbDataReader reader, string column)
    {
        try
        {
            var ordinal = reader.GetOrdinal(column);
            if (reader.IsDBNull(ordinal)) return null;
            return reader.GetDateTime(ordinal);
        }
        catch { return null; }
    }

    private static bool GetBoolSafe(FbDataReader reader, string column)
    {
        try
        {
            var ordinal = reader.GetOrdinal(column);
            if (reader.IsDBNull(ordinal)) return false;

            // The value is trimmed and lowercased, and then only 't', 'true', '1' and 's' count as
            // true. 'T ' becomes 't' and is true, while 'f', 'n', any other text or NULL gives
            // false.
            var value = reader.GetValue(ordinal)?.ToString()?.Trim().ToLower() ?? "";
            return value == "t" || value == "true" || value == "1" || value == "s";
        }
        catch { return false; }
    }
}
