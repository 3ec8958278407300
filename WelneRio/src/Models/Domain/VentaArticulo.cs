namespace WelneRio.Models.Domain;

/// <summary>
/// Representa un artículo/producto dentro de un ticket de venta
/// </summary>
public class VentaArticulo
{
    public int Id { get; set; }
    /// <summary>Código de barras del producto</summary>
    public string ProductoCodigo { get; set; } = string.Empty;
    public int TicketId { get; set; }
    /// <summary>
    /// No initializer, so this stays null until set.
    /// </summary>
    public string ProductoNombre { get; set; }
    /// <summary>
    /// Quantities are double while money is decimal; convert Cantidad before multiplying.
    /// </summary>
    public double Cantidad { get; set; }
    /// <summary>Ganancia del producto (Precio - Costo) * Cantidad</summary>
    public decimal Ganancia { get; set; }
    /// <summary>Departamento al que pertenece el producto</summary>
    public int? DepartamentoId { get; set; }
    /// <summary>Precio que se usó en la venta</summary>
    public decimal PrecioUsado { get; set; }
    /// <summary>Precio final del producto (puede incluir descuentos)</summary>
    public decimal PrecioFinal { get; set; }
    /// <summary>Total del artículo (PrecioFinal * Cantidad)</summary>
    public decimal TotalArticulo { get; set; }
    /// <summary>Porcentaje de descuento aplicado</summary>
    public double PorcentajeDescuento { get; set; }
    
    // Campos para control de devoluciones
    /// <summary>Cantidad ya devuelta de este producto (0 = nada devuelto)</summary>
    public double CantidadDevuelta { get; set; } = 0;
    /// <summary>True si el producto fue completamente devuelto</summary>
    public bool FueDevuelto { get; set; } = false;
}
