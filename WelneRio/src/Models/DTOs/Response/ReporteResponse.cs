namespace WelneRio.Models.DTOs.Response;

/// <summary>
/// Respuesta de resumen de ventas por período
/// </summary>
public class ResumenVentasResponse
{
    /// <summary>Fecha de inicio del período</summary>
    public DateTime Desde { get; set; }

    /// <summary>Fecha de fin del período</summary>
    public DateTime Hasta { get; set; }

    /// <summary>Total de ventas (con impuestos)</summary>
    public decimal TotalVentas { get; set; }

    /// <summary>Total de ganancia</summary>
    public decimal TotalGanancia { get; set; }

    /// <summary>Número de tickets/ventas</summary>
    public int NumeroTickets { get; set; }

    /// <summary>Ticket promedio</summary>
    public decimal TicketPromedio { get; set; }

    /// <summary>Margen de ganancia %</summary>
    public double MargenPorcentaje { get; set; }

    /// <summary>Período anterior para comparación</summary>
    public decimal? VentasPeriodoAnterior { get; set; }

    /// <summary>Porcentaje de cambio vs período anterior</summary>
    public double? PorcentajeCambio { get; set; }

    /// <summary>Periodo consultado (Hoy, Ayer, Semana, Mes, Rango)</summary>
    public string Periodo { get; set; } = string.Empty;
}

/// <summary>
/// Respuesta de utilidad/ganancia
/// </summary>
public class UtilidadResponse
{
    /// <summary>Fecha de inicio del período</summary>
    public DateTime Desde { get; set; }

    /// <summary>Fecha de fin del período</summary>
    public DateTime Hasta { get; set; }

    /// <summary>Venta Bruta (Subtotal sin impuestos)</summary>
    public decimal VentaBruta { get; set; }

    /// <summary>Ganancia</summary>
    public decimal Ganancia { get; set; }

    /// <summary>Margen de ganancia %</summary>
    public double MargenPorcentaje { get; set; }

    /// <summary>Número de tickets</summary>
    public int NumeroTickets { get; set; }

    /// <summary>Ganancia promedio por ticket</summary>
    public decimal GananciaPorTicket { get; set; }
}

/// <summary>
/// Item de tendencia de ventas por período
/// </summary>
public class TendenciaVentaItem
{
    /// <summary>Fecha del punto de datos</summary>
    public DateTime Fecha { get; set; }

    /// <summary>Etiqueta del período (ej: "01 Ene", "Lun 5")</summary>
    public string Etiqueta { get; set; } = string.Empty;

    /// <summary>Total de ventas en el período</summary>
    public decimal TotalVentas { get; set; }

    /// <summary>Total de ganancia en el período</summary>
    public decimal TotalGanancia { get; set; }

    /// <summary>Número de tickets</summary>
    public int NumeroTickets { get; set; }
}

/// <summary>
/// Respuesta de tendencia de ventas
/// </summary>
public class TendenciaVentasResponse
{
    /// <summary>Total de ventas del período completo</summary>
    public decimal TotalPeriodo { get; set; }

    /// <summary>Promedio de ventas diarias</summary>
    public decimal PromediosDiario { get; set; }

    /// <summary>Período (día, semana, mes)</summary>
    public string Periodo { get; set; } = string.Empty;

    /// <summary>Datos de la serie temporal</summary>
    public List<TendenciaVentaItem> Datos { get; set; } = new();
}

/// <summary>
/// Respuesta de ventas por hora del día
/// </summary>
public class VentaPorHoraResponse
{
    /// <summary>Hora del día (0-23)</summary>
    public int Hora { get; set; }

    /// <summary>Etiqueta de la hora (ej: "09:00")</summary>
    public string Etiqueta { get; set; } = string.Empty;

    /// <summary>Total de ventas en la hora</summary>
    public decimal TotalVentas { get; set; }

    /// <summary>Número de tickets</summary>
    public int NumeroTickets { get; set; }

    /// <summary>Ticket promedio</summary>
    public decimal TicketPromedio { get; set; }
}

/// <summary>
/// Respuesta de ventas por turno
/// </summary>
public class VentaPorTurnoResponse
{
    /// <summary>ID del turno</summary>
    public int TurnoId { get; set; }

    /// <summary>Nombre o descripción del cajero</summary>
    public string Cajero { get; set; } = string.Empty;

    /// <summary>Nombre de la caja</summary>
    public string Caja { get; set; } = string.Empty;

    /// <summary>Inicio del turno</summary>
    public DateTime? Inicio { get; set; }

    /// <summary>Fin del turno</summary>
    public DateTime? Fin { get; set; }

    /// <summary>Total de ventas del turno</summary>
    public decimal TotalVentas { get; set; }

