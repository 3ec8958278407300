using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using WelneRio.CloudAgent;
using WelneRio.CloudAgent.Jobs;

namespace StockIDAPI.Tests;

/// <summary>
/// StockIDAPI con Cloud:Enabled contra el stand-in de SelteLor.Cloud (stubs/SelteLorCloud, STOCKID_CLOUD_URL).
/// </summary>
public class CloudFixture : IAsyncLifetime
{
    public static readonly string CloudUrl = Environment.GetEnvironmentVariable("STOCKID_CLOUD_URL") ?? "http://127.0.0.1:5080";
    /// <summary>
    /// SucursalId and ApiKey must match what the cloud service at CloudUrl has registered, because
    /// portal queries below read this sucursal.
    /// </summary>
    public const string SucursalId = "6f1c2d3e-4a5b-4c6d-8e9f-0a1b2c3d4e5f";
    public const string ApiKey = "sk-matriz-0001";

    /// <summary>
    /// A one-second sync interval lets the 300 ms polls in EsperarAsync see changes within a few
    /// cycles.
    /// </summary>
    public ApiFactory Api { get; } = new()
    {
        Settings =
        {
            ["Cloud:Enabled"] = "true",
            ["Cloud:CloudUrl"] = CloudUrl,
            ["Cloud:ApiKey"] = ApiKey,
            ["Cloud:SyncIntervalSeconds"] = "1",
            ["Cloud:LanActivationKey"] = "lan-prueba"
        }
    };
    public HttpClient Cliente { get; private set; } = null!;
    public HttpClient Portal { get; } = new() { BaseAddress = new Uri(CloudUrl) };
    public string ProductoPrevio { get; } = Db.NuevoCodigo("C");
    public int TicketPrevio { get; private set; }
    public int ProductosAlIniciar { get; private set; }
    public JsonNode HealthInicial { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Estado del agente desde cero: la primera conexión hace la sincronización inicial
        SqliteConnection.ClearAllPools();
        // Pools are cleared first so no pooled SQLite connection still holds this file when it is
        // deleted.
        var estado = Path.Combine(AppContext.BaseDirectory, "data", "cloud-sync.db");
        if (File.Exists(estado)) File.Delete(estado); // la carpeta data/ puede no existir aún

        // The portal login token is attached to every later Portal request.
        var login = await Portal.PostJsonAsync("/api/auth/login", new { email = "admin@tienda.local", password = "portal-demo" });
        Portal.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login["data"]!["token"]!.GetValue<string>());

        // This product and its ticket exist before the host starts, so they can only reach the
        // cloud through the initial sync.
        await Db.EjecutarAsync("INSERT INTO PRODUCTOS (ID, CODIGO, DESCRIPCION, PCOSTO, PVENTA) VALUES (GEN_ID(GEN_PRODUCTOS_ID, 1), @C, 'Del POS', 5, 8)",
            ("@C", ProductoPrevio));
        // Two units at 8 gives a total of 16, which the first test checks.
        TicketPrevio = await Db.InsertarVentaAsync(ProductoPrevio, 2, 8m, 6m, DateTime.Now.AddDays(-3));

        // Counted before CreateClient starts the agent; the initial sync must report exactly this
        // many products.
        ProductosAlIniciar = Convert.ToInt32(await Db.EscalarAsync("SELECT COUNT(*) FROM PRODUCTOS"));
        Cliente = Api.CreateClient();
        // Waits until the initial sync is completed and a lastSync is recorded, so the tests never
        // race the first cycle.
        await EsperarAsync("la sincronización inicial", async () =>
        {
            HealthInicial = await Cliente.GetJsonAsync("/api/health");
            return HealthInicial["cloud"]!["initialSync"]!["completed"]!.GetValue<bool>() && HealthInicial["cloud"]!["lastSync"] != null;
        });
    }

    public Task DisposeAsync()
    {
        Api.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Lo que la sucursal tiene en la nube.
    /// </summary>
    public async Task<JsonNode> SucursalAsync() => (await Portal.GetJsonAsync($"/api/portal/sucursales/{SucursalId}"))["data"]!;

    /// <summary>
    /// Polls every 300 ms and fails after 40 s. An exception thrown by the condition ends the wait
    /// at once instead of being retried.
    /// </summary>
    public static async Task EsperarAsync(string que, Func<Task<bool>> condicion)
    {
        var limite = DateTime.UtcNow.AddSeconds(40);
        while (!await condicion())
        {
            if (DateTime.UtcNow > limite) Assert.Fail("No se cumplió a tiempo: " + que);
            await Task.Delay(300);
        }
    }
}

