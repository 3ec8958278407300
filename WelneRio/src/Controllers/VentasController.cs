using WelneRio.Models.DTOs.Response;
using WelneRio.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace WelneRio.Controllers;

/// <summary>
/// [Authorize] on the class applies to every action in this controller.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize] // Requiere autenticación
public class VentasController : ControllerBase
{
    private readonly IVentasService _ventasService;
    private readonly ILogger<VentasController> _logger;

    public VentasController(IVentasService ventasService, ILogger<VentasController> logger)
    {
        _ventasService = ventasService;
        _logger = logger;
    }

    /// <summary>
    /// Obtiene el dashboard de ventas para un día específico o un rango de fechas
    /// </summary>
    /// <param name="fecha">Fecha del dashboard (default: hoy)</param>
    /// <param name="desde">Fecha inicio del rango (opcional)</param>
    /// <param name="hasta">Fecha fin del rango (opcional)</param>
    /// <returns>Dashboard con resumen, por hora, top productos y ventas por departamento</returns>
    [HttpGet("dashboard")]
    [ProducesResponseType(typeof(ApiResponse<DashboardVentasResponse>), 200)]
    public async Task<IActionResult> GetDashboard(
        [FromQuery] DateTime? fecha = null,
        [FromQuery] DateTime? desde = null,
        [FromQuery] DateTime? hasta = null)
    {
        // Soportar: ?desde=2024-06-01&hasta=2024-06-30 O ?fecha=2024-06-15
        DateTime fechaInicio, fechaFin;

        // The range is used only when both ends are given. With only one end given, it is ignored
        // and fecha or today applies.
        if (desde.HasValue && hasta.HasValue)
        {
            fechaInicio = desde.Value.Date;
            // Both ends are truncated to the date, and the end becomes the last second of hasta's
            // day. For example, hasta at 14:30 on day 30 gives day 30 at 23:59:59. Fractions of a
            // second after 23:59:59 fall outside the range.
            fechaFin = hasta.Value.Date.AddDays(1).AddSeconds(-1);
        }
        else
        {
            // DateTime.Now is used, so "today" is the server's local date.
            var fechaConsulta = fecha?.Date ?? DateTime.Now.Date; 
            fechaInicio = fechaConsulta;
            fechaFin = fechaConsulta.AddDays(1).AddSeconds(-1);
        }

        _logger.LogInformation("Obteniendo dashboard de ventas: {Desde} a {Hasta}", fechaInicio, fechaFin);

        try
        {
            var dashboard = await _ventasService.GetDashboardAsync(fechaInicio, fechaFin);
            return Ok(ApiResponse<DashboardVentasResponse>.Ok(dashboard, "Dashboard de ventas"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al generar dashboard");
            // Details stay in the log; the client only gets the generic message.
            return StatusCode(500, ApiResponse.Error("Error al generar dashboard"));
        }
    }

    /// <summary>
    /// Obtiene resumen de ventas para un periodo
    /// </summary>
    /// <param name="periodo">Periodo: dia, semana, mes, anio</param>
    /// <returns>Resumen con totales de ventas</returns>
    [HttpGet("resumen")]
    [ProducesResponseType(typeof(ApiResponse<ResumenVentasResponse>), 200)]
    public async Task<IActionResult> GetResumen([FromQuery] string periodo = "dia")
    {
        _logger.LogInformation("Obteniendo resumen de ventas: {Periodo}", periodo);

        try
        {
            // An unknown or differently spelled periodo yields today's range, yet the text is
            // passed on unchanged.
            var (desde, hasta) = CalcularRangoFechas(periodo);
            var resumen = await _ventasService.GetResumenAsync(desde, hasta, periodo);
            
            return Ok(ApiResponse<ResumenVentasResponse>.Ok(resumen, $"Resumen de ventas - {periodo}"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener resumen");
            return StatusCode(500, ApiResponse.Error("Error al obtener resumen"));
        }
    }

    /// <summary>
    /// Obtiene cálculo de utilidad para un periodo CON GANANCIAS REALES
    /// </summary>
    /// <param name="desde">Fecha inicio (default: hoy)</param>
    /// <param name="hasta">Fecha fin (default: hoy)</param>
    /// <returns>Utilidad con costos y ganancias reales</returns>
    [HttpGet("utilidad")]
    [ProducesResponseType(typeof(ApiResponse<UtilidadResponse>), 200)]
    public async Task<IActionResult> GetUtilidad(
        [FromQuery] DateTime? desde = null, 
        [FromQuery] DateTime? hasta = null)
    {
        // desde keeps any time it carries and defaults to today at 00:00. A hasta at exactly
        // midnight widens to 23:59:59 of that day. A hasta with a time is used exactly, so 10:00
        // stays 10:00. No hasta means 23:59:59 today.
        var fechaInicio = desde ?? DateTime.Now.Date;
        // Una fecha sin hora incluye todo ese día
        var fechaFin = hasta?.TimeOfDay == TimeSpan.Zero ? hasta.Value.AddDays(1).AddSeconds(-1) : hasta ?? DateTime.Now.Date.AddDays(1).AddSeconds(-1);

        _logger.LogInformation("Obteniendo utilidad: {Desde} a {Hasta}", fechaInicio, fechaFin);

        try
        {
            var utilidad = await _ventasService.GetUtilidadAsync(fechaInicio, fechaFin);
            return Ok(ApiResponse<UtilidadResponse>.Ok(utilidad, "Utilidad del período"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener utilidad");
            return StatusCode(500, ApiResponse.Error("Error al obtener utilidad"));
        }
    }

    /// <summary>
    /// Obtiene tendencia de ventas comparando periodos
    /// </summary>
    /// <param name="periodo">Periodo: dia, semana, mes</param>
    /// <returns>Datos de tendencia con comparativa vs periodo anterior</returns>
    [HttpGet("tendencia")]
    [ProducesResponseType(typeof(ApiResponse<TendenciaVentasResponse>), 200)]
    public async Task<IActionResult> GetTendencia([FromQuery] string periodo = "semana")
    {
        _logger.LogInformation("Obteniendo tendencia de ventas: {Periodo}", periodo);

        try
        {
            var tendencia = await _ventasService.GetTendenciaAsync(periodo);
            return Ok(ApiResponse<TendenciaVentasResponse>.Ok(tendencia, $"Tendencia de ventas - {periodo}"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener tendencia");
            return StatusCode(500, ApiResponse.Error("Error al obtener tendencia"));
        }
    }

    /// <summary>
    /// Obtiene los productos más vendidos
    /// </summary>
    /// <param name="limite">Cantidad máxima de productos (default: 10)</param>
    /// <param name="periodo">Periodo: dia, semana, mes (default: dia)</param>
    /// <returns>Lista de productos más vendidos</returns>
    [HttpGet("top-productos")]
    [ProducesResponseType(typeof(ApiResponse<List<ProductoVendidoResponse>>), 200)]
    public async Task<IActionResult> GetTopProductos(
        [FromQuery] int limite = 10, 
        [FromQuery] string periodo = "dia")
    {
        // Only the upper bound applies. Zero or negative values reach the service unchanged.
        limite = Math.Min(limite, 50); // Máximo 50

        _logger.LogInformation("Obteniendo top {Limite} productos: {Periodo}", limite, periodo);

        try
        {
            var (desde, hasta) = CalcularRangoFechas(periodo);
            var productos = await _ventasService.GetTopProductosAsync(desde, hasta, limite);
            
            // The count in the message is what came back, which can be below limite.
            return Ok(ApiResponse<List<ProductoVendidoResponse>>.Ok(productos, $"Top {productos.Count} productos vendidos"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener top productos");
            return StatusCode(500, ApiResponse.Error("Error al obtener top productos"));
        }
    }

    /// <summary>
    /// Obtiene ventas agrupadas por hora
    /// </summary>
    /// <param name="fecha">Fecha a consultar (default: hoy)</param>
    /// <returns>Ventas por cada hora del día</returns>
    [HttpGet("por-hora")]
    [ProducesResponseType(typeof(ApiResponse<List<VentaPorHoraResponse>>), 200)]
    public async Task<IActionResult> GetVentasPorHora([FromQuery] DateTime? fecha = null)
    {
        // Unlike the dashboard, the time part of fecha is not removed here.
        var fechaConsulta = fecha ?? DateTime.Now.Date;

        _logger.LogInformation("Obteniendo ventas por hora: {Fecha}", fechaConsulta);

        try
        {
            var ventasPorHora = await _ventasService.GetVentasPorHoraAsync(fechaConsulta);
            return Ok(ApiResponse<List<VentaPorHoraResponse>>.Ok(ventasPorHora, $"Ventas por hora - {fechaConsulta:dd/MM/yyyy}"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener ventas por hora");
            return StatusCode(500, ApiResponse.Error("Error al obtener ventas por hora"));
        }
    }

    /// <summary>
    /// Obtiene ventas agrupadas por turno/cajero
    /// </summary>
    /// <param name="desde">Fecha inicio (default: hoy)</param>
    /// <param name="hasta">Fecha fin (default: hoy)</param>
    /// <returns>Ventas de cada turno incluyendo apertura y cierre</returns>
    [HttpGet("por-turno")]
    [ProducesResponseType(typeof(ApiResponse<List<VentaPorTurnoResponse>>), 200)]
    public async Task<IActionResult> GetVentasPorTurno(
        [FromQuery] DateTime? desde = null, 
        [FromQuery] DateTime? hasta = null)
    {
        // This follows the same range rules as GetUtilidad: a midnight hasta covers its whole day,
        // and no hasta ends at 23:59:59 today.
        var fechaInicio = desde ?? DateTime.Now.Date;
        // Una fecha sin hora incluye todo ese día
        var fechaFin = hasta?.TimeOfDay == TimeSpan.Zero ? hasta.Value.AddDays(1).AddSeconds(-1) : hasta ?? DateTime.Now.Date.AddDays(1).AddSeconds(-1);

        _logger.LogInformation("Obteniendo ventas por turno: {Desde} a {Hasta}", fechaInicio, fechaFin);

        try
        {
            var ventasPorTurno = await _ventasService.GetVentasPorTurnoAsync(fechaInicio, fechaFin);
            return Ok(ApiResponse<List<VentaPorTurnoResponse>>.Ok(ventasPorTurno, $"Ventas por turno - {ventasPorTurno.Count} turnos"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener ventas por turno");
            return StatusCode(500, ApiResponse.Error("Error al obtener ventas por turno"));
        }
    }

    /// <summary>
    /// Obtiene ventas agrupadas por departamento
    /// </summary>
    /// <param name="turnoId">Filtrar por turno/cajero (opcional)</param>
    /// <returns>Ventas por departamento</returns>
    [HttpGet("por-departamento")]
    [ProducesResponseType(typeof(ApiResponse<List<VentaPorDepartamentoResponse>>), 200)]
    public async Task<IActionResult> GetVentasPorDepartamento([FromQuery] int? turnoId = null)
    {
        _logger.LogInformation("Obteniendo ventas por departamento. TurnoId: {TurnoId}", turnoId);

        try
        {
            var ventasPorDepartamento = await _ventasService.GetVentasPorDepartamentoAsync(turnoId);
            return Ok(ApiResponse<List<VentaPorDepartamentoResponse>>.Ok(ventasPorDepartamento, $"Ventas por departamento - {ventasPorDepartamento.Count} departamentos"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener ventas por departamento");
            return StatusCode(500, ApiResponse.Error("Error al obtener ventas por departamento"));
        }
    }

    /// <summary>
    /// Obtiene el detalle completo de una venta pos id
    /// </summary>
    /// <param name="id">ID de la venta</param>
    /// <returns>Detalle de la venta con productos</returns>
    [HttpGet("{id}")]
    [ProducesResponseType(typeof(ApiResponse<VentaDetalleResponse>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    public async Task<IActionResult> GetVentaDetalle(int id)
    {
        // Literal routes such as dashboard or resumen take precedence over {id}. A non-numeric id
        // fails binding, and [ApiController] answers 400 before this runs.
        _logger.LogInformation("Obteniendo detalle de venta: {Id}", id);

        try
        {
            var venta = await _ventasService.GetVentaDetalleAsync(id);
            
            if (venta == null)
            {
                return NotFound(ApiResponse.Error($"Venta no encontrada: {id}"));
            }

            return Ok(ApiResponse<VentaDetalleResponse>.Ok(venta, "Detalle de venta"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener detalle de venta: {Id}", id);
            return StatusCode(500, ApiResponse.Error("Error al obtener detalle de venta"));
        }
    }

    /// <summary>
    /// Obtiene desglose del total por forma de pago
    /// </summary>
    /// <param name="desde">Fecha inicio (default: hoy)</param>
    /// <param name="hasta">Fecha fin (default: hoy)</param>
    /// <returns>Desglose por forma de pago</returns>
    [HttpGet("por-forma-pago")]
    [ProducesResponseType(typeof(ApiResponse<DesglosePagosResponse>), 200)]
    public async Task<IActionResult> GetDesglosePagos(
        [FromQuery] DateTime? desde = null, 
        [FromQuery] DateTime? hasta = null)
    {
        // This follows the same range rules as GetUtilidad, which this breakdown then feeds into
        // GetVentasPorTurnoAsync.
        var fechaInicio = desde ?? DateTime.Now.Date;
        // Una fecha sin hora incluye todo ese día
        var fechaFin = hasta?.TimeOfDay == TimeSpan.Zero ? hasta.Value.AddDays(1).AddSeconds(-1) : hasta ?? DateTime.Now.Date.AddDays(1).AddSeconds(-1);

        _logger.LogInformation("Obteniendo desglose de pagos: {Desde} a {Hasta}", fechaInicio, fechaFin);

        try
        {
            // Built from the per-turno data of the same range. A turno without DesglosePagos adds
            // 0 to each method, but its TotalVentas still enters Total, so Total need not equal
            // the sum of the columns. For example, turnos with Efectivo 100 and 50 give Efectivo
            // 150.
            var ventasPorTurno = await _ventasService.GetVentasPorTurnoAsync(fechaInicio, fechaFin);

            var desglose = new DesglosePagosResponse
            {
                Efectivo = ventasPorTurno.Sum(t => t.DesglosePagos?.Efectivo ?? 0),
                Tarjeta = ventasPorTurno.Sum(t => t.DesglosePagos?.Tarjeta ?? 0),
                Transferencia = ventasPorTurno.Sum(t => t.DesglosePagos?.Transferencia ?? 0),
                Vales = ventasPorTurno.Sum(t => t.DesglosePagos?.Vales ?? 0),
                Credito = ventasPorTurno.Sum(t => t.DesglosePagos?.Credito ?? 0),
                Cheque = ventasPorTurno.Sum(t => t.DesglosePagos?.Cheque ?? 0),
                Total = ventasPorTurno.Sum(t => t.TotalVentas)
            };

            return Ok(ApiResponse<DesglosePagosResponse>.Ok(desglose, "Desglose por forma de pago"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al obtener desglose de pagos");
            return StatusCode(500, ApiResponse.Error("Error al obtener desglose de pagos"));
        }
    }

    // ==================== HELPERS ====================

    private static (DateTime desde, DateTime hasta) CalcularRangoFechas(string periodo)
    {
        // This uses the server's local date, and every range ends at 23:59:59 today.
        var hoy = DateTime.Now.Date;
        var finDia = hoy.AddDays(1).AddSeconds(-1);
        
        // semana starts 7 days back, so it spans 8 calendar days including today: from day 10 it
        // covers day 3 at 00:00 to day 10 at 23:59:59. AddMonths clamps to the month end, so from
        // a 31st, mes starts on the last day of a shorter previous month. Null and unknown values
        // give today only.
        return (periodo ?? "dia").ToLower() switch
        {
            "semana" => (hoy.AddDays(-7), finDia),
            "mes" => (hoy.AddMonths(-1), finDia),
            "anio" => (hoy.AddYears(-1), finDia),
            _ => (hoy, finDia) // dia (default)
        };
    }
}
