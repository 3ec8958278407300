namespace WelneRio.Models.Domain;

/// <summary>
/// Representa una venta/ticket (mapea a tabla VENTAS)
/// </summary>
public class Venta
{
    /// <summary>
    /// ID único de la venta
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Folio o número de ticket
    /// </summary>
    public int Folio { get; set; }

    /// <summary>
    /// ID de la caja donde se realizó la venta
    /// </summary>
    public int? CajaId { get; set; }

    /// <summary>
    /// ID del cajero que realizó la venta
    /// </summary>
    public int? CajeroId { get; set; }

    /// <summary>
    /// Nombre del cajero (desnormalizado - cajero puede eliminarse)
    /// </summary>
    public string? NombreCajero { get; set; }

    /// <summary>
    /// Fecha de creación del ticket
    /// </summary>
    public DateTime? CreadoEn { get; set; }

    /// <summary>
    /// Fecha de venta efectiva
    /// </summary>
    public DateTime? VendidoEn { get; set; }

    /// <summary>
    /// Fecha de pago
    /// </summary>
    public DateTime? PagadoEn { get; set; }

    /// <summary>
    /// Subtotal sin impuestos (NOT NULL)
    /// </summary>
    public decimal Subtotal { get; set; }

    /// <summary>
    /// Monto de impuestos (NOT NULL)
    /// </summary>
    public decimal Impuestos { get; set; }

    /// <summary>
    /// Total de la venta (NOT NULL)
    /// </summary>
    public decimal Total { get; set; }

    /// <summary>
    /// Ganancia calculada de la venta
    /// </summary>
    public decimal Ganancia { get; set; }

    /// <summary>
    /// Número de artículos en la venta
    /// </summary>
    public int NumeroArticulos { get; set; }

    /// <summary>
    /// Forma de pago: E=Efectivo, T=Tarjeta, C=Crédito, V=Vales
    /// </summary>
    public string? FormaPago { get; set; }

    /// <summary>
    /// ID del turno activo
    /// </summary>
    public int? TurnoId { get; set; }

    /// <summary>
    /// ID de operación
    /// </summary>
    public int? OperacionId { get; set; }

    /// <summary>
    /// Indica si está cancelado
    /// </summary>
    public bool EstaCancelado { get; set; }

    /// <summary>
    /// Indica si está activo (no eliminado)
    /// </summary>
    public bool Activo { get; set; }

    /// <summary>
    /// ID del cliente asociado a la venta (opcional)
    /// </summary>
    public int? ClienteId { get; set; }
}
