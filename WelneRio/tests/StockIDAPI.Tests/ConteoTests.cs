using System.Net;
using System.Net.Http.Json;

namespace StockIDAPI.Tests;

public class ConteoTests : IClassFixture<ApiFactory>
{
    private readonly HttpClient _cliente;

    public ConteoTests(ApiFactory factory) => _cliente = factory.CreateClient();

    /// <summary>
    /// Creates a counting session, requires 201 Created and returns the new id from data.id.
    /// </summary>
    private async Task<int> CrearSesionAsync(string nombre)
    {
        var respuesta = await _cliente.PostAsJsonAsync("/api/conteo", new { nombre, descripcion = "Pasillo 1" });
        Assert.Equal(HttpStatusCode.Created, respuesta.StatusCode);
        return (await respuesta.JsonAsync())["data"]!["id"]!.GetValue<int>();
    }

    [Fact]
    public async Task Conteo_completo_cuenta_cierra_y_aplica_ajustes()
    {
        var faltante = await _cliente.CrearProductoAsync(inventario: 10, costo: 2m);
        var sobrante = await _cliente.CrearProductoAsync(inventario: 3, costo: 5m);
        var id = await CrearSesionAsync("Conteo general");

        // Stock is 10 and the count is 8, so the item's difference is 8 − 10 = −2.
        var item = (await _cliente.PostJsonAsync($"/api/conteo/{id}/items", new { codigoBarras = faltante, cantidadFisica = 8 }))["data"]!;
        Assert.Equal(-2m, item["diferencia"]!.GetValue<decimal>());
        var lote = (await _cliente.PostJsonAsync($"/api/conteo/{id}/items/lote",
            new { items = new[] { new { codigoBarras = sobrante, cantidadFisica = 4m }, new { codigoBarras = "NO-EXISTE", cantidadFisica = 1m } } }))["data"]!;
        // Only one item comes back: the unknown barcode is dropped without failing the rest of the
        // batch.
        Assert.Single(lote.AsArray());

        Assert.Contains((await _cliente.GetJsonAsync("/api/conteo"))["data"]!["sesiones"]!.AsArray(), s => s!["id"]!.GetValue<int>() == id);
        Assert.Equal("Abierta", (await _cliente.GetJsonAsync($"/api/conteo/{id}"))["data"]!["estado"]!.GetValue<string>());

        // Las diferencias se comparan con la existencia actual de Firebird
        await _cliente.PostJsonAsync("/api/inventario/entrada", new { codigo = faltante, cantidad = 1 });
        // Stock is now 11, so faltante differs by 8 − 11 = −3 at cost 2 (−6), and sobrante by 4 −
        // 3 = +1 at cost 5 (+5).
        var diferencias = (await _cliente.GetJsonAsync($"/api/conteo/{id}/diferencias"))["data"]!;
        Assert.Equal(1, diferencias["productosConDiferenciaPositiva"]!.GetValue<int>());
        Assert.Equal(1, diferencias["productosConDiferenciaNegativa"]!.GetValue<int>());
        Assert.Equal(-6m + 5m, diferencias["valorDiferenciaTotal"]!.GetValue<decimal>());

        // The session is closed before it is applied; after closing, adding items gives 400.
        var cerrada = (await _cliente.PostJsonAsync($"/api/conteo/{id}/cerrar", new { }))["data"]!;
        Assert.Equal("Cerrada", cerrada["estado"]!.GetValue<string>());
        var tarde = await _cliente.PostAsJsonAsync($"/api/conteo/{id}/items", new { codigoBarras = faltante, cantidadFisica = 1 });
        Assert.Equal(HttpStatusCode.BadRequest, tarde.StatusCode);

        // Applying sets each stock to the counted quantity: faltante goes from 11 to 8 and
        // sobrante from 3 to 4.
        var aplicado = (await _cliente.PostJsonAsync($"/api/conteo/{id}/aplicar", new { aplicarTodo = true }))["data"]!;
        Assert.Equal(2, aplicado["productosAjustados"]!.GetValue<int>());
        Assert.Equal(8, await _cliente.InventarioAsync(faltante));
        Assert.Equal(4, await _cliente.InventarioAsync(sobrante));
        // Una sesión aplicada conserva las diferencias que registró
        Assert.Equal(-6m + 5m, (await _cliente.GetJsonAsync($"/api/conteo/{id}/diferencias"))["data"]!["valorDiferenciaTotal"]!.GetValue<decimal>());

        // An applied session cannot be applied again or deleted; both give 400.
        var otraVez = await _cliente.PostAsJsonAsync($"/api/conteo/{id}/aplicar", new { aplicarTodo = true });
        Assert.Equal(HttpStatusCode.BadRequest, otraVez.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _cliente.DeleteAsync($"/api/conteo/{id}")).StatusCode);
    }

    [Fact]
    public async Task Item_recontado_despues_de_aplicarlo_se_aplica_otra_vez()
    {
        var codigo = await _cliente.CrearProductoAsync(inventario: 10);
        var id = await CrearSesionAsync("Conteo por partes");
        var item = (await _cliente.PostJsonAsync($"/api/conteo/{id}/items", new { codigoBarras = codigo, cantidadFisica = 8 }))["data"]!;
        // Only this item is applied, so the session stays open for the recount below.
        await _cliente.PostJsonAsync($"/api/conteo/{id}/aplicar", new { aplicarTodo = false, itemIds = new[] { item["id"]!.GetValue<int>() } });
        Assert.Equal(8, await _cliente.InventarioAsync(codigo));

        await _cliente.PostJsonAsync($"/api/conteo/{id}/items", new { codigoBarras = codigo, cantidadFisica = 7 });
        // The recount of 7 is applied again, even though the product was already adjusted to 8.
        await _cliente.PostJsonAsync($"/api/conteo/{id}/aplicar", new { aplicarTodo = true });
        Assert.Equal(7, await _cliente.InventarioAsync(codigo));
    }

    [Fact]
    public async Task Sesion_cancelada_no_se_aplica()
    {
        var codigo = await _cliente.CrearProductoAsync(inventario: 10);
        var id = await CrearSesionAsync("Conteo cancelado");
        await _cliente.PostJsonAsync($"/api/conteo/{id}/items", new { codigoBarras = codigo, cantidadFisica = 1 });

        // Deleting an open session cancels it instead of removing it, so it can still be read.
        await _cliente.DeleteAsync($"/api/conteo/{id}");
        Assert.Equal("Cancelada", (await _cliente.GetJsonAsync($"/api/conteo/{id}"))["data"]!["estado"]!.GetValue<string>());

        Assert.Equal(HttpStatusCode.BadRequest, (await _cliente.PostAsJsonAsync($"/api/conteo/{id}/aplicar", new { })).StatusCode);
        // The cancelled count of 1 never reached stock.
        Assert.Equal(10, await _cliente.InventarioAsync(codigo));
        Assert.Equal(HttpStatusCode.NotFound, (await _cliente.GetAsync("/api/conteo/999999")).StatusCode);
    }

    [Fact]
    public async Task Archivo_de_conteos_ilegible_se_conserva_al_guardar()
    {
        // Una escritura cortada deja conteos.json a medias
        var archivo = Path.Combine(AppContext.BaseDirectory, "data", "conteos.json");
        // JSON cut off mid-string, which cannot be parsed.
        const string cortado = "{\"Sesiones\": [{\"Id\": 1, \"Nombre\": \"Pasi";
        await File.WriteAllTextAsync(archivo, cortado);

        // A separate host, disposed when the test ends, so the shared fixture's host does not
        // handle this request.
        using var api = new ApiFactory();
        await api.CreateClient().PostJsonAsync("/api/conteo", new { nombre = "Después del corte" });

        // The backup keeps the unreadable text byte for byte instead of losing it when the new
        // session is saved.
        Assert.Equal(cortado, await File.ReadAllTextAsync(archivo + ".bak"));
    }
}
