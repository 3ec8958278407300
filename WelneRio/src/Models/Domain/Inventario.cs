namespace WelneRio.Models.Domain;

/// <summary>
/// Representa un registro del historial de inventario
/// </summary>
public class InventarioHistorial
{
    /// <summary>
    /// ID único del registro
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// ID del producto/artículo
    /// </summary>
    public int ProductoId { get; set; }

    /// <summary>
    /// ID del almacén. Default = 1
    /// </summary>
    public int AlmacenId { get; set; } = 1;

    /// <summary>
    /// Fecha y hora del movimiento
    /// </summary>
    public DateTime CuandoFue { get; set; }

    /// <summary>
    /// Cantidad antes del movimiento
    /// </summary>
    public double CantidadAnterior { get; set; }

    /// <summary>
    /// Cantidad del movimiento (positivo = entrada, negativo = salida)
    /// </summary>
    public double Cantidad { get; set; }

    /// <summary>
    /// Descripción del movimiento (ej: "Venta POS", "Entrada Recibo", "Ajuste")
    /// </summary>
    public string? Descripcion { get; set; }

    /// <summary>
    /// Costo unitario del movimiento
    /// </summary>
    public decimal CostoUnitario { get; set; }

    /// <summary>
    /// Costo promedio después del movimiento
    /// </summary>
    public decimal CostoDespues { get; set; }

    /// <summary>
    /// ID del ajuste relacionado (si fue un ajuste manual)
    /// </summary>
    public int? AjusteId { get; set; }

    /// <summary>
    /// ID del recibo de inventario relacionado (si fue entrada)
    /// </summary>
    public int? ReciboInventarioId { get; set; }

    /// <summary>
    /// ID de la venta relacionada (si fue salida por venta)
    /// </summary>
    public int? VentaId { get; set; }

    /// <summary>
    /// ID de la transferencia relacionada (si fue movimiento entre sucursales)
    /// </summary>
    public int? TransferenciaId { get; set; }

    /// <summary>
    /// ID de la caja donde se realizó el movimiento
    /// </summary>
    public int? CajaId { get; set; }

    /// <summary>
    /// ID del usuario que realizó el movimiento
    /// </summary>
    public int? UsuarioId { get; set; }

    /// <summary>
    /// Indica si la venta fue por kit
    /// </summary>
    public bool VentaPorKit { get; set; }
}

/// <summary>
/// Representa un recibo de inventario (entrada de mercancía)
/// </summary>
public class InventarioRecibo
{
    /// <summary>
    /// ID único del recibo
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// ID del almacén. Default = 1
    /// </summary>
    public int AlmacenId { get; set; } = 1;

    /// <summary>
    /// Folio del recibo
    /// </summary>
    public int Folio { get; set; }

    /// <summary>
    /// Fecha y hora de recepción
    /// </summary>
    public DateTime RecibidoEn { get; set; }

    /// <summary>
    /// ID de la orden de compra relacionada (opcional)
    /// </summary>
    public int? OrdenDeCompraId { get; set; }

    /// <summary>
    /// ID de la caja donde se recibió
    /// </summary>
    public int? CajaId { get; set; }

    /// <summary>
    /// ID del usuario que recibió
    /// </summary>
    public int? UsuarioId { get; set; }
}

/// <summary>
/// Representa un ajuste manual de inventario
/// </summary>
public class InventarioAjuste
{
    /// <summary>
    /// ID único del ajuste
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Folio del ajuste
    /// </summary>
    public int Folio { get; set; }

    /// <summary>
    /// Fecha y hora del ajuste
    /// </summary>
    public DateTime CuandoFue { get; set; }

    /// <summary>
    /// ID del producto/artículo ajustado
    /// </summary>
    public int ProductoId { get; set; }

    /// <summary>
    /// Cantidad del ajuste
    /// </summary>
    public double Cantidad { get; set; }

    /// <summary>
    /// Descripción del ajuste
    /// </summary>
    public string Descripcion { get; set; } = string.Empty;

    /// <summary>
    /// Motivo del ajuste
    /// </summary>
    public string Motivo { get; set; } = string.Empty;

    /// <summary>
    /// Costo unitario del ajuste
    /// </summary>
    public decimal CostoUnitario { get; set; }

    /// <summary>
    /// ID de la caja donde se realizó
    /// </summary>
    public int? CajaId { get; set; }

    /// <summary>
    /// ID del usuario que realizó el ajuste
    /// </summary>
    public int? UsuarioId { get; set; }

    /// <summary>
    /// ID del almacén
    /// </summary>
    public int? AlmacenId { get; set; }
}

/// <summary>
/// Representa un movimiento de inventario con información completa
/// </summary>
public class MovimientoInventario
{
    /// <summary>
    /// ID único del movimiento
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// ID del producto (artículo)
    /// </summary>
    public int ArticuloId { get; set; }

    /// <summary>
    /// Código de barras del producto (para display)
    /// </summary>
    public string CodigoBarras { get; set; } = string.Empty;

    /// <summary>
    /// Tipo de movimiento
    /// </summary>
    public TipoMovimiento Tipo { get; set; }

    /// <summary>
    /// Cantidad del movimiento (positivo para entradas, negativo para salidas)
    /// </summary>
    public decimal Cantidad { get; set; }

    /// <summary>
    /// Costo unitario del movimiento
    /// </summary>
    public decimal? Costo { get; set; }

    /// <summary>
    /// Costo promedio después del movimiento
    /// </summary>
    public decimal? CostoPromedio { get; set; }

    /// <summary>
    /// Existencia antes del movimiento
    /// </summary>
    public decimal ExistenciaAnterior { get; set; }

    /// <summary>
    /// Existencia después del movimiento
    /// </summary>
    public decimal ExistenciaNueva { get; set; }

    /// <summary>
    /// Fecha y hora del movimiento
    /// </summary>
    public DateTime FechaMovimiento { get; set; }

    /// <summary>
    /// Observaciones o notas del movimiento
    /// </summary>
    public string? Observaciones { get; set; }

    /// <summary>
    /// Usuario que realizó el movimiento
    /// </summary>
    public string? Usuario { get; set; }
}
