using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Mvc.Testing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StockIDAPI.Tests;

/// <summary>
/// El Program real de StockIDAPI contra el Firebird de pruebas (STOCKID_TEST_DB).
/// </summary>
public class ApiFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// Read once per process, so the API host and the direct Firebird helpers in Db always use the
    /// same database file.
    /// </summary>
    public static readonly string BaseDatos =
        Environment.GetEnvironmentVariable("STOCKID_TEST_DB") ?? "/var/lib/firebird/3.0/data/stockid-test.fdb";

    /// <summary>
    /// Ajustes de appsettings.json que cambia la prueba (p. ej. Jwt:RequireAuth).
    /// </summary>
    public Dictionary<string, string> Settings { get; } = new();

    /// <summary>
    /// Settings is applied after the fixed values, so an entry with the same key replaces them.
    /// Fill it before the first CreateClient, because the host is built at that point.
    /// </summary>
    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
    {
        builder.UseSetting("Database:Database", BaseDatos);
        // The cloud agent is off by default so plain API tests never try to reach the cloud.
        // CloudFixture turns it back on through Settings.
        builder.UseSetting("Cloud:Enabled", "false");
        foreach (var (clave, valor) in Settings)
            builder.UseSetting(clave, valor);
    }
}

/// <summary>
/// Acceso directo a Firebird para preparar datos como lo haría el punto de venta.
/// </summary>
public static class Db
{
    /// <summary>
    /// Pooling=false: each helper call opens and closes its own connection, so no pooled connection
    /// stays attached to the test database between calls.
    /// </summary>
    public static readonly string Conexion =
        $"Server=localhost;Port=3050;Database={ApiFactory.BaseDatos};User=SYSDBA;Password=masterkey;Charset=ISO8859_1;Pooling=false";

    /// <summary>
    /// Seed is the current seconds mod 100,000, times 1000, so separate runs start in different
    /// ranges. For example, 12,345 gives 12,345,000 and a first ID of 12,345,001. The largest seed,
    /// 99,999,000, still fits in an int.
    /// </summary>
    private static int _siguienteId = (int)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond % 100_000) * 1000;

    /// <summary>
    /// Un ID libre para tablas del POS sin generador.
    /// </summary>
    public static int NuevoId() => Interlocked.Increment(ref _siguienteId);

    /// <summary>
    /// Eight uppercase hex characters from a new GUID, so prefix "T" gives something like
    /// "T1A2B3C4D". This keeps tests that share one database from colliding.
    /// </summary>
    public static string NuevoCodigo(string prefijo) => prefijo + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();

    /// <summary>
    /// Runs on its own connection with no explicit transaction, so the change is visible to the API
    /// once this returns.
    /// </summary>
    public static async Task EjecutarAsync(string sql, params (string Nombre, object? Valor)[] parametros)
    {
        await using var conexion = new FbConnection(Conexion);
        await conexion.OpenAsync();
        await using var comando = new FbCommand(sql, conexion);
        foreach (var (nombre, valor) in parametros)
            comando.Parameters.AddWithValue(nombre, valor ?? DBNull.Value);
        await comando.ExecuteNonQueryAsync();
    }

    public static async Task<object?> EscalarAsync(string sql, params (string Nombre, object? Valor)[] parametros)
    {
        await using var conexion = new FbConnection(Conexion);
        await conexion.OpenAsync();
        await using var comando = new FbCommand(sql, conexion);
        foreach (var (nombre, valor) in parametros)
            comando.Parameters.AddWithValue(nombre, valor ?? DBNull.Value);
        return await comando.ExecuteScalarAsync();
    }

    /// <summary>
    /// Inserta un ticket de venta con un artículo, como lo registra el POS.
    /// </summary>
    public static async Task<int> InsertarVentaAsync(string codigo, double cantidad, decimal precio, decimal ganancia,
        DateTime vendidoEn, int? turnoId = null, int? departamentoId = null, string estaCancelado = "f")
    {
        var ticketId = NuevoId();
        // Quantity × price. For example, 2 × 8 = 16, written as the ticket's SUBTOTAL and TOTAL
        // and as the line's TOTAL_ARTICULO.
        var total = (decimal)cantidad * precio;
        // The ticket ID is reused as FOLIO, and caja and cajero are fixed at 1.
        await EjecutarAsync(@"INSERT INTO VENTATICKETS (ID, FOLIO, CAJA_ID, CAJERO_ID, CREADO_EN, VENDIDO_EN, SUBTOTAL, TOTAL,
                GANANCIA, NUMERO_ARTICULOS, FORMA_PAGO, TURNO_ID, ESTA_CANCELADO, ACTIVO)
            VALUES (@Id, @Id, 1, 1, @Vendido, @Vendido, @Total, @Total, @Ganancia, 1, 'Efectivo', @Turno, @Cancelado, 't')",
            ("@Id", ticketId), ("@Vendido", vendidoEn), ("@Total", total), ("@Ganancia", ganancia), ("@Turno", turnoId),
            ("@Cancelado", estaCancelado));
        // The line gets its own new ID and points at the ticket inserted just above through
        // TICKET_ID.
        await EjecutarAsync(@"INSERT INTO VENTATICKETS_ARTICULOS (ID, TICKET_ID, PRODUCTO_CODIGO, PRODUCTO_NOMBRE, CANTIDAD,
                GANANCIA, DEPARTAMENTO_ID, PRECIO_USADO, PRECIO_FINAL, TOTAL_ARTICULO)
            VALUES (@Id, @Ticket, @Codigo, @Nombre, @Cantidad, @Ganancia, @Dept, @Precio, @Precio, @Total)",
            ("@Id", NuevoId()), ("@Ticket", ticketId), ("@Codigo", codigo), ("@Nombre", "Artículo " + codigo),
            ("@Cantidad", cantidad), ("@Ganancia", ganancia), ("@Dept", departamentoId), ("@Precio", precio), ("@Total", total));
        return ticketId;
    }
}

