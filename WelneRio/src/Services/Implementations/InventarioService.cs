/*
 * Records product stock movements: receipts (entries), signed adjustments, and batches that mix
 * both. Each movement looks up the product by code, writes a header record (a receipt or an
 * adjustment) numbered with the next folio, and writes a history row linked to that header. It
 * then sets the product's new stock for warehouse 1, may replace the product cost with a weighted
 * average, and queues a product upsert for sync. The batch method sends each item to the entry or
 * adjustment path and tallies the outcomes. The single-movement methods catch their exceptions and
 * return them as error responses.
 */
using WelneRio.Data.Repositories;
using WelneRio.Models.Domain;
using WelneRio.Models.DTOs.Request;
using WelneRio.Models.DTOs.Response;
using WelneRio.Services.Interfaces;
using WelneRio.CloudAgent;

namespace WelneRio.Services.Implementations;

public class InventarioService : IInventarioService
{
    private readonly IProductoRepository _productoRepository;
    private readonly IInventarioRepository _inventarioRepository;
    /// <summary>
    /// Used only to queue a "producto"/"upsert" entry keyed by product code, after all repository
    /// writes of a movement have completed.
    /// </summary>
    private readonly SyncStateDb _syncQueue;
    private readonly ILogger<InventarioService> _logger;

    public InventarioService(
        IProductoRepository productoRepository,
        IInventarioRepository inventarioRepository,
        SyncStateDb syncQueue,
        ILogger<InventarioService> logger)
    {
        _productoRepository = productoRepository;
        _inventarioRepository = inventarioRepository;
        _syncQueue = syncQueue;
        _logger = logger;
    }

    /// <summary>
    /// Rejects unknown codes and products whose UsaInventario is false, but does not check the sign
    /// of Cantidad; the batch path enforces a positive entry quantity before calling here.
    /// </summary>
    public async Task<ApiResponse> ProcesarEntradaAsync(EntradaInventarioRequest request)
    {
        try
        {
            var producto = await _productoRepository.GetByCodigoAsync(request.Codigo);
            if (producto == null)
                return ApiResponse.Error($"Producto no encontrado: {request.Codigo}");

            if (!producto.UsaInventario)
                return ApiResponse.Error($"El producto {request.Codigo} no maneja inventario");

            var ahora = DateTime.Now;
            var inventarioAnterior = producto.Inventario;
            var nuevoInventario = inventarioAnterior + request.Cantidad;

            // Calcular costo promedio ponderado
            var costoUnitario = request.Costo ?? producto.Costo;
            // Example: stock 10 at cost 5, receiving 30 at cost 7 gives (50 + 210) / 40 = 6.5.
            // Without a request cost the entry is valued at the product cost, so the average
            // equals that cost whenever the resulting stock is positive.
            var costoDespues = CalcularCostoPromedioPonderado(inventarioAnterior, producto.Costo, request.Cantidad, costoUnitario);

            // 1. Crear recibo (comanda) de inventario
            var folio = await _inventarioRepository.GetSiguienteFolioReciboAsync();
            // Warehouse 1 is fixed here, in the history row and in the stock update, so all three
            // records refer to the same warehouse.
            var recibo = new InventarioRecibo
            {
                Folio = folio,
                RecibidoEn = ahora,
                AlmacenId = 1
            };
            // The receipt is created first because its returned id is stored on the history row as
            // ReciboInventarioId.
            var reciboId = await _inventarioRepository.CrearReciboAsync(recibo);

            // 2. Crear historial
            var historial = new InventarioHistorial
            {
                ProductoId = producto.Id,
                CuandoFue = ahora,
                CantidadAnterior = inventarioAnterior,
                Cantidad = request.Cantidad,
                Descripcion = $"Recepcion de inventario #{folio}",
                CostoUnitario = costoUnitario,
                CostoDespues = costoDespues,
                ReciboInventarioId = reciboId,
                AlmacenId = 1,
                VentaPorKit = false
            };
            // The history row keeps the previous quantity, the delta and the resulting cost, so
            // the stock before and after the movement can be rebuilt from it.
            await _inventarioRepository.CrearHistorialAsync(historial);

            // 3. Actualizar inventario del producto
            await _inventarioRepository.ActualizarInventarioProductoAsync(producto.Id, nuevoInventario, 1);

            // 4. Con costo informado, el costo del producto pasa al promedio ponderado
            if (request.Costo.HasValue)
                await _productoRepository.UpdatePreciosAsync(producto.Id, costoDespues, null, null);
            // Queued whether or not the cost changed, because the stock always changed at this
            // point.
            _syncQueue.Enqueue("producto", request.Codigo, "upsert");

            _logger.LogInformation("Recepción procesada: {Codigo}, Folio: {Folio}, Cantidad: {Cantidad}, Inventario: {InvAnterior} -> {NuevoInv}",
                request.Codigo, folio, request.Cantidad, inventarioAnterior, nuevoInventario);

            return ApiResponse.Ok($"Recepción #{folio} procesada. Inventario: {inventarioAnterior:F2} -> {nuevoInventario:F2}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al procesar entrada para: {Codigo}", request.Codigo);
            // The exception message is passed back in the response, and the batch method copies it
            // into the item detail.
            return ApiResponse.Error($"Error al procesar entrada: {ex.Message}");
        }
    }

