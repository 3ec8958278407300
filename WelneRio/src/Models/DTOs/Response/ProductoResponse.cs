namespace WelneRio.Models.DTOs.Response;

/// <summary>
/// Respuesta de producto
/// </summary>
public class ProductoResponse
{
    /// <summary>
    /// ID del producto
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Código de barras
    /// </summary>
    public string Codigo { get; set; } = string.Empty;

    /// <summary>
    /// Nombre/descripción del producto
    /// </summary>
    public string? Descripcion { get; set; }

    /// <summary>
    /// Precio de venta menudeo
    /// </summary>
    public decimal PrecioVenta { get; set; }

    /// <summary>
    /// Precio final menudeo (con impuestos)
    /// </summary>
    public decimal PrecioFinal { get; set; }

    /// <summary>
    /// Costo del producto
    /// </summary>
    public decimal Costo { get; set; }

    /// <summary>
    /// Inventario actual
    /// </summary>
    public double Inventario { get; set; }

    /// <summary>
    /// Inventario mínimo
    /// </summary>
    public double InventarioMinimo { get; set; }

    /// <summary>
    /// Inventario máximo
    /// </summary>
    public double InventarioMaximo { get; set; }

    /// <summary>
    /// Precio de mayoreo
    /// </summary>
    public decimal PrecioMayoreo { get; set; }

    /// <summary>
    /// ID del departamento
    /// </summary>
    public int? DepartamentoId { get; set; }

    /// <summary>
    /// ID del proveedor
    /// </summary>
    public int? ProveedorId { get; set; }

    /// <summary>
    /// Indica si el producto controla inventario
    /// </summary>
    public bool UsaInventario { get; set; }

    /// <summary>
    /// Indica si el producto está activo
    /// </summary>
    public bool Activo { get; set; }
}
