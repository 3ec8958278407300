namespace WelneRio.Models.DTOs.Response;

/// <summary>
/// Respuesta de item de conteo
/// </summary>
public class ItemConteoResponse
{
    /// <summary>
    /// ID del item
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Código de barras del producto
    /// </summary>
    public string CodigoBarras { get; set; } = string.Empty;

    /// <summary>
    /// Nombre del producto
    /// </summary>
    public string NombreProducto { get; set; } = string.Empty;

    /// <summary>
    /// Cantidad contada físicamente
    /// </summary>
    public decimal CantidadFisica { get; set; }

    /// <summary>
    /// Cantidad en el sistema al momento del conteo
    /// </summary>
    public decimal CantidadSistema { get; set; }

    /// <summary>
    /// Diferencia (física - sistema)
    /// </summary>
    public decimal Diferencia { get; set; }

    /// <summary>
    /// Costo unitario del producto
    /// </summary>
    public decimal CostoUnitario { get; set; }

    /// <summary>
    /// Valor de la diferencia
    /// </summary>
    public decimal ValorDiferencia { get; set; }

    /// <summary>
    /// Fecha del conteo
    /// </summary>
    public DateTime FechaConteo { get; set; }

    /// <summary>
    /// Indica si la diferencia ya fue aplicada
    /// </summary>
    public bool Aplicado { get; set; }
}

/// <summary>
/// Respuesta de reporte de diferencias de un conteo
/// </summary>
public class DiferenciasConteoResponse
{
    /// <summary>
    /// ID de la sesión
    /// </summary>
    public int SesionId { get; set; }

    /// <summary>
    /// Nombre de la sesión
    /// </summary>
    public string NombreSesion { get; set; } = string.Empty;

    /// <summary>
    /// Estado de la sesión
    /// </summary>
    public string Estado { get; set; } = string.Empty;

    /// <summary>
    /// Total de productos contados
    /// </summary>
    public int TotalProductosContados { get; set; }

    /// <summary>
    /// Productos con diferencia positiva (sobra mercancía)
    /// </summary>
    public int ProductosConDiferenciaPositiva { get; set; }

    /// <summary>
    /// Productos con diferencia negativa (falta mercancía)
    /// </summary>
    public int ProductosConDiferenciaNegativa { get; set; }

    /// <summary>
    /// Productos sin diferencia (coinciden)
    /// </summary>
    public int ProductosSinDiferencia { get; set; }

    /// <summary>
    /// Valor total de diferencias positivas
    /// </summary>
    public decimal ValorDiferenciaPositiva { get; set; }

    /// <summary>
    /// Valor total de diferencias negativas
    /// </summary>
    public decimal ValorDiferenciaNegativa { get; set; }

    /// <summary>
    /// Valor neto de diferencias (positivas + negativas)
    /// </summary>
    public decimal ValorDiferenciaTotal { get; set; }

    /// <summary>
    /// Detalle de items con diferencias
    /// </summary>
    public List<ItemConteoResponse> Items { get; set; } = new();
}

/// <summary>
/// Respuesta de listado de sesiones de conteo
/// </summary>
public class ListaSesionesResponse
{
    /// <summary>
    /// Total de sesiones encontradas
    /// </summary>
    public int Total { get; set; }

    /// <summary>
    /// Listado de sesiones
    /// </summary>
    public List<SesionConteoResponse> Sesiones { get; set; } = new();
}

/// <summary>
/// Respuesta de la aplicación de diferencias de un conteo
/// </summary>
public class AplicarConteoResponse
{
    /// <summary>
    /// ID de la sesión
    /// </summary>
    public int SesionId { get; set; }

    /// <summary>
    /// Productos ajustados correctamente
    /// </summary>
    public int ProductosAjustados { get; set; }

    /// <summary>
    /// Productos cuyo ajuste falló
    /// </summary>
    public int ProductosFallidos { get; set; }

    /// <summary>
    /// Valor total ajustado
    /// </summary>
    public decimal ValorAjustado { get; set; }

    /// <summary>
    /// Errores por producto
    /// </summary>
    public List<string> Errores { get; set; } = new();
}