    /// <summary>
    /// Cantidad is signed: positive adds stock, negative removes it. Unlike entries, this path does
    /// not check UsaInventario.
    /// </summary>
    public async Task<ApiResponse> ProcesarAjusteAsync(AjusteInventarioRequest request)
    {
        try
        {
            var producto = await _productoRepository.GetByCodigoAsync(request.Codigo);
            if (producto == null)
                return ApiResponse.Error($"Producto no encontrado: {request.Codigo}");

            var ahora = DateTime.Now;
            var inventarioAnterior = producto.Inventario;
            var nuevoInventario = inventarioAnterior + request.Cantidad; // Puede ser negativo

            // Validar que el ajuste no deje inventario negativo
            if (nuevoInventario < 0)
            {
                // Example: stock 3 with Cantidad -5 gives -2, so the call returns "No se puede
                // restar 5.00 unidades. Existencia actual: 3.00" before anything is written. A
                // result of exactly 0 is allowed.
                return ApiResponse.Error($"No se puede restar {Math.Abs(request.Cantidad):F2} unidades. Existencia actual: {inventarioAnterior:F2}");
            }

            // Costo para el historial (costo del producto)
            var costoUnitario = producto.Costo;
            // Para ajustes negativos, no se modifica el costo
            var costoDespues = costoUnitario;

            // Calcular costo promedio ponderado para ajustes positivos
            if (request.Cantidad > 0 && request.Costo.HasValue)
            {
                // Aquí se usa el costo del request como costo de esta partida (compra extra)
                costoDespues = CalcularCostoPromedioPonderado(inventarioAnterior, producto.Costo, request.Cantidad, request.Costo.Value);
            }

            // 1. Crear ajuste (comanda)
            var folio = await _inventarioRepository.GetSiguienteFolioAjusteAsync();
            // The adjustment and history rows record the product's current cost as the unit cost
            // even when the request supplies a cost. The request cost only affects CostoDespues
            // and the stored product cost.
            var ajuste = new InventarioAjuste
            {
                Folio = folio,
                CuandoFue = ahora,
                ProductoId = producto.Id,
                Cantidad = request.Cantidad,
                CostoUnitario = costoUnitario,
                Descripcion = producto.Descripcion ?? producto.Codigo,
                Motivo = $"Ajuste: {request.Motivo ?? "API"}"
            };
            var ajusteId = await _inventarioRepository.CrearAjusteAsync(ajuste);

            // 2. Crear historial
            var historial = new InventarioHistorial
            {
                ProductoId = producto.Id,
                CuandoFue = ahora,
                CantidadAnterior = inventarioAnterior,
                Cantidad = request.Cantidad,
                Descripcion = $"Ajuste: {request.Motivo ?? "API"}",
                CostoUnitario = costoUnitario,
                CostoDespues = costoDespues,
                AjusteId = ajusteId,
                AlmacenId = 1,
                VentaPorKit = false
            };
            await _inventarioRepository.CrearHistorialAsync(historial);

            // 3. Actualizar inventario del producto
            await _inventarioRepository.ActualizarInventarioProductoAsync(producto.Id, nuevoInventario, 1);

            // 4. Ajuste positivo con costo: el costo del producto pasa al promedio ponderado
            if (request.Cantidad > 0 && request.Costo.HasValue)
                await _productoRepository.UpdatePreciosAsync(producto.Id, costoDespues, null, null);
            _syncQueue.Enqueue("producto", request.Codigo, "upsert");

            _logger.LogInformation("Ajuste procesado: {Codigo}, Folio: {Folio}, Cantidad: {Cantidad}, Motivo: {Motivo}, Inventario: {InvAnterior} -> {NuevoInv}",
                request.Codigo, folio, request.Cantidad, request.Motivo, inventarioAnterior, nuevoInventario);

            return ApiResponse.Ok($"Ajuste #{folio} procesado. Inventario: {inventarioAnterior:F2} -> {nuevoInventario:F2}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al procesar ajuste para: {Codigo}", request.Codigo);
            return ApiResponse.Error($"Error al procesar ajuste: {ex.Message}");
        }
    }

