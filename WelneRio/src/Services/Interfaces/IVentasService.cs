/*
 * Sales reporting over date ranges: summaries, profit, trends by named period, top products, and
 * breakdowns by hour, shift and department. It also offers a combined dashboard and the detail of
 * a single ticket. GetVentaDetalleAsync may return null, and these methods return plain DTOs
 * rather than ApiResponse wrappers.
 */
using WelneRio.Models.DTOs.Response;

namespace WelneRio.Services.Interfaces;

public interface IVentasService
{
    Task<ResumenVentasResponse> GetResumenAsync(DateTime desde, DateTime hasta, string periodo = "dia");
    Task<UtilidadResponse> GetUtilidadAsync(DateTime desde, DateTime hasta);
    Task<TendenciaVentasResponse> GetTendenciaAsync(string periodo = "semana");
    Task<List<ProductoVendidoResponse>> GetTopProductosAsync(DateTime desde, DateTime hasta, int limite = 10);
    Task<List<VentaPorHoraResponse>> GetVentasPorHoraAsync(DateTime fecha);
    Task<List<VentaPorTurnoResponse>> GetVentasPorTurnoAsync(DateTime desde, DateTime hasta);
    Task<List<VentaPorDepartamentoResponse>> GetVentasPorDepartamentoAsync(int? turnoId = null);
    Task<DashboardVentasResponse> GetDashboardAsync(DateTime desde, DateTime hasta);
    Task<VentaDetalleResponse?> GetVentaDetalleAsync(int id);
}
