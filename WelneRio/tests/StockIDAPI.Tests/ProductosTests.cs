using System.Net;
using System.Net.Http.Json;

namespace StockIDAPI.Tests;

public class ProductosTests : IClassFixture<ApiFactory>
{
    private readonly HttpClient _cliente;

    public ProductosTests(ApiFactory factory) => _cliente = factory.CreateClient();

    [Fact]
    public async Task Crear_consultar_listar_buscar_y_actualizar_precios()
    {
        // A fresh code each run, so creating the product never collides with earlier data.
        var codigo = Db.NuevoCodigo("P");
        var creado = await _cliente.PostAsJsonAsync("/api/productos",
            new { codigo, descripcion = "Refresco Cola " + codigo, costo = 8m, precioVenta = 12m, inventarioInicial = 6 });
        Assert.Equal(HttpStatusCode.Created, creado.StatusCode);

        // A second product with the same code gives 400 with a "Ya existe" message.
        var duplicado = await _cliente.PostAsJsonAsync("/api/productos", new { codigo, precioVenta = 1m });
        Assert.Equal(HttpStatusCode.BadRequest, duplicado.StatusCode);
        Assert.Contains("Ya existe", (await duplicado.JsonAsync())["message"]!.GetValue<string>());

        var producto = (await _cliente.GetJsonAsync($"/api/productos/{codigo}"))["data"]!;
        Assert.Equal(6, producto["inventario"]!.GetValue<double>());
        Assert.Equal(12m, producto["precioVenta"]!.GetValue<decimal>());
        Assert.Equal(HttpStatusCode.NotFound, (await _cliente.GetAsync("/api/productos/NO-EXISTE")).StatusCode);

        // limite=1 returns exactly one row.
        var pagina = await _cliente.GetJsonAsync("/api/productos?limite=1&offset=0");
        Assert.Single(pagina["data"]!.AsArray());

        // A lowercase, two-word query still finds the "Refresco Cola" description.
        var encontrados = await _cliente.GetJsonAsync("/api/productos/buscar?q=refresco%20cola");
        Assert.Contains(encontrados["data"]!.AsArray(), p => p!["codigo"]!.GetValue<string>() == codigo);
        // An empty query gives 400, not the full list.
        Assert.Equal(HttpStatusCode.BadRequest, (await _cliente.GetAsync("/api/productos/buscar?q=")).StatusCode);

        var actualizado = await _cliente.PutAsJsonAsync($"/api/productos/{codigo}", new { costo = 9m, precioVenta = 13.5m });
        Assert.Equal(HttpStatusCode.OK, actualizado.StatusCode);
        var datos = (await actualizado.JsonAsync())["data"]!;
        Assert.Equal(9m, datos["costo"]!.GetValue<decimal>());
        Assert.Equal(13.5m, datos["precioFinal"]!.GetValue<decimal>());
        // Cost 9 and price 13.5 give a margin of (13.5 − 9) / 9 = 50%.
        Assert.Equal(50m, await Db.EscalarAsync("SELECT PORCENTAJE_GANANCIA FROM PRODUCTOS WHERE CODIGO = @C", ("@C", codigo)));

        var inexistente = await _cliente.PutAsJsonAsync("/api/productos/NO-EXISTE", new { costo = 1m });
        Assert.Equal(HttpStatusCode.NotFound, inexistente.StatusCode);
    }