    /// <summary>
    /// Items run one after another, and each succeeds or fails on its own, so earlier successes
    /// stay applied when a later item fails. TotalProcesados counts every item, including those
    /// rejected before processing.
    /// </summary>
    public async Task<ApiResponse<LoteResultResponse>> ProcesarLoteAsync(List<MovimientoLoteItemRequest> movimientos)
    {
        var resultado = new LoteResultResponse
        {
            TotalProcesados = movimientos.Count
        };

        foreach (var movimiento in movimientos)
        {
            try
            {
                // Only "ajuste" and "salida" go to the adjustment path, compared without regard to
                // case. A null type and any other value are handled as an entry.
                var tipo = (movimiento.TipoMovimiento ?? "entrada").ToLowerInvariant();
                ApiResponse respuestaIndividual;

                if (tipo == "ajuste" || tipo == "salida")
                {
                    var ajusteRequest = new AjusteInventarioRequest
                    {
                        Codigo = movimiento.Codigo,
                        Cantidad = tipo == "salida" ? -Math.Abs(movimiento.Cantidad) : movimiento.Cantidad, // Soporte para cantidad negativa
                        Costo = movimiento.Costo,
                        Motivo = movimiento.Motivo ?? (tipo == "salida" ? "Salida desde app" : "Ajuste desde app")
                    };

                    respuestaIndividual = await ProcesarAjusteAsync(ajusteRequest);
                }
                else
                {
                    // Zero and negative entry quantities are rejected here. The adjustment path
                    // below has no such check.
                    if (movimiento.Cantidad <= 0)
                    {
                        resultado.Fallidos++;
                        resultado.Detalles.Add(new LoteItemResult
                        {
                            Codigo = movimiento.Codigo,
                            Success = false,
                            Error = "La cantidad de entrada debe ser mayor a 0"
                        });
                        // Skips the shared result handling below, which would otherwise add a
                        // second detail and a second count for this item.
                        continue;
                    }

                    var entradaRequest = new EntradaInventarioRequest
                    {
                        Codigo = movimiento.Codigo,
                        Cantidad = movimiento.Cantidad,
                        Costo = movimiento.Costo,
                        Observaciones = movimiento.Observaciones
                    };

                    respuestaIndividual = await ProcesarEntradaAsync(entradaRequest);
                }

                // The message is kept only for failures, so a successful detail has a null Error.
                resultado.Detalles.Add(new LoteItemResult
                {
                    Codigo = movimiento.Codigo,
                    Success = respuestaIndividual.Success,
                    Error = respuestaIndividual.Success ? null : respuestaIndividual.Message
                });

                if (respuestaIndividual.Success)
                {
                    resultado.Exitosos++;
                }
                else
                {
                    resultado.Fallidos++;
                }
            }
            catch (Exception ex)
            {
                // The single-movement methods catch their own exceptions, so this mainly covers
                // failures while the item is being turned into a request.
                resultado.Fallidos++;
                resultado.Detalles.Add(new LoteItemResult
                {
                    Codigo = movimiento.Codigo,
                    Success = false,
                    Error = ex.Message
                });
            }
        }

        _logger.LogInformation("Lote procesado: Total={Total}, Exitosos={Exitosos}, Fallidos={Fallidos}",
            resultado.TotalProcesados, resultado.Exitosos, resultado.Fallidos);

        // An empty list has no failures, so it produces "Lote procesado exitosamente: 0
        // productos".
        var mensaje = resultado.Fallidos == 0
            ? $"Lote procesado exitosamente: {resultado.Exitosos} productos"
            : $"Lote procesado con errores: {resultado.Exitosos} exitosos, {resultado.Fallidos} fallidos";

        // The envelope is always Ok, even when some or all items failed. Callers must read
        // Fallidos and Detalles to see item outcomes.
        return ApiResponse<LoteResultResponse>.Ok(resultado, mensaje);
    }

    /// <summary>
    /// Calcula el costo promedio ponderado después de una compra de inventario
    /// Fórmula: ((Inventario Actual × Costo Anterior) + (Cantidad Recibida × Nuevo Costo)) / (Inventario Actual + Cantidad Recibida)
    /// </summary>
    private static decimal CalcularCostoPromedioPonderado(double stockActual, decimal costoActual, double cantidadEntrada, decimal costoEntrada)
    {
        // Guards the division below against a zero or negative total. For example, stock -5
        // receiving 3 gives -2, so the entry cost is returned.
        if (stockActual + cantidadEntrada <= 0)
            return costoEntrada; // Si no queda existencia positiva, usar el costo de la entrada

        // The double quantities are converted to decimal so the cost arithmetic stays in decimal.
        // A conversion overflow throws, and the caller's catch turns it into an error response.
        decimal totalDisponible = (decimal)stockActual * costoActual;  // Valor del inventario que ya tenías
        decimal totalNuevo = (decimal)cantidadEntrada * costoEntrada; // Valor de la mercancía de la compra
        decimal cantidadTotal = (decimal)(stockActual + cantidadEntrada); // Tu inventario + lo de la nueva compra

        // Example: 4 units at 10 plus 6 units at 15 gives (40 + 90) / 10 = 13. The result is not
        // rounded here.
        return (totalDisponible + totalNuevo) / cantidadTotal;
    }
}
