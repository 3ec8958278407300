namespace WelneRio.Models.Domain;

/// <summary>
/// Representa las ventas acumuladas por departamento
/// </summary>
public class VentaPorDepartamento
{
    public int Id { get; set; }
    public int DepartamentoId { get; set; }
    /// <summary>
    /// No initializer, so this is null until set.
    /// </summary>
    public string NombreDepartamento { get; set; }
    /// <summary>Total de ventas del departamento en el día</summary>
    public decimal AcumuladoVentas { get; set; }
    /// <summary>Total de ganancias del departamento en el día</summary>
    public decimal AcumuladoGanancias { get; set; }
    /// <summary>ID del turno al que pertenece este registro</summary>
    public int? TurnoId { get; set; }
}
