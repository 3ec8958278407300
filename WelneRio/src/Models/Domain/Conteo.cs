namespace WelneRio.Models.Domain;

/// <summary>
/// Representa una sesión de conteo físico de inventario
/// </summary>
public class SesionConteo
{
    /// <summary>
    /// ID único de la sesión
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Nombre de la sesión de conteo
    /// </summary>
    public string Nombre { get; set; } = string.Empty;

    /// <summary>
    /// Descripción de la sesión
    /// </summary>
    public string? Descripcion { get; set; }

    /// <summary>
    /// Departamento contado (opcional, null = todos)
    /// </summary>
    public int? DepartamentoId { get; set; }

    /// <summary>
    /// Nombre del departamento (para display)
    /// </summary>
    public string? DepartamentoNombre { get; set; }

    /// <summary>
    /// Fecha de creación de la sesión
    /// </summary>
    public DateTime FechaCreacion { get; set; }

    /// <summary>
    /// Fecha de cierre/aplicación de la sesión
    /// </summary>
    public DateTime? FechaCierre { get; set; }

    /// <summary>
    /// Estado de la sesión
    /// </summary>
    public EstadoConteo Estado { get; set; }

    /// <summary>
    /// Total de productos contados en la sesión
    /// </summary>
    public int TotalProductosContados { get; set; }

    /// <summary>
    /// Total de productos con diferencia
    /// </summary>
    public int TotalProductosConDiferencia { get; set; }

    /// <summary>
    /// Valor total de las diferencias (positivas + negativas)
    /// </summary>
    public decimal ValorDiferencia { get; set; }

    /// <summary>
    /// Items contados en esta sesión
    /// </summary>
    public List<ItemConteo> Items { get; set; } = new();
}

/// <summary>
/// Representa un item contado en una sesión
/// </summary>
public class ItemConteo
{
    /// <summary>
    /// ID único del item
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// ID de la sesión de conteo
    /// </summary>
    public int SesionId { get; set; }

    /// <summary>
    /// Código de barras del producto
    /// </summary>
    public string CodigoBarras { get; set; } = string.Empty;

    /// <summary>
    /// Nombre del producto (para display)
    /// </summary>
    public string NombreProducto { get; set; } = string.Empty;

    /// <summary>
    /// Cantidad contada físicamente
    /// </summary>
    public decimal CantidadFisica { get; set; }

    /// <summary>
    /// Cantidad en el sistema al momento del conteo
    /// </summary>
    public decimal CantidadSistema { get; set; }

    /// <summary>
    /// Diferencia (Física - Sistema)
    /// </summary>
    public decimal Diferencia => CantidadFisica - CantidadSistema;

    /// <summary>
    /// Costo unitario del producto
    /// </summary>
    public decimal CostoUnitario { get; set; }

    /// <summary>
    /// Valor de la diferencia
    /// </summary>
    public decimal ValorDiferencia => Diferencia * CostoUnitario;

    /// <summary>
    /// Fecha del conteo
    /// </summary>
    public DateTime FechaConteo { get; set; }

    /// <summary>
    /// Indica si la diferencia ya fue aplicada como ajuste
    /// </summary>
    public bool Aplicado { get; set; }
}

/// <summary>
/// Resumen de diferencias de un conteo
/// </summary>
public class ResumenDiferencias
{
    /// <summary>
    /// ID de la sesión
    /// </summary>
    public int SesionId { get; set; }

    /// <summary>
    /// Nombre de la sesión
    /// </summary>
    public string NombreSesion { get; set; } = string.Empty;

    /// <summary>
    /// Total de productos contados
    /// </summary>
    public int TotalProductosContados { get; set; }

    /// <summary>
    /// Productos con diferencia positiva (sobra mercancía)
    /// </summary>
    public int ProductosConDiferenciaPositiva { get; set; }

    /// <summary>
    /// Productos con diferencia negativa (falta mercancía)
    /// </summary>
    public int ProductosConDiferenciaNegativa { get; set; }

    /// <summary>
    /// Productos sin diferencia (coinciden)
    /// </summary>
    public int ProductosSinDiferencia { get; set; }

    /// <summary>
    /// Valor total de diferencias positivas
    /// </summary>
    public decimal ValorDiferenciaPositiva { get; set; }

    /// <summary>
    /// Valor total de diferencias negativas
    /// </summary>
    public decimal ValorDiferenciaNegativa { get; set; }

    /// <summary>
    /// Valor neto de diferencias (positivas + negativas)
    /// </summary>
    public decimal ValorDiferenciaTotal { get; set; }

    /// <summary>
    /// Detalle de items con diferencias
    /// </summary>
    public List<ItemConteo> Items { get; set; } = new();
}