public class CloudAgentTests : IClassFixture<CloudFixture>
{
    private readonly CloudFixture _nube;

    public CloudAgentTests(CloudFixture nube) => _nube = nube;

    private static IEnumerable<string> Codigos(JsonNode sucursal)
        => sucursal["productos"]!.AsArray().Select(p => p!["codigo"]!.GetValue<string>());

    private static JsonNode? Producto(JsonNode sucursal, string codigo)
        => sucursal["productos"]!.AsArray().FirstOrDefault(p => p!["codigo"]!.GetValue<string>() == codigo);

    [Fact]
    public async Task Primer_ciclo_envia_heartbeat_y_sincronizacion_inicial()
    {
        var cloud = _nube.HealthInicial["cloud"]!;
        Assert.True(cloud["connected"]!.GetValue<bool>());
        // Only products present before the host started count toward productsSent.
        Assert.Equal(_nube.ProductosAlIniciar, cloud["initialSync"]!["productsSent"]!.GetValue<int>());

        var sucursal = await _nube.SucursalAsync();
        Assert.Equal("ok", sucursal["estadoFirebird"]!.GetValue<string>());
        // Uses >= because other tests in the class may already have added products.
        Assert.True(Codigos(sucursal).Count() >= _nube.ProductosAlIniciar);
        Assert.Equal(8m, Producto(sucursal, _nube.ProductoPrevio)!["precioVenta"]!.GetValue<decimal>());

        var venta = sucursal["ventas"]!.AsArray().Single(v => v!["eleventaId"]!.GetValue<int>() == _nube.TicketPrevio)!;
        // 2 units × 8 from the ticket seeded in InitializeAsync.
        Assert.Equal(16m, venta["total"]!.GetValue<decimal>());
        Assert.Equal(_nube.ProductoPrevio, venta["articulos"]![0]!["codigo"]!.GetValue<string>());
        Assert.True(cloud["initialSync"]!["salesSent"]!.GetValue<int>() >= 1);
    }

    [Fact]
    public async Task Cambios_locales_llegan_en_el_siguiente_ciclo()
    {
        var codigo = await _nube.Cliente.CrearProductoAsync(inventario: 4, prefijo: "N");
        await CloudFixture.EsperarAsync("el producto nuevo en la nube", async () => Producto(await _nube.SucursalAsync(), codigo) != null);

        // 4 initial + 6 entered = 10 expected in the cloud.
        await _nube.Cliente.PostJsonAsync("/api/inventario/entrada", new { codigo, cantidad = 6 });
        await CloudFixture.EsperarAsync("la existencia nueva en la nube", async () =>
            Producto(await _nube.SucursalAsync(), codigo)!["existencia"]!.GetValue<decimal>() == 10m);

        // Inserted directly into Firebird, bypassing the API, so the agent must detect the sale
        // from the database itself.
        var ticket = await Db.InsertarVentaAsync(codigo, 1, 15m, 5m, DateTime.Now);
        await CloudFixture.EsperarAsync("el ticket nuevo en la nube", async () =>
            (await _nube.SucursalAsync())["ventas"]!.AsArray().Any(v => v!["eleventaId"]!.GetValue<int>() == ticket));
    }

