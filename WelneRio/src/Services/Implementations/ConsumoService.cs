/*
 * Estimates how fast products sell and how many days their current stock will last. Both public
 * methods turn a period name into a date range ending now through CalcularRangoPeriodo, divide the
 * quantity sold by the range length in days to get a daily rate, scale it to a week and a month
 * and classify it with ClasificarVelocidad. The list method takes sales and stock data from the
 * same repository rows and counts products with under 7 and 7 to 14 days of stock. The
 * single-product method reads stock from the product repository and sales totals from the sales
 * repository. Failures are logged and returned as error responses.
 */
using WelneRio.Data.Repositories;
using WelneRio.Models.DTOs.Response;
using WelneRio.Services.Interfaces;

namespace WelneRio.Services.Implementations;

/// <summary>
/// Service para análisis de consumo de productos.
/// Calcula consumo diario, semanal, mensual por producto y días de stock restante.
/// </summary>
public class ConsumoService : IConsumoService
{
    private readonly IVentasRepository _ventasRepository;
    private readonly IProductoRepository _productoRepository;
    private readonly ILogger<ConsumoService> _logger;

    public ConsumoService(
        IVentasRepository ventasRepository,
        IProductoRepository productoRepository,
        ILogger<ConsumoService> logger)
    {
        _ventasRepository = ventasRepository;
        _productoRepository = productoRepository;
        _logger = logger;
    }

    /// <summary>
    /// Análisis de consumo de todos los productos con venta en el período.
    /// </summary>
    public async Task<ApiResponse<ListaConsumoResponse>> GetConsumoProductosAsync(string periodo = "mes", int limite = 50)
    {
        try
        {
            var (fechaInicio, fechaFin, etiquetaPeriodo) = CalcularRangoPeriodo(periodo);
            var diasPeriodo = (fechaFin - fechaInicio).TotalDays;
            // This keeps the divisor at one day or more, so the daily rate is never divided by
            // zero or a fraction.
            if (diasPeriodo < 1) diasPeriodo = 1;

            // limite is passed to the repository query along with the date range.
            var rows = await _ventasRepository.GetConsumoProductosAsync(fechaInicio, fechaFin, limite);

            var productos = rows.Select(r =>
            {
                // For example, 60 units sold over 30 days gives 2 per day, 14 per week and 60 per
                // month, classed "media"; with 10 in stock that leaves 5 days.
                var consumoDiario = r.CantidadVendida / diasPeriodo;
                var consumoSemanal = consumoDiario * 7;
                var consumoMensual = consumoDiario * 30;
                // A daily rate of zero gives 9999 days, a marker for no sales in the period that
                // stays outside both the critical and the alert counts.
                var diasStock = consumoDiario > 0 ? r.InventarioActual / consumoDiario : 9999;

                return new ConsumoProductoResponse
                {
                    Codigo = r.Codigo,
                    Nombre = r.Nombre,
                    ExistenciaActual = r.InventarioActual,
                    ConsumoDiario = Math.Round(consumoDiario, 2),
                    ConsumoSemanal = Math.Round(consumoSemanal, 2),
                    ConsumoMensual = Math.Round(consumoMensual, 2),
                    DiasStockRestante = Math.Round(diasStock, 1),
                    Velocidad = ClasificarVelocidad(consumoDiario),
                    InventarioMinimo = r.InventarioMinimo,
                    InventarioMaximo = r.InventarioMaximo,
                    CostoUnitario = r.Costo,
                    DepartamentoId = r.DepartamentoId
                };
            }).ToList();

            var result = new ListaConsumoResponse
            {
                Productos = productos,
                TotalProductos = productos.Count,
                PeriodoAnalisis = etiquetaPeriodo,
                ProductosCriticos = productos.Count(p => p.DiasStockRestante < 7),
                ProductosAlerta = productos.Count(p => p.DiasStockRestante >= 7 && p.DiasStockRestante < 14)
            };

            _logger.LogInformation("Consumo: {Count} productos analizados, {Criticos} críticos, {Alerta} en alerta",
                result.TotalProductos, result.ProductosCriticos, result.ProductosAlerta);

            return ApiResponse<ListaConsumoResponse>.Ok(result, $"Análisis de consumo - {etiquetaPeriodo}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener consumo de productos");
            return ApiResponse<ListaConsumoResponse>.Error("Error al analizar consumo: " + ex.Message);
        }
    }

