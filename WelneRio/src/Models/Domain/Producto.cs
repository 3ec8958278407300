namespace WelneRio.Models.Domain;

/// <summary>
/// Representa un producto en el catálogo de Eleventa (tabla ARTICULOS)
/// </summary>
public class Producto
{
    /// <summary>
    /// ID único del producto
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Código de barras del producto
    /// </summary>
    public string Codigo { get; set; } = string.Empty;

    /// <summary>
    /// Nombre o descripción del producto
    /// </summary>
    public string? Descripcion { get; set; }

    /// <summary>
    /// Costo de compra del producto
    /// </summary>
    public decimal Costo { get; set; }

    /// <summary>
    /// Precio de venta al público (menudeo)
    /// </summary>
    public decimal PrecioVenta { get; set; }

    /// <summary>
    /// ID del departamento al que pertenece
    /// </summary>
    public int? DepartamentoId { get; set; }

    /// <summary>
    /// ID del proveedor
    /// </summary>
    public int? ProveedorId { get; set; }

    /// <summary>
    /// Nombre del proveedor (para display)
    /// </summary>
    public string? ProveedorNombre { get; set; }

    /// <summary>
    /// ID de la unidad de medida
    /// </summary>
    public int? UnidadMedidaId { get; set; }

    /// <summary>
    /// Precio de mayoreo
    /// </summary>
    public decimal PrecioMayoreo { get; set; }

    /// <summary>
    /// Prioridad del producto
    /// </summary>
    public short Prioridad { get; set; }

    /// <summary>
    /// Inventario actual
    /// </summary>
    public double Inventario { get; set; }

    /// <summary>
    /// Inventario mínimo para alertas
    /// </summary>
    public double InventarioMinimo { get; set; }

    /// <summary>
    /// Inventario máximo sugerido
    /// </summary>
    public double InventarioMaximo { get; set; }

    /// <summary>
    /// Fecha de último movimiento de inventario
    /// </summary>
    public DateTime? ChecadoEn { get; set; }

    /// <summary>
    /// Porcentaje de ganancia
    /// </summary>
    public decimal PorcentajeGanancia { get; set; }

    /// <summary>
    /// Impuestos del producto
    /// </summary>
    public string? Impuestos { get; set; }

    /// <summary>
    /// Precio de venta anterior (para detectar cambios)
    /// </summary>
    public decimal PrecioVentaAnterior { get; set; }

    /// <summary>
    /// Costo anterior (para detectar cambios)
    /// </summary>
    public decimal CostoAnterior { get; set; }

    /// <summary>
    /// Precio de mayoreo anterior
    /// </summary>
    public decimal PrecioMayoreoAnterior { get; set; }

    /// <summary>
    /// ID de la medida
    /// </summary>
    public int? MedidaId { get; set; }

    /// <summary>
    /// Precio final calculado (incluye impuestos)
    /// </summary>
    public decimal PrecioFinal { get; set; }

    /// <summary>
    /// Precio de mayoreo final calculado
    /// </summary>
    public decimal PrecioMayoreoFinal { get; set; }

    /// <summary>
    /// Indica si el producto es un kit (combo de productos)
    /// </summary>
    public bool EsKit { get; set; }

    /// <summary>
    /// Indica si el producto controla inventario
    /// </summary>
    public bool UsaInventario { get; set; }

    /// <summary>
    /// Tipo de venta: 'G'=Granel, 'K'=Kit, 'Z'=Combo, 'U'=Unidad
    /// </summary>
    public string TipoVenta { get; set; } = string.Empty;

    /// <summary>
    /// Fecha de eliminación (soft delete) - NULL si activo
    /// </summary>
    public DateTime? EliminadoEn { get; set; }

    /// <summary>
    /// Indica si el producto está activo (no eliminado)
    /// </summary>
    public bool Activo => EliminadoEn == null;

    /// <summary>
    /// Existencia actual (alias para Inventario para mayor claridad)
    /// </summary>
    public decimal Existencia => (decimal)Inventario;
}