    [Fact]
    public async Task Pendientes_del_portal_se_aplican_en_Firebird_y_se_confirman()
    {
        var codigo = await _nube.Cliente.CrearProductoAsync(inventario: 10, costo: 10m, prefijo: "M");
        var nuevo = Db.NuevoCodigo("K");
        var url = $"/api/portal/sucursales/{CloudFixture.SucursalId}";
        await _nube.Portal.PostJsonAsync(url + "/movimientos", new { codigo, tipo = "entrada", cantidad = 5, costo = 12m, observaciones = "Compra en portal" });
        await _nube.Portal.PostJsonAsync(url + "/traspasos", new { tipo = "salida", articulos = new[] { new { codigo, cantidad = 3 } } });
        await _nube.Portal.PostJsonAsync(url + "/traspasos", new { tipo = "entrada", articulos = new[] { new { codigo, cantidad = 2 } } });
        await _nube.Portal.PostJsonAsync(url + "/catalogo", new { codigo = nuevo, descripcion = "Alta en portal", precioVenta = 20m, costo = 12m, usaInventario = true });

        await CloudFixture.EsperarAsync("los pendientes confirmados", async () =>
        {
            var s = await _nube.SucursalAsync();
            return s["movimientosPendientes"]!.GetValue<int>() + s["traspasosPendientes"]!.GetValue<int>() + s["catalogoPendiente"]!.GetValue<int>() == 0;
        });

        // 10 initial + 5 movement − 3 outgoing transfer + 2 incoming transfer = 14.
        Assert.Equal(10 + 5 - 3 + 2, await _nube.Cliente.InventarioAsync(codigo));
        var historial = (await _nube.Cliente.GetJsonAsync("/api/inventario/historial?limite=100")).AsArray()
            .Where(h => h!["codigoBarras"]!.GetValue<string>() == codigo).Select(h => (h!["tipo"]!.GetValue<string>(), h["cantidad"]!.GetValue<double>()));
        // The outgoing transfer is recorded as an "Ajuste" of −3, and "Otro" rows are excluded.
        // Sorting makes the check independent of the order the agent applied them.
        Assert.Equal(new[] { ("Ajuste", -3.0), ("Entrada", 2.0), ("Entrada", 5.0) }, historial.Where(h => h.Item1 != "Otro").OrderBy(h => h));

        var alta = (await _nube.Cliente.GetJsonAsync($"/api/productos/{nuevo}"))["data"]!;
        Assert.Equal(20m, alta["precioVenta"]!.GetValue<decimal>());

        // Queries the agent endpoint with the API key, confirming nothing is left pending for the
        // agent.
        var agente = new HttpRequestMessage(HttpMethod.Get, CloudFixture.CloudUrl + "/api/agent/movimientos/pendientes");
        agente.Headers.Add("X-Api-Key", CloudFixture.ApiKey);
        Assert.Empty((await (await _nube.Portal.SendAsync(agente)).JsonAsync())["data"]!.AsArray());
    }