    [Fact]
    public async Task Reabasto_sugiere_llenar_hasta_el_maximo_o_el_doble_del_minimo()
    {
        // Stock 2 with maximum 20 gives 20 − 2 = 18.
        var conMaximo = await _cliente.CrearProductoAsync(inventario: 2, minimo: 5, maximo: 20);
        // No maximum, so the target is twice the minimum: 2 × 4 − 1 = 7.
        var sinMaximo = await _cliente.CrearProductoAsync(inventario: 1, minimo: 4);
        // Stock equal to the minimum is still listed: 2 × 4 − 4 = 4.
        var enMinimo = await _cliente.CrearProductoAsync(inventario: 4, minimo: 4);
        // Stock 9 is above minimum 4, so this product is not listed.
        var suficiente = await _cliente.CrearProductoAsync(inventario: 9, minimo: 4);
        // Existencia en otro almacén: el reabasto se juzga con el almacén 1, una fila por producto
        await Db.EjecutarAsync("INSERT INTO INVENTARIO_BALANCES (PRODUCTO_ID, ALMACEN_ID, CANTIDAD_ACTUAL) SELECT ID, 2, 3 FROM PRODUCTOS WHERE CODIGO = @C",
            ("@C", conMaximo));

        var reabasto = (await _cliente.GetJsonAsync("/api/productos/reabasto"))["data"]!["productos"]!.AsArray();
        // Single also fails if the warehouse-2 row produced a second entry for the product.
        double Sugerida(string codigo) => reabasto.Single(p => p!["codigo"]!.GetValue<string>() == codigo)!["cantidadSugerida"]!.GetValue<double>();

        // 18 and not 15: the 3 units in warehouse 2 are not counted.
        Assert.Equal(18, Sugerida(conMaximo));
        Assert.Equal(7, Sugerida(sinMaximo));
        Assert.Equal(4, Sugerida(enMinimo));
        Assert.DoesNotContain(reabasto, p => p!["codigo"]!.GetValue<string>() == suficiente);
    }

    [Fact]
    public async Task Reabasto_inteligente_usa_consumo_de_30_dias_e_indice_estacional()
    {
        var ahora = DateTime.Now;
        var normal = await _cliente.CrearProductoAsync(inventario: 5, costo: 2m);
        var estacional = await _cliente.CrearProductoAsync(inventario: 5, costo: 2m);
        // 500 units at 2 per day last 250 days, far past 15 days of coverage, so this product is
        // left out.
        var sinRiesgo = await _cliente.CrearProductoAsync(inventario: 500, costo: 2m);

        // 60 unidades en los últimos 30 días = 2 por día
        foreach (var codigo in new[] { normal, estacional, sinRiesgo })
            await Db.InsertarVentaAsync(codigo, 60, 3m, 60m, ahora.AddHours(-2));

        // El mismo mes del año pasado se vendieron 4 por día
        var mesAnterior = new DateTime(ahora.Year - 1, ahora.Month, 15);
        var diasMes = DateTime.DaysInMonth(mesAnterior.Year, mesAnterior.Month);
        // The 15th of that month, so the sale falls inside last year's month.
        await Db.InsertarVentaAsync(estacional, 4 * diasMes, 3m, 0m, mesAnterior);

        var resultado = (await _cliente.GetJsonAsync("/api/productos/reabasto/inteligente?diasCobertura=15"))["data"]!;
        var productos = resultado["productos"]!.AsArray();
        var sinIndice = productos.Single(p => p!["codigo"]!.GetValue<string>() == normal)!;
        var conIndice = productos.Single(p => p!["codigo"]!.GetValue<string>() == estacional)!;

        Assert.Equal(2, sinIndice["consumoDiario"]!.GetValue<double>());
        // 5 units at 2 per day last 2.5 days.
        Assert.Equal(2.5, sinIndice["diasStockRestante"]!.GetValue<double>());
        Assert.Equal(25, sinIndice["cantidadSugerida"]!.GetValue<double>()); // 2 × 15 − 5
        Assert.Equal(1, sinIndice["indiceEstacional"]!.GetValue<double>());

        // Índice = promedio diario del mismo mes / promedio diario de todos los meses con venta
        var indice = 4.0 / ((60 + 4.0 * diasMes) / 2 / 30);
        Assert.Equal(Math.Round(indice, 2), conIndice["indiceEstacional"]!.GetValue<double>());
        // The unrounded index is used, and the result is rounded up: 2 × 1.30 × 15 − 5 ≈ 34.1
        // becomes 35.
        Assert.Equal(Math.Ceiling(2 * indice * 15 - 5), conIndice["cantidadSugerida"]!.GetValue<double>());
        Assert.EndsWith($" {ahora.Year - 1}", conIndice["mesReferencia"]!.GetValue<string>());

        Assert.DoesNotContain(productos, p => p!["codigo"]!.GetValue<string>() == sinRiesgo);
    }
}
