namespace WelneRio.Models.DTOs.Response;

/// <summary>
/// Respuesta de producto para reabastecimiento
/// </summary>
public class ProductoReabastoResponse
{
    /// <summary>ID del producto</summary>
    public int Id { get; set; }

    /// <summary>Código de barras</summary>
    public string Codigo { get; set; } = string.Empty;

    /// <summary>Nombre del producto</summary>
    public string? Descripcion { get; set; }

    /// <summary>Existencia actual del producto</summary>
    public double ExistenciaActual { get; set; }

    /// <summary>Inventario mínimo configurado</summary>
    public double InventarioMinimo { get; set; }

    /// <summary>Inventario máximo configurado</summary>
    public double InventarioMaximo { get; set; }

    /// <summary>Cantidad sugerida a reabastecer (Máximo - Actual)</summary>
    public double CantidadSugerida { get; set; }

    /// <summary>Costo unitario del producto</summary>
    public decimal CostoUnitario { get; set; }

    /// <summary>Costo total estimado (Cantidad * Costo)</summary>
    public decimal CostoTotal { get; set; }

    /// <summary>Faltante para llegar al máximo</summary>
    public double Faltante { get; set; }

    /// <summary>ID del proveedor</summary>
    public int? ProveedorId { get; set; }

    /// <summary>Nombre del proveedor principal</summary>
    public string? ProveedorNombre { get; set; }

    /// <summary>ID del departamento</summary>
    public int? DepartamentoId { get; set; }

    /// <summary>Consumo diario promedio base</summary>
    public double? ConsumoDiario { get; set; }

    /// <summary>Consumo diario base histórico (sin estacionalidad)</summary>
    public double? ConsumoDiarioBase { get; set; }

    /// <summary>Índice estacional aplicado (1.0 = normal)</summary>
    public double IndiceEstacional { get; set; } = 1.0;

    /// <summary>Días estimados hasta agotarse al ritmo actual</summary>
    public double? DiasStockRestante { get; set; }

    /// <summary>Días de cobertura sugerida por el motor</summary>
    public double? DiasCoberturaSugerida { get; set; }

    /// <summary>Clasificación de velocidad: rapido/medio/lento/sin_movimiento</summary>
    public string? Velocidad { get; set; }

    /// <summary>Mes de referencia del índice estacional aplicado</summary>
    public string? MesReferencia { get; set; }
}

/// <summary>
/// Respuesta de lista de productos a reabastecer
/// </summary>
public class ListaReabastoResponse
{
    /// <summary>Total de productos que necesitan reabastecimiento</summary>
    public int TotalProductos { get; set; }

    /// <summary>Costo total estimado de la lista</summary>
    public decimal CostoTotalEstimado { get; set; }

    /// <summary>Unidades totales sugeridas</summary>
    public double UnidadesTotales { get; set; }

    /// <summary>Lista de productos</summary>
    public List<ProductoReabastoResponse> Productos { get; set; } = new();
}

/// <summary>
/// Respuesta del reabasto inteligente
/// </summary>
public class ReabastoInteligenteResponse
{
    /// <summary>Total de productos a reabastecer</summary>
    public int TotalProductos { get; set; }

    /// <summary>Costo total estimado</summary>
    public decimal CostoTotalEstimado { get; set; }

    /// <summary>Unidades totales sugeridas</summary>
    public double UnidadesTotales { get; set; }

    /// <summary>Días de cobertura usados en el cálculo</summary>
    public int DiasCobertura { get; set; }

    /// <summary>Productos en estado crítico (stock negativo o cero)</summary>
    public int ProductosCriticos { get; set; }

    /// <summary>Productos en estado urgente (stock por debajo del mínimo)</summary>
    public int ProductosUrgentes { get; set; }

    /// <summary>Lista de productos con sugerencia</summary>
    public List<ProductoReabastoResponse> Productos { get; set; } = new();
}