    [Fact]
    public async Task Traspaso_con_un_producto_bloqueado_por_el_POS_se_aplica_una_sola_vez()
    {
        var libre = await _nube.Cliente.CrearProductoAsync(inventario: 10, prefijo: "L");
        var bloqueado = await _nube.Cliente.CrearProductoAsync(inventario: 10, prefijo: "B");

        // Una venta del POS en curso tiene bloqueado el segundo producto
        await using var pos = new FbConnection(Db.Conexion);
        await pos.OpenAsync();
        await using var venta = await pos.BeginTransactionAsync();
        await using var vender = new FbCommand("UPDATE PRODUCTOS SET DINVENTARIO = DINVENTARIO - 1 WHERE CODIGO = @C", pos, venta);
        vender.Parameters.AddWithValue("@C", bloqueado);
        await vender.ExecuteNonQueryAsync();

        await _nube.Portal.PostJsonAsync($"/api/portal/sucursales/{CloudFixture.SucursalId}/traspasos",
            new { tipo = "entrada", articulos = new[] { new { codigo = libre, cantidad = 2 }, new { codigo = bloqueado, cantidad = 3 } } });
        // The first item must apply even while the second is locked. The extra 1.5 s then gives
        // the one-second cycle time to retry against the lock.
        await CloudFixture.EsperarAsync("el primer artículo aplicado", async () => await _nube.Cliente.InventarioAsync(libre) == 12);
        await Task.Delay(1500);
        await venta.CommitAsync();

        await CloudFixture.EsperarAsync("el traspaso confirmado", async () => (await _nube.SucursalAsync())["traspasosPendientes"]!.GetValue<int>() == 0);
        Assert.Equal(12, await _nube.Cliente.InventarioAsync(libre));
        // 10 − 1 from the POS sale + 3 from the transfer; neither update may be lost.
        Assert.Equal(10 - 1 + 3, await _nube.Cliente.InventarioAsync(bloqueado));
        // Exactly one 'Traspaso' history row shows the retries did not apply the locked item
        // twice.
        Assert.Equal(1, Convert.ToInt32(await Db.EscalarAsync(@"SELECT COUNT(*) FROM INVENTARIO_HISTORIAL h JOIN PRODUCTOS p ON p.ID = h.PRODUCTO_ID
            WHERE p.CODIGO = @C AND h.DESCRIPCION STARTING WITH 'Traspaso'", ("@C", bloqueado))));
    }

    [Fact]
    public async Task Productos_de_un_full_scan_fallido_se_reenvian_en_el_siguiente()
    {
        var codigo = Db.NuevoCodigo("F");
        await Db.EjecutarAsync("INSERT INTO PRODUCTOS (ID, CODIGO, DESCRIPCION, PCOSTO, PVENTA) VALUES (GEN_ID(GEN_PRODUCTOS_ID, 1), @C, 'Del POS', 5, 8)",
            ("@C", codigo));
        // A temporary state file shared by both scans below but not with the fixture's agent.
        var estado = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        // Dos full scans con su propio estado: el primero con el cloud caído (lotes de uno), el segundo con el stand-in
        async Task FullScanAsync(string cloudUrl, string lote, HttpMessageHandler? red = null)
        {
            // MaxRetries 1 makes the first failure end the batch at once. Batch size is passed as
            // text because Settings holds strings.
            using var api = new ApiFactory { Settings = { ["Cloud:CloudUrl"] = cloudUrl, ["Cloud:MaxRetries"] = "1", ["Cloud:BatchSize"] = lote } };
            using var agente = api.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            {
                s.AddSingleton(new SyncStateDb(estado, true));
                // The replacement handler answers every request itself, so the first scan never
                // touches the network.
                if (red != null) s.AddHttpClient<CloudApiClient>().ConfigurePrimaryHttpMessageHandler(() => red);
            }));
            using var scope = agente.Services.CreateScope();
            scope.ServiceProvider.GetRequiredService<SyncStateDb>().SetState("LastProductFullScan", ""); // el full scan toca ya
            await scope.ServiceProvider.GetRequiredService<ProductSyncJob>().ExecuteAsync(CancellationToken.None);
        }
        var caida = new NubeCaida();
        // Batch size 1 lets the single send count show the scan stopped after the first batch.
        await FullScanAsync("http://127.0.0.1:1", "1", caida);
        Assert.Equal(1, caida.Envios); // el primer lote fallido corta el scan
        // Same state file: the product must still be sent, so the failed scan must not have marked
        // it as done.
        await FullScanAsync(CloudFixture.CloudUrl, "500");

        Assert.NotNull(Producto(await _nube.SucursalAsync(), codigo));
    }

    private class NubeCaida : HttpMessageHandler
    {
        public int Envios;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Envios++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        }
    }

    [Fact]
    public async Task Sync_inicial_cancelada_no_queda_completada()
    {
        using var scope = _nube.Api.Services.CreateScope();
        // The token is already cancelled, so the job must return false rather than report the sync
        // completed.
        Assert.False(await scope.ServiceProvider.GetRequiredService<InitialSyncJob>().ExecuteAsync(new CancellationToken(true)));
    }

    [Fact]
    public async Task Activacion_de_licencia_rechazada_por_el_servidor_de_licencias()
    {
        var respuesta = await _nube.Cliente.PostAsJsonAsync("/api/auth/activar-licencia", new { codigo = "ABCD-EFGH-IJKL-MNOP" });

        Assert.Equal(HttpStatusCode.BadRequest, respuesta.StatusCode);
        // The rejected activation must leave the plan at "trial".
        Assert.Equal("Servidor de licencias de prueba: el código no puede activarse", (await respuesta.JsonAsync())["message"]!.GetValue<string>());
        Assert.Equal("trial", (await _nube.Cliente.GetJsonAsync("/api/auth/licencia"))["plan"]!.GetValue<string>());
    }
}
