namespace WelneRio.Models.DTOs.Response;

/// <summary>
/// Respuesta de login exitoso con token JWT
/// </summary>
public class LoginResponse
{
    /// <summary>
    /// Token JWT firmado. Incluir en header: Authorization: Bearer {token}
    /// </summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>
    /// ID del usuario autenticado
    /// </summary>
    public int UsuarioId { get; set; }

    /// <summary>
    /// Nombre de usuario (login)
    /// </summary>
    public string Usuario { get; set; } = string.Empty;

    /// <summary>
    /// Nombre completo del usuario
    /// </summary>
    public string NombreCompleto { get; set; } = string.Empty;

    /// <summary>
    /// Correo electrónico del usuario (puede ser null)
    /// </summary>
    public string? Correo { get; set; }

    /// <summary>
    /// Lista de permisos del usuario (ej: "inventario.agregar", "productos.crear", etc.)
    /// </summary>
    public List<string> Permisos { get; set; } = new();

    /// <summary>
    /// Fecha y hora de expiración del token
    /// </summary>
    public DateTime Expiracion { get; set; }
}

/// <summary>
/// Constantes de permisos de la aplicación
/// </summary>
public static class PermisosApp
{
    public const string InventarioAgregar = "inventario.agregar";
    public const string InventarioReportes = "inventario.reportes";
    public const string ProductosCrear = "productos.crear";
    /// <summary>
    /// The string value, not the constant name, is what gets stored and compared, so this constant
    /// carries "ventas.buscar".
    /// </summary>
    public const string ProductosBuscar = "ventas.buscar";
    public const string VentasHistorial = "ventas.historial";
    public const string CorteAcceso = "corte.acceso";

    /// <summary>
    /// Lists every constant above, one entry each. A new permission constant stays out of this
    /// array unless it is added here as well.
    /// </summary>
    public static readonly string[] PermisosRelevantes = new[]
    {
        InventarioAgregar,
        InventarioReportes,
        ProductosCrear,
        ProductosBuscar,
        VentasHistorial,
        CorteAcceso
    };
}
