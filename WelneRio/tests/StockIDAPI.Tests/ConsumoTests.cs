using System.Net;

namespace StockIDAPI.Tests;

public class ConsumoTests : IClassFixture<ApiFactory>
{
    private readonly HttpClient _cliente;

    public ConsumoTests(ApiFactory factory) => _cliente = factory.CreateClient();

    [Fact]
    public async Task Ranking_y_consumo_de_un_producto()
    {
        // lento has 20 in stock and 30 sold yesterday; rapido has 30 in stock and 90 sold two days
        // ago.
        var lento = await _cliente.CrearProductoAsync(inventario: 20);
        var rapido = await _cliente.CrearProductoAsync(inventario: 30);
        await Db.InsertarVentaAsync(lento, 30, 5m, 10m, DateTime.Now.AddDays(-1));
        await Db.InsertarVentaAsync(rapido, 90, 5m, 10m, DateTime.Now.AddDays(-2));
        await Db.InsertarVentaAsync(rapido, 500, 5m, 10m, DateTime.Now.AddDays(-40)); // fuera del periodo
        await Db.EjecutarAsync("INSERT INTO INVENTARIO_BALANCES (PRODUCTO_ID, ALMACEN_ID, CANTIDAD_ACTUAL) SELECT ID, 2, 7 FROM PRODUCTOS WHERE CODIGO = @C",
            ("@C", rapido)); // otro almacén: no duplica el producto ni cambia su existencia

        var ranking = (await _cliente.GetJsonAsync("/api/consumo/productos?periodo=mes&limite=200"))["data"]!;
        Assert.Equal("30 días", ranking["periodoAnalisis"]!.GetValue<string>());
        var productos = ranking["productos"]!.AsArray().Select(p => p!["codigo"]!.GetValue<string>()).ToList();
        // Ranked by consumption, so rapido comes before lento.
        Assert.True(productos.IndexOf(rapido) < productos.IndexOf(lento));

        var r = ranking["productos"]!.AsArray().Single(p => p!["codigo"]!.GetValue<string>() == rapido)!;
        // A month is 30 days: 90 / 30 = 3 per day and 30 in stock / 3 = 10 days left. The 500 sold
        // 40 days ago and the other almacén do not count.
        Assert.Equal(3, r["consumoDiario"]!.GetValue<double>());
        Assert.Equal(90, r["consumoMensual"]!.GetValue<double>());
        Assert.Equal(10, r["diasStockRestante"]!.GetValue<double>());
        // 3 per day is "media", while lento at 30 / 30 = 1 per day is "baja".
        Assert.Equal("media", r["velocidad"]!.GetValue<string>());
        Assert.Equal("baja", ranking["productos"]!.AsArray().Single(p => p!["codigo"]!.GetValue<string>() == lento)!["velocidad"]!.GetValue<string>());

        var uno = (await _cliente.GetJsonAsync($"/api/consumo/productos/{lento}?periodo=semana"))["data"]!;
        // A week is 7 days: 30 / 7 ≈ 4.29 per day, rounded to 2 decimals. Days left is 20 / 4.2857
        // ≈ 4.7, rounded to 1.
        Assert.Equal(Math.Round(30 / 7.0, 2), uno["consumoDiario"]!.GetValue<double>());
        Assert.Equal(Math.Round(20 / (30 / 7.0), 1), uno["diasStockRestante"]!.GetValue<double>());
        Assert.Equal("media", uno["velocidad"]!.GetValue<string>());

        Assert.Equal(HttpStatusCode.NotFound, (await _cliente.GetAsync("/api/consumo/productos/NO-EXISTE")).StatusCode);
    }
}
