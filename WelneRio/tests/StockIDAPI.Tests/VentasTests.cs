using System.Net;

namespace StockIDAPI.Tests;

/// <summary>
/// Reportes de ventas sobre tickets, turnos y cortes que la prueba inserta como el POS,
/// en un día del pasado que nadie más usa.
/// </summary>
public class VentasTests : IClassFixture<ApiFactory>
{
    private readonly HttpClient _cliente;

    public VentasTests(ApiFactory factory) => _cliente = factory.CreateClient();

    private record DiaDeVentas(DateTime Dia, int TurnoId, int TicketId, string MasVendido, string Otro, string Departamento);

    private static async Task<DiaDeVentas> InsertarDiaAsync()
    {
        // A random day between 2020 and about 2024, so concurrent runs rarely share a date.
        var dia = new DateTime(2020, 1, 1).AddDays(Random.Shared.Next(0, 1500));
        int cajero = Db.NuevoId(), caja = Db.NuevoId(), turno = Db.NuevoId(), depto = Db.NuevoId();
        var departamento = Db.NuevoCodigo("Abarrotes ");
        await Db.EjecutarAsync("INSERT INTO USUARIOS (ID, NOMBRE_COMPLETO, USUARIO) VALUES (@Id, 'Ana Cajera', @U)", ("@Id", cajero), ("@U", Db.NuevoCodigo("ana")));
        await Db.EjecutarAsync("INSERT INTO CAJAS (ID, NOMBRE) VALUES (@Id, 'Caja 1')", ("@Id", caja));
        await Db.EjecutarAsync("INSERT INTO DEPARTAMENTOS (ID, NOMBRE) VALUES (@Id, @N)", ("@Id", depto), ("@N", departamento));
        // Fixed shift totals: sales 250, profit 80, cash 150, card 100, 2 sales. The reports read
        // these, not the tickets.
        await Db.EjecutarAsync(@"INSERT INTO TURNOS (ID, ID_CAJA, ID_CAJERO, INICIO_EN, TERMINO_EN, ACUMULADO_VENTAS, ACUMULADO_GANANCIA,
                VENTAS_EFECTIVO, VENTAS_TARJETA, NUMERO_VENTAS)
            VALUES (@Id, @Caja, @Cajero, @Inicio, @Fin, 250, 80, 150, 100, 2)",
            ("@Id", turno), ("@Caja", caja), ("@Cajero", cajero), ("@Inicio", dia.AddHours(8)), ("@Fin", dia.AddHours(20)));
        await Db.EjecutarAsync("INSERT INTO CORTE_VENTAS_POR_DEPTO (ID, ID_DEPARTAMENTO, ID_TURNO, ACUMULADO_VENTAS, ACUMULADO_GANANCIAS) VALUES (@Id, @D, @T, 250, 80)",
            ("@Id", Db.NuevoId()), ("@D", depto), ("@T", turno));

