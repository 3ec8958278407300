using System.ComponentModel.DataAnnotations;

namespace WelneRio.Models.DTOs.Request;

/// <summary>
/// Request de login con usuario y contraseña del punto de venta
/// </summary>
public class LoginRequest
{
    /// <summary>
    /// Nombre de usuario (login)
    /// </summary>
    [Required(ErrorMessage = "El usuario es requerido")]
    public string Usuario { get; set; } = string.Empty;

    /// <summary>
    /// Contraseña en texto plano
    /// </summary>
    [Required(ErrorMessage = "La contraseña es requerida")]
    public string Password { get; set; } = string.Empty;
}
