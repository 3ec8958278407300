/*
 * Plain data holder for a cash-register shift, with optional register and cashier ids and names,
 * opening cash, sales and profit totals, sales and refunds by payment method, and cash at closing.
 */
namespace WelneRio.Models.Domain;

/// <summary>
/// Representa un turno de caja
/// </summary>
public class Turno
{
    public int Id { get; set; }
    public int? CajaId { get; set; }
    public int? CajeroId { get; set; }
    /// <summary>
    /// Both times are nullable, so code reading a shift must handle a missing start or end.
    /// </summary>
    public DateTime? InicioEn { get; set; }
    public DateTime? TerminoEn { get; set; }
    public decimal DineroInicial { get; set; }
    public decimal AcumuladoVentas { get; set; }
    public decimal AcumuladoGanancia { get; set; }
    public decimal VentasEfectivo { get; set; }
    public decimal VentasTarjeta { get; set; }
    public decimal VentasVales { get; set; }
    public decimal VentasCredito { get; set; }
    public decimal VentasTransferencia { get; set; }
    public decimal VentasCheque { get; set; }
    public int NumeroVentas { get; set; }
    public decimal DevolucionesVentasEfectivo { get; set; }
    public decimal DevolucionesVentasTarjeta { get; set; }
    public decimal EfectivoAlCierre { get; set; }
    public string? NombreCajero { get; set; }
    public string? NombreCaja { get; set; }
}