public static class Http
{
    public static async Task<JsonNode> JsonAsync(this HttpResponseMessage respuesta)
        => JsonNode.Parse(await respuesta.Content.ReadAsStringAsync())!;

    public static async Task<JsonNode> GetJsonAsync(this HttpClient cliente, string url)
    {
        var respuesta = await cliente.GetAsync(url);
        // The failure message carries the URL, status code and response body, so a failing test
        // shows the server's error.
        Assert.True(respuesta.IsSuccessStatusCode, $"{url}: {(int)respuesta.StatusCode} {await respuesta.Content.ReadAsStringAsync()}");
        return await respuesta.JsonAsync();
    }

    public static async Task<JsonNode> PostJsonAsync(this HttpClient cliente, string url, object cuerpo)
    {
        var respuesta = await cliente.PostAsJsonAsync(url, cuerpo);
        Assert.True(respuesta.IsSuccessStatusCode, $"{url}: {(int)respuesta.StatusCode} {await respuesta.Content.ReadAsStringAsync()}");
        return await respuesta.JsonAsync();
    }

    /// <summary>
    /// Crea un producto por la API y devuelve su código.
    /// </summary>
    public static async Task<string> CrearProductoAsync(this HttpClient cliente, double inventario, decimal costo = 10m,
        decimal precio = 15m, double minimo = 0, double maximo = 0, string prefijo = "T")
    {
        // A fresh code on every call, so products from different tests never clash.
        var codigo = Db.NuevoCodigo(prefijo);
        await cliente.PostJsonAsync("/api/productos", new
        {
            codigo, descripcion = "Producto " + codigo, costo, precioVenta = precio,
            inventarioInicial = inventario, inventarioMinimo = minimo, inventarioMaximo = maximo
        });
        return codigo;
    }

    public static async Task<double> InventarioAsync(this HttpClient cliente, string codigo)
        => (await cliente.GetJsonAsync($"/api/productos/{codigo}"))["data"]!["inventario"]!.GetValue<double>();
}