        string otro = Db.NuevoCodigo("V"), masVendido = Db.NuevoCodigo("V");
        // 4 × 25 = 100 at 10:15; the next sale is 5 × 30 = 150 at 15:40. Together they make the
        // shift's 250.
        var ticket = await Db.InsertarVentaAsync(otro, 4, 25m, 30m, dia.AddHours(10).AddMinutes(15), turno, depto);
        await Db.InsertarVentaAsync(masVendido, 5, 30m, 50m, dia.AddHours(15).AddMinutes(40), turno, depto);
        // A cancelled ticket with 100 units; it must not count toward any total, top list or hour.
        await Db.InsertarVentaAsync(masVendido, 100, 9m, 9m, dia.AddHours(11), turno, depto, estaCancelado: "t");
        return new DiaDeVentas(dia, turno, ticket, masVendido, otro, departamento);
    }

    [Fact]
    public async Task Dashboard_utilidad_por_hora_y_detalle_de_un_dia()
    {
        var d = await InsertarDiaAsync();
        var fecha = d.Dia.ToString("yyyy-MM-dd");

        var dashboard = (await _cliente.GetJsonAsync($"/api/ventas/dashboard?fecha={fecha}"))["data"]!;
        var resumen = dashboard["resumenHoy"]!;
        Assert.Equal(250m, resumen["totalVentas"]!.GetValue<decimal>());
        Assert.Equal(2, resumen["numeroTickets"]!.GetValue<int>());
        // 250 / 2 tickets = 125.
        Assert.Equal(125m, resumen["ticketPromedio"]!.GetValue<decimal>());
        // The product with 5 units comes before the one with 4; the cancelled 100 units are
        // ignored.
        Assert.Equal(new[] { d.MasVendido, d.Otro }, dashboard["topProductos"]!.AsArray().Select(p => p!["codigo"]!.GetValue<string>()));
        Assert.Equal(5, dashboard["topProductos"]![0]!["cantidadVendida"]!.GetValue<double>());
        Assert.Equal(250m, dashboard["tendencia"]!["totalPeriodo"]!.GetValue<decimal>());
        Assert.Equal(150m, dashboard["desglosePagos"]!["efectivo"]!.GetValue<decimal>());

        var utilidad = (await _cliente.GetJsonAsync($"/api/ventas/utilidad?desde={fecha}&hasta={fecha}T23:59:59"))["data"]!;
        Assert.Equal(80m, utilidad["ganancia"]!.GetValue<decimal>());
        // 80 / 250 = 32%.
        Assert.Equal(32, utilidad["margenPorcentaje"]!.GetValue<double>());
        // 80 / 2 tickets = 40.
        Assert.Equal(40m, utilidad["gananciaPorTicket"]!.GetValue<decimal>());
        // Una fecha final sin hora incluye todo ese día
        Assert.Equal(80m, (await _cliente.GetJsonAsync($"/api/ventas/utilidad?desde={fecha}&hasta={fecha}"))["data"]!["ganancia"]!.GetValue<decimal>());

        var porHora = (await _cliente.GetJsonAsync($"/api/ventas/por-hora?fecha={fecha}"))["data"]!.AsArray();
        // Only hours 10 and 15 appear, with 12-hour labels; the cancelled 11:00 ticket adds no
        // hour.
        Assert.Equal(new[] { (10, 100m, "10:00 AM"), (15, 150m, "3:00 PM") }, porHora.Select(h =>
            (h!["hora"]!.GetValue<int>(), h["totalVentas"]!.GetValue<decimal>(), h["etiqueta"]!.GetValue<string>())));

        var detalle = (await _cliente.GetJsonAsync($"/api/ventas/{d.TicketId}"))["data"]!;
        // The ticket total is 4 × 25 = 100.
        Assert.Equal(100m, detalle["total"]!.GetValue<decimal>());
        Assert.Equal(d.Otro, detalle["articulos"]![0]!["codigo"]!.GetValue<string>());
        Assert.Equal(4, detalle["articulos"]![0]!["cantidad"]!.GetValue<double>());
        Assert.Equal(HttpStatusCode.NotFound, (await _cliente.GetAsync("/api/ventas/999999999")).StatusCode);
    }

    [Fact]
    public async Task Turnos_formas_de_pago_y_departamentos()
    {
        var d = await InsertarDiaAsync();
        var rango = $"desde={d.Dia:yyyy-MM-dd}&hasta={d.Dia:yyyy-MM-dd}T23:59:59";

        // Single holds because the random day has only this shift.
        var turno = (await _cliente.GetJsonAsync($"/api/ventas/por-turno?{rango}"))["data"]!.AsArray().Single()!;
        Assert.Equal(d.TurnoId, turno["turnoId"]!.GetValue<int>());
        Assert.Equal("Ana Cajera", turno["cajero"]!.GetValue<string>());
        Assert.Equal("Caja 1", turno["caja"]!.GetValue<string>());
        Assert.Equal(125m, turno["ticketPromedio"]!.GetValue<decimal>());

        var pagos = (await _cliente.GetJsonAsync($"/api/ventas/por-forma-pago?{rango}"))["data"]!;
        Assert.Equal((150m, 100m, 250m), (pagos["efectivo"]!.GetValue<decimal>(), pagos["tarjeta"]!.GetValue<decimal>(), pagos["total"]!.GetValue<decimal>()));

        var depto = (await _cliente.GetJsonAsync($"/api/ventas/por-departamento?turnoId={d.TurnoId}"))["data"]!.AsArray().Single()!;
        Assert.Equal(d.Departamento, depto["nombre"]!.GetValue<string>());
        // A single department takes 100% of the shift.
        Assert.Equal(100, depto["porcentajeDelTotal"]!.GetValue<double>());
    }

    [Fact]
    public async Task Resumen_top_y_tendencia_de_hoy()
    {
        // Today is shared with other tests, so only the change is checked: 7 × 10 = 70 and one
        // more ticket.
        var antes = (await _cliente.GetJsonAsync("/api/ventas/resumen?periodo=dia"))["data"]!;
        var codigo = Db.NuevoCodigo("H");
        await Db.InsertarVentaAsync(codigo, 7, 10m, 21m, DateTime.Now.AddMinutes(-1));

        var despues = (await _cliente.GetJsonAsync("/api/ventas/resumen?periodo=dia"))["data"]!;
        Assert.Equal(70m, despues["totalVentas"]!.GetValue<decimal>() - antes["totalVentas"]!.GetValue<decimal>());
        Assert.Equal(1, despues["numeroTickets"]!.GetValue<int>() - antes["numeroTickets"]!.GetValue<int>());

        var top = (await _cliente.GetJsonAsync("/api/ventas/top-productos?periodo=dia&limite=50"))["data"]!.AsArray();
        Assert.Equal(7, top.Single(p => p!["codigo"]!.GetValue<string>() == codigo)!["cantidadVendida"]!.GetValue<double>());

        // Con cortes en el periodo la tendencia suma los cortes de cada día
        async Task<decimal> TendenciaHoy() => (await _cliente.GetJsonAsync("/api/ventas/tendencia?periodo=semana"))["data"]!["datos"]!
            .AsArray().Single(t => t!["fecha"]!.GetValue<DateTime>().Date == DateTime.Today)!["totalVentas"]!.GetValue<decimal>();
        async Task InsertarCorte(decimal ventas) => await Db.EjecutarAsync(
            "INSERT INTO CORTE_OPERACIONES (ID, DIA, ACUMULADO_VENTAS, NUMERO_VENTAS) VALUES (@Id, CURRENT_DATE, @V, 3)",
            ("@Id", Db.NuevoId()), ("@V", ventas));
        // The first cutoff puts today's trend on cutoffs; the second must add its full 300.
        await InsertarCorte(500m);
        var conUnCorte = await TendenciaHoy();
        await InsertarCorte(300m);
        Assert.Equal(300m, await TendenciaHoy() - conUnCorte);
    }
}
