/*
 * Sales queries over the local point-of-sale data: single tickets, date-range totals, top
 * products, hourly and daily breakdowns, shifts, cash cuts, departments and consumption history.
 * Aggregated rows come back as named tuples, and list queries take a limite cap. The methods after
 * the blank line read sales and articles for cloud sync.
 */
using WelneRio.Models.Domain;

namespace WelneRio.Data.Repositories;

public interface IVentasRepository
{
    Task<Venta?> GetVentaByIdAsync(int id);
    Task<List<Venta>> GetVentasByFechaAsync(DateTime desde, DateTime hasta, int limite = 100);
    Task<decimal> GetTotalVentasAsync(DateTime desde, DateTime hasta);
    Task<decimal> GetTotalGananciaAsync(DateTime desde, DateTime hasta);
    Task<int> GetNumeroTicketsAsync(DateTime desde, DateTime hasta);
    Task<List<VentaArticulo>> GetArticulosByTicketIdAsync(int ticketId);
    Task<List<(string Codigo, string Nombre, double CantidadVendida, decimal TotalVentas, decimal TotalGanancia, string? Departamento)>> GetTopProductosVendidosAsync(DateTime desde, DateTime hasta, int limite = 10);
    Task<List<(int Hora, decimal TotalVentas, int NumeroTickets)>> GetVentasPorHoraAsync(DateTime fecha);
    Task<List<Turno>> GetTurnosByFechaAsync(DateTime desde, DateTime hasta);
    Task<Turno?> GetTurnoByIdAsync(int id);
    Task<List<CorteOperacion>> GetCortesPorPeriodoAsync(DateTime desde, DateTime hasta);
    Task<List<VentaPorDepartamento>> GetVentasPorDepartamentoAsync(int? turnoId = null);
    Task<List<Departamento>> GetDepartamentosAsync();
    Task<string?> GetNombreUsuarioAsync(int usuarioId);
    Task<string?> GetNombreCajaAsync(int cajaId);
    Task<List<(string Codigo, string Nombre, double CantidadVendida, int DiasConVentas, double InventarioActual, double InventarioMinimo, double InventarioMaximo, decimal Costo, int? DepartamentoId, int? ProveedorId, string? ProveedorNombre)>> GetConsumoProductosAsync(DateTime desde, DateTime hasta, int limite = 50);
    Task<(double CantidadTotal, int DiasConVentas)> GetConsumoProductoAsync(string codigo, DateTime desde, DateTime hasta);
    Task<List<(string Codigo, int Mes, int Anio, double TotalMes)>> GetConsumoMensualHistoricoAsync(DateTime desde, DateTime hasta, int limite = 500);
    Task<(decimal TotalVentas, decimal TotalGanancia, int NumTickets)> GetResumenRangoAsync(DateTime desde, DateTime hasta);
    Task<List<(DateTime Fecha, decimal TotalVentas, decimal TotalGanancia, int NumeroTickets)>> GetTendenciaDiariaAsync(DateTime desde, DateTime hasta);
    Task<List<(int Hora, decimal TotalVentas, int NumeroTickets)>> GetVentasPorHoraRangoAsync(DateTime desde, DateTime hasta);

    /// <summary>
    /// SalesSyncJob passes its saved cursor as desdeId and CloudSettings.BatchSize as limite, and
    /// stops once fewer than limite rows come back.
    /// </summary>
    Task<List<Venta>> GetVentasDesdeIdAsync(int desdeId, int limite = 500);
    /// <summary>
    /// Takes a start date in addition to the id cursor and limite used by GetVentasDesdeIdAsync.
    /// </summary>
    Task<List<Venta>> GetVentasDesdeFechaAsync(DateTime desde, int desdeId, int limite = 500);
    Task<List<VentaArticulo>> GetArticulosDeVentaAsync(int ventaId);
    /// <summary>
    /// Fetches articles for many tickets in one call, keyed by ticket id; SalesSyncJob treats a
    /// ticket missing from the dictionary as having no articles.
    /// </summary>
    Task<Dictionary<int, List<VentaArticulo>>> GetArticulosDeVentasBatchAsync(List<int> ticketIds);
}
