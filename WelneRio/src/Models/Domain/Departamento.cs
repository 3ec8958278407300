namespace WelneRio.Models.Domain;

/// <summary>
/// Representa un departamento/categoría de productos
/// </summary>
public class Departamento
{
    public int Id { get; set; }
    public string Nombre { get; set; } = string.Empty;
    /// <summary>
    /// Activo has no initializer, so a new instance starts inactive.
    /// </summary>
    public bool Activo { get; set; }
}
