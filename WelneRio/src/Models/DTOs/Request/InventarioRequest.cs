using System.ComponentModel.DataAnnotations;

namespace WelneRio.Models.DTOs.Request;

/// <summary>
/// Request para entrada de inventario
/// </summary>
public class EntradaInventarioRequest
{
    /// <summary>
    /// Código de barras del producto
    /// </summary>
    [Required(ErrorMessage = "El código es requerido")]
    public string Codigo { get; set; } = string.Empty;

    /// <summary>
    /// Cantidad a ingresar
    /// </summary>
    [Required(ErrorMessage = "La cantidad es requerida")]
    [Range(0.001, double.MaxValue, ErrorMessage = "La cantidad debe ser mayor a 0")]
    public double Cantidad { get; set; }

    /// <summary>
    /// Costo unitario (opcional, actualiza costo del producto si se proporciona)
    /// </summary>
    public decimal? Costo { get; set; }

    /// <summary>
    /// Observaciones o notas sobre la entrada
    /// </summary>
    public string? Observaciones { get; set; }
}

/// <summary>
/// Request para lote de entradas de inventario
/// </summary>
public class LoteInventarioRequest
{
    /// <summary>
    /// Lista de movimientos de entrada
    /// </summary>
    [Required]
    [MinLength(1, ErrorMessage = "Debe incluir al menos un movimiento")]
    public List<EntradaInventarioRequest> Movimientos { get; set; } = new();
}

/// <summary>
/// Request para ajuste de inventario
/// </summary>
public class AjusteInventarioRequest
{
    /// <summary>
    /// Código de barras del producto
    /// </summary>
    [Required(ErrorMessage = "El código es requerido")]
    public string Codigo { get; set; } = string.Empty;

    /// <summary>
    /// Cantidad del ajuste
    /// </summary>
    [Required(ErrorMessage = "La cantidad es requerida")]
    public double Cantidad { get; set; }

    /// <summary>
    /// Razón del ajuste (requerido por trazabilidad)
    /// </summary>
    [Required(ErrorMessage = "El motivo es requerido")]
    public string Motivo { get; set; } = string.Empty;

    /// <summary>
    /// Costo unitario (opcional)
    /// </summary>
    public decimal? Costo { get; set; }
}

/// <summary>
/// Request para movimiento genérico de inventario (entrada o salida)
/// </summary>
public class MovimientoLoteItemRequest
{
    /// <summary>
    /// Código de barras del producto
    /// </summary>
    [Required(ErrorMessage = "El código es requerido")]
    public string Codigo { get; set; } = string.Empty;

    /// <summary>
    /// Tipo de movimiento: "entrada" o "salida"
    /// </summary>
    public string TipoMovimiento { get; set; } = "entrada";

    /// <summary>
    /// Cantidad del movimiento
    /// </summary>
    [Required(ErrorMessage = "La cantidad es requerida")]
    public double Cantidad { get; set; }

    /// <summary>
    /// Costo unitario (opcional, solo para entradas)
    /// </summary>
    public decimal? Costo { get; set; }

    /// <summary>
    /// Observaciones o notas sobre el movimiento
    /// </summary>
    public string? Observaciones { get; set; }

    /// <summary>
    /// Motivo del ajuste (para entradas y salidas)
    /// </summary>
    public string? Motivo { get; set; }
}