    /// <summary>Total de ganancia del turno</summary>
    public decimal TotalGanancia { get; set; }

    /// <summary>Número de ventas</summary>
    public int NumeroVentas { get; set; }

    /// <summary>Ticket promedio</summary>
    public decimal TicketPromedio { get; set; }

    /// <summary>Desglose por forma de pago</summary>
    public DesglosePagosResponse? DesglosePagos { get; set; }
}

/// <summary>
/// Respuesta de ventas por departamento
/// </summary>
public class VentaPorDepartamentoResponse
{
    /// <summary>ID del departamento</summary>
    public int DepartamentoId { get; set; }

    /// <summary>Nombre del departamento</summary>
    public string Nombre { get; set; } = string.Empty;

    /// <summary>Total de ventas en el departamento</summary>
    public decimal TotalVentas { get; set; }

    /// <summary>Total de ganancia en el departamento</summary>
    public decimal TotalGanancia { get; set; }

    /// <summary>Porcentaje del total de ventas</summary>
    public double PorcentajeDelTotal { get; set; }
}

/// <summary>
/// Respuesta on-demand del dashboard de ventas
/// </summary>
public class DashboardVentasResponse
{
    /// <summary>Resumen de ventas del día</summary>
    public ResumenVentasResponse ResumenHoy { get; set; } = new();

    /// <summary>Resumen de utilidad del día</summary>
    public UtilidadResponse Utilidad { get; set; } = new();

    /// <summary>Top productos más vendidos</summary>
    public List<ProductoVendidoResponse> TopProductos { get; set; } = new();

    /// <summary>Tendencia semanal de ventas</summary>
    public TendenciaVentasResponse Tendencia { get; set; } = new();

    /// <summary>Ventas agrupadas por hora del día</summary>
    public List<VentaPorHoraResponse> VentasPorHora { get; set; } = new();

    /// <summary>Desglose de ventas por forma de pago</summary>
    public DesglosePagosResponse DesglosePagos { get; set; } = new();
}

/// <summary>
/// Respuesta de detalle de una venta completa
/// </summary>
public class VentaDetalleResponse
{
    public int Id { get; set; }
    public int Folio { get; set; }
    /// <summary>
    /// Nullable, so a sale may come back without a date.
    /// </summary>
    public DateTime? Fecha { get; set; }
    /// <summary>
    /// Before taxes, matching VentaBruta in UtilidadResponse. Subtotal, Impuestos and Total are
    /// independent fields with no relation enforced here.
    /// </summary>
    public decimal Subtotal { get; set; }
    public decimal Impuestos { get; set; }
    public decimal Total { get; set; }
    public decimal Ganancia { get; set; }
    /// <summary>
    /// Nullable, like Cajero: either may be absent for a sale.
    /// </summary>
    public string? FormaPago { get; set; }
    public string? Cajero { get; set; }
    /// <summary>
    /// Set on its own and not derived from Articulos in this class.
    /// </summary>
    public int NumeroArticulos { get; set; }

    /// <summary>
    /// Artículos vendidos en esta venta
    /// </summary>
    public List<VentaArticuloResponse> Articulos { get; set; } = new();
}

/// <summary>
/// Producto vendido en el ranking de más vendidos
/// </summary>
public class ProductoVendidoResponse
{
    /// <summary>
    /// Rank within the returned list.
    /// </summary>
    public int Posicion { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    /// <summary>
    /// Double, unlike the decimal money fields, so fractional quantities are possible.
    /// </summary>
    public double CantidadVendida { get; set; }
    public decimal TotalVentas { get; set; }
    public decimal TotalGanancia { get; set; }
    /// <summary>
    /// Nullable, so a product may have no department name.
    /// </summary>
    public string? Departamento { get; set; }
}

/// <summary>
/// Desglose de ventas por forma de pago
/// </summary>
public class DesglosePagosResponse
{
    /// <summary>
    /// One amount per payment form. Total is a separate field and nothing here adds the others into
    /// it.
    /// </summary>
    public decimal Efectivo { get; set; }
    public decimal Tarjeta { get; set; }
    public decimal Transferencia { get; set; }
    public decimal Vales { get; set; }
    public decimal Credito { get; set; }
    public decimal Cheque { get; set; }
    public decimal Total { get; set; }
}

/// <summary>
/// Artículo del detalle de una venta
/// </summary>
public class VentaArticuloResponse
{
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    /// <summary>
    /// Double quantity, like CantidadVendida, so it can hold fractional amounts.
    /// </summary>
    public double Cantidad { get; set; }
    public decimal PrecioUnitario { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// Profit for this line only. VentaDetalleResponse.Ganancia carries the sale-level figure
    /// separately.
    /// </summary>
    public decimal Ganancia { get; set; }
}
