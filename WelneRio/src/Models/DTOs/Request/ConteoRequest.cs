using System.ComponentModel.DataAnnotations;

namespace WelneRio.Models.DTOs.Request;

/// <summary>
/// Request para registrar un item en el conteo
/// </summary>
public class RegistrarItemConteoRequest
{
    /// <summary>
    /// Código de barras del producto
    /// </summary>
    [Required(ErrorMessage = "El código de barras es requerido")]
    public string CodigoBarras { get; set; } = string.Empty;

    /// <summary>
    /// Cantidad contada físicamente
    /// </summary>
    [Required(ErrorMessage = "La cantidad física es requerida")]
    [Range(0, double.MaxValue, ErrorMessage = "La cantidad debe ser mayor o igual a 0")]
    public decimal CantidadFisica { get; set; }
}

/// <summary>
/// Request para registrar múltiples items en el conteo
/// </summary>
public class RegistrarItemsConteoRequest
{
    /// <summary>
    /// Lista de items a registrar
    /// </summary>
    [Required(ErrorMessage = "Los items son requeridos")]
    [MinLength(1, ErrorMessage = "Debe incluir al menos un item")]
    public List<RegistrarItemConteoRequest> Items { get; set; } = new();
}

/// <summary>
/// Request para aplicar ajustes de conteo
/// </summary>
public class AplicarConteoRequest
{
    /// <summary>
    /// IDs de items a aplicar (null = todos los items pendientes)
    /// </summary>
    public List<int>? ItemIds { get; set; }

    /// <summary>
    /// Si es true, finaliza la sesión después de aplicar todos los items
    /// </summary>
    public bool AplicarTodo { get; set; } = true;

    /// <summary>
    /// Razón o motivo del ajuste
    /// </summary>
    [StringLength(255)]
    public string Motivo { get; set; } = "Ajuste por conteo físico";
}

/// <summary>
/// Request para crear una sesión de conteo
/// </summary>
public class CrearSesionConteoRequest
{
    /// <summary>
    /// Nombre de la sesión de conteo
    /// </summary>
    [Required(ErrorMessage = "El nombre es requerido")]
    public string Nombre { get; set; } = string.Empty;

    /// <summary>
    /// Descripción de la sesión
    /// </summary>
    public string? Descripcion { get; set; }

    /// <summary>
    /// Departamento a contar (opcional, null = todos)
    /// </summary>
    public int? DepartamentoId { get; set; }
}
