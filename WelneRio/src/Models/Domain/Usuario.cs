namespace WelneRio.Models.Domain;

/// <summary>
/// Representa un usuario del punto de venta (tabla USUARIOS)
/// </summary>
public class Usuario
{
    /// <summary>
    /// This Id goes into the JWT sub claim and is looked up again when a token is validated.
    /// </summary>
    public int Id { get; set; }
    public string NombreCompleto { get; set; } = string.Empty;
    public string? Direccion { get; set; }
    public string? Telefono { get; set; }

    /// <summary>
    /// Nombre de usuario (login)
    /// </summary>
    public string NombreUsuario { get; set; } = string.Empty;

    /// <summary>
    /// Password cifrado con la sustitución de dígitos del punto de venta
    /// </summary>
    public string Clave { get; set; } = string.Empty;

    /// <summary>
    /// Permisos separados por comas
    /// </summary>
    public string? Permisos { get; set; }

    /// <summary>
    /// Not used by the login flow shown.
    /// </summary>
    public DateTime CreatedOn { get; set; }
    public string? Correo { get; set; }
    /// <summary>
    /// Nullable; AuthService never reads it.
    /// </summary>
    public int? EstaEnCajaId { get; set; }

    /// <summary>
    /// Fecha de eliminación (soft delete) - NULL si activo
    /// </summary>
    public DateTime? EliminadoEn { get; set; }
}