    /// <summary>
    /// Análisis de consumo de un producto específico.
    /// </summary>
    public async Task<ApiResponse<ConsumoProductoResponse>> GetConsumoProductoAsync(string codigo, string periodo = "mes")
    {
        try
        {
            var producto = await _productoRepository.GetByCodigoAsync(codigo);
            if (producto == null)
            {
                // An unknown code returns before any sales query is made.
                return ApiResponse<ConsumoProductoResponse>.Error($"Producto no encontrado: {codigo}");
            }

            var (fechaInicio, fechaFin, _) = CalcularRangoPeriodo(periodo);
            var diasPeriodo = (fechaFin - fechaInicio).TotalDays;
            if (diasPeriodo < 1) diasPeriodo = 1;

            // Only the quantity sold is used from the returned pair; the second value is
            // discarded.
            var (totalVendido, _) = await _ventasRepository.GetConsumoProductoAsync(codigo, fechaInicio, fechaFin);

            var consumoDiario = totalVendido / diasPeriodo;
            var consumoSemanal = consumoDiario * 7;
            var consumoMensual = consumoDiario * 30;
            // This uses the same formulas as the list method, but stock and product data come from
            // the product record rather than from the sales rows.
            var diasStock = consumoDiario > 0 ? producto.Inventario / consumoDiario : 9999;

            var result = new ConsumoProductoResponse
            {
                Codigo = producto.Codigo,
                Nombre = producto.Descripcion ?? "",
                ExistenciaActual = producto.Inventario,
                ConsumoDiario = Math.Round(consumoDiario, 2),
                ConsumoSemanal = Math.Round(consumoSemanal, 2),
                ConsumoMensual = Math.Round(consumoMensual, 2),
                DiasStockRestante = Math.Round(diasStock, 1),
                Velocidad = ClasificarVelocidad(consumoDiario),
                InventarioMinimo = producto.InventarioMinimo,
                InventarioMaximo = producto.InventarioMaximo,
                CostoUnitario = producto.Costo,
                DepartamentoId = producto.DepartamentoId
            };

            return ApiResponse<ConsumoProductoResponse>.Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener consumo del producto: {Codigo}", codigo);
            return ApiResponse<ConsumoProductoResponse>.Error("Error al analizar consumo: " + ex.Message);
        }
    }

    /// <summary>
    /// Above 5 per day is "alta", above 1 up to 5 is "media", everything else is "baja"; exactly 5
    /// gives "media" and exactly 1 gives "baja".
    /// </summary>
    private static string ClasificarVelocidad(double consumoDiario)
    {
        if (consumoDiario > 5) return "alta";
        if (consumoDiario > 1) return "media";
        return "baja";
    }

    private static (DateTime fechaInicio, DateTime fechaFin, string etiqueta) CalcularRangoPeriodo(string periodo)
    {
        var ahora = DateTime.Now;
        // Matching ignores case through ToLower; null or any other value falls back to 30 days,
        // the same as "mes", and each range ends at the current local time.
        return periodo?.ToLower() switch
        {
            "semana" => (ahora.AddDays(-7), ahora, "7 días"),
            "mes" => (ahora.AddDays(-30), ahora, "30 días"),
            "trimestre" => (ahora.AddDays(-90), ahora, "90 días"),
            _ => (ahora.AddDays(-30), ahora, "30 días")
        };
    }
}
