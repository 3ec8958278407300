/*
 * Plain data holder for one day's operation cut: the day, an optional register id, running sales
 * and profit totals, sales split by payment method, and the sale count.
 */
namespace WelneRio.Models.Domain;

/// <summary>
/// Representa un corte de operación diario
/// </summary>
public class CorteOperacion
{
    public int Id { get; set; }
    public DateTime Dia { get; set; }
    public int? CajaId { get; set; }
    public decimal AcumuladoVentas { get; set; }
    public decimal AcumuladoGanancia { get; set; }
    public decimal VentasEfectivo { get; set; }
    public decimal VentasTarjeta { get; set; }
    public decimal VentasVales { get; set; }
    public decimal VentasCredito { get; set; }
    public decimal VentasTransferencia { get; set; }
    public int NumeroVentas { get; set; }
}
