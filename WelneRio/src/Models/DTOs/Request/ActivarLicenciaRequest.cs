using System.ComponentModel.DataAnnotations;

namespace WelneRio.Models.DTOs.Request;

/// <summary>
/// Request para activar licencia
/// </summary>
public class ActivarLicenciaRequest
{
    /// <summary>
    /// Código de activación
    /// </summary>
    [Required]
    [StringLength(30, MinimumLength = 16)]
    public string Codigo { get; set; } = "";
}
