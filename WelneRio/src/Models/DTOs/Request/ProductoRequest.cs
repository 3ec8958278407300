using System.ComponentModel.DataAnnotations;

namespace WelneRio.Models.DTOs.Request;

/// <summary>
/// Request para crear un producto
/// </summary>
public class CrearProductoRequest
{
    /// <summary>
    /// Código de barras del producto (debe ser único)
    /// </summary>
    [Required(ErrorMessage = "El código es requerido")]
    [StringLength(50, ErrorMessage = "El código no puede exceder 50 caracteres")]
    public string Codigo { get; set; } = string.Empty;

    /// <summary>
    /// Nombre o descripción del producto
    /// </summary>
    [StringLength(200, ErrorMessage = "La descripción no puede exceder 200 caracteres")]
    public string? Descripcion { get; set; }

    /// <summary>
    /// Costo de compra del producto
    /// </summary>
    [Range(0, double.MaxValue, ErrorMessage = "El costo debe ser mayor o igual a 0")]
    public decimal Costo { get; set; }

    /// <summary>
    /// Precio de venta al público (menudeo)
    /// </summary>
    [Range(0, double.MaxValue, ErrorMessage = "El precio de venta debe ser mayor o igual a 0")]
    public decimal PrecioVenta { get; set; }

    /// <summary>
    /// ID del departamento al que pertenece (opcional)
    /// </summary>
    public int? DepartamentoId { get; set; }

    /// <summary>
    /// Inventario inicial del producto
    /// </summary>
    [Range(0, double.MaxValue, ErrorMessage = "El inventario inicial debe ser mayor o igual a 0")]
    public double InventarioInicial { get; set; } = 0;

    /// <summary>
    /// Inventario mínimo para alertas de reabastecimiento
    /// </summary>
    public double InventarioMinimo { get; set; } = 0;

    /// <summary>
    /// Inventario máximo sugerido para el producto
    /// </summary>
    public double InventarioMaximo { get; set; } = 0;

    /// <summary>
    /// Indica si el producto controla inventario
    /// </summary>
    public bool UsaInventario { get; set; } = true;

    /// <summary>
    /// Tipo de venta: 'G'=Granel, 'K'=Kit, 'Z'=Combo, 'U'=Unidad
    /// </summary>
    public string TipoVenta { get; set; } = "U";
}

/// <summary>
/// Request para actualizar un producto
/// </summary>
public class ActualizarProductoRequest
{
    /// <summary>
    /// Nombre o descripción del producto
    /// </summary>
    [StringLength(200, ErrorMessage = "La descripción no puede exceder 200 caracteres")]
    public string? Descripcion { get; set; }

    /// <summary>
    /// Costo de compra del producto
    /// </summary>
    [Range(0, double.MaxValue, ErrorMessage = "El costo debe ser mayor o igual a 0")]
    public decimal? Costo { get; set; }

    /// <summary>
    /// Precio de venta al público (menudeo)
    /// </summary>
    [Range(0, double.MaxValue, ErrorMessage = "El precio de venta debe ser mayor o igual a 0")]
    public decimal? PrecioVenta { get; set; }
}
