namespace WelneRio.Data.Repositories;

/// <summary>
/// DTO para historial con información de producto
/// </summary>
public class HistorialConProducto
{
    public int Id { get; set; }
    public string CodigoBarras { get; set; } = "";
    public string? Descripcion { get; set; }
    public DateTime Fecha { get; set; }
    public double Cantidad { get; set; }
    /// <summary>
    /// Tipo starts as "Entrada" unless the caller sets it.
    /// </summary>
    public string Tipo { get; set; } = "Entrada";
}
