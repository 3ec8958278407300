using System.Net;
using System.Net.Http.Json;

namespace StockIDAPI.Tests;

public class InventarioTests : IClassFixture<ApiFactory>
{
    private readonly HttpClient _cliente;

    public InventarioTests(ApiFactory factory) => _cliente = factory.CreateClient();

    [Fact]
    public async Task Entrada_sube_existencia_con_costo_promedio_ponderado()
    {
        var codigo = await _cliente.CrearProductoAsync(inventario: 10, costo: 10m);

        await _cliente.PostJsonAsync("/api/inventario/entrada", new { codigo, cantidad = 30, costo = 14m });

        Assert.Equal(40, await _cliente.InventarioAsync(codigo));
        // (10 × 10 + 30 × 14) / 40 = 13
        Assert.Equal(13m, await Db.EscalarAsync(@"SELECT FIRST 1 h.COSTO_DESPUES FROM INVENTARIO_HISTORIAL h
            JOIN PRODUCTOS p ON p.ID = h.PRODUCTO_ID WHERE p.CODIGO = @C AND h.RECIBO_INVENTARIO_ID IS NOT NULL", ("@C", codigo)));
        // The product's own cost also moves to the new average of 13.
        Assert.Equal(13m, (await _cliente.GetJsonAsync($"/api/productos/{codigo}"))["data"]!["costo"]!.GetValue<decimal>());

        // An unknown product code is rejected with 400, not created.
        var sinProducto = await _cliente.PostAsJsonAsync("/api/inventario/entrada", new { codigo = "NO-EXISTE", cantidad = 1 });
        Assert.Equal(HttpStatusCode.BadRequest, sinProducto.StatusCode);
    }

    [Fact]
    public async Task Ajuste_no_deja_existencia_negativa()
    {
        var codigo = await _cliente.CrearProductoAsync(inventario: 5);

        // 5 − 6 would go below zero, so the whole adjustment is rejected and stock stays at 5.
        var negativo = await _cliente.PostAsJsonAsync("/api/inventario/ajuste", new { codigo, cantidad = -6, motivo = "Merma" });
        Assert.Equal(HttpStatusCode.BadRequest, negativo.StatusCode);
        Assert.Equal(5, await _cliente.InventarioAsync(codigo));

        // Reaching exactly 0 is allowed.
        await _cliente.PostJsonAsync("/api/inventario/ajuste", new { codigo, cantidad = -5, motivo = "Merma" });
        Assert.Equal(0, await _cliente.InventarioAsync(codigo));

        // Ajuste positivo con costo: el costo del producto pasa al promedio ponderado
        await _cliente.PostJsonAsync("/api/inventario/ajuste", new { codigo, cantidad = 4, motivo = "Compra extra", costo = 12m });
        // Stock was 0, so the average is (0 × old cost + 4 × 12) / 4 = 12, whatever the previous
        // cost was.
        Assert.Equal(12m, (await _cliente.GetJsonAsync($"/api/productos/{codigo}"))["data"]!["costo"]!.GetValue<decimal>());
    }

    [Fact]
    public async Task Entradas_y_ajustes_simultaneos_no_repiten_folio()
    {
        var codigos = new List<string>();
        // 16 separate products, half for entries and half for adjustments, all sent at once.
        for (var i = 0; i < 16; i++)
            codigos.Add(await _cliente.CrearProductoAsync(inventario: 10));

        // Cada petición con su producto: solo comparten el folio
        var respuestas = await Task.WhenAll(codigos.Select((codigo, i) => i % 2 == 0
            ? _cliente.PostJsonAsync("/api/inventario/entrada", new { codigo, cantidad = 1 })
            : _cliente.PostJsonAsync("/api/inventario/ajuste", new { codigo, cantidad = -1, motivo = "Merma" })));

        // The type prefix stays in the compared text, so folios are checked for duplicates within
        // each type.
        var folios = respuestas.Select(r => r["message"]!.GetValue<string>().Split(" procesad")[0]).ToList(); // "Recepción #N", "Ajuste #N"
        Assert.Equal(folios.Count, folios.Distinct().Count());
    }

    [Fact]
    public async Task Lote_reporta_exitosos_y_fallidos_y_respeta_limites()
    {
        var codigo = await _cliente.CrearProductoAsync(inventario: 10);

        var lote = (await _cliente.PostJsonAsync("/api/inventario/lote", new object[]
        {
            new { codigo, tipoMovimiento = "entrada", cantidad = 5 },
            new { codigo, tipoMovimiento = "salida", cantidad = 3 },
            new { codigo, tipoMovimiento = "ajuste", cantidad = -2, motivo = "Conteo" },
            new { codigo, tipoMovimiento = "entrada", cantidad = 0 },
            new { codigo = "NO-EXISTE", tipoMovimiento = "entrada", cantidad = 1 }
        }))["data"]!;
        // 10 + 5 − 3 − 2 = 10 for the three valid rows. The zero quantity and the unknown code
        // fail without stopping the others.
        Assert.Equal(3, lote["exitosos"]!.GetValue<int>());
        Assert.Equal(2, lote["fallidos"]!.GetValue<int>());
        Assert.Equal(10, await _cliente.InventarioAsync(codigo));

        // An empty batch is rejected, and so is one with 501 items.
        Assert.Equal(HttpStatusCode.BadRequest, (await _cliente.PostAsJsonAsync("/api/inventario/lote", Array.Empty<object>())).StatusCode);
        var excedido = Enumerable.Range(0, 501).Select(_ => new { codigo, cantidad = 1 });
        Assert.Equal(HttpStatusCode.BadRequest, (await _cliente.PostAsJsonAsync("/api/inventario/lote", excedido)).StatusCode);
    }

    [Fact]
    public async Task Historial_lista_los_movimientos_recientes()
    {
        var codigo = await _cliente.CrearProductoAsync(inventario: 3);
        await _cliente.PostJsonAsync("/api/inventario/entrada", new { codigo, cantidad = 2 });
        await _cliente.PostJsonAsync("/api/inventario/ajuste", new { codigo, cantidad = -1, motivo = "Rotura" });

        // The database is shared with other tests, so rows are filtered by this product's code.
        var historial = (await _cliente.GetJsonAsync("/api/inventario/historial?limite=100")).AsArray()
            .Where(h => h!["codigoBarras"]!.GetValue<string>() == codigo)
            .Select(h => (h!["tipo"]!.GetValue<string>(), h["cantidad"]!.GetValue<double>()))
            .ToList();

        Assert.Contains(("Entrada", 2.0), historial);
        Assert.Contains(("Ajuste", -1.0), historial);
    }
}
