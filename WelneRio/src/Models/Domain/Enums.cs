/*
 * Numeric codes for count session states and inventory movement types.
 */
namespace WelneRio.Models.Domain;

public enum EstadoConteo
{
    Abierta = 0,
    Cerrada = 1,
    Aplicada = 2,
    Cancelada = 3
}

public enum TipoMovimiento
{
    Entrada = 1,
    Salida = 2,
    Ajuste = 3
}
