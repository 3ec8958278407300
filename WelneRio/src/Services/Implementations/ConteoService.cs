/*
 * Manages physical inventory count sessions. A session is created, barcode counts are recorded
 * into it while it is open, its differences against system stock are reviewed, and then it is
 * closed, applied to inventory or cancelled. Most methods load the session through the count
 * repository, check its Estado, change it and save it back. Product data and stock figures come
 * from the product repository, and each applied difference goes to the inventory service as an
 * adjustment. Not-found and wrong-state cases come back as ApiResponse errors rather than
 * exceptions.
 */
using WelneRio.Data.Repositories;
using WelneRio.Models.Domain;
using WelneRio.Models.DTOs.Request;
using WelneRio.Models.DTOs.Response;
using WelneRio.Services.Interfaces;

namespace WelneRio.Services.Implementations;

/// <summary>
/// Servicio de conteo físico de inventario
/// </summary>
public class ConteoService : IConteoService
{
    private readonly IConteoRepository _conteoRepository;
    private readonly IProductoRepository _productoRepository;
    /// <summary>
    /// Used only by AplicarDiferenciasAsync, to post each pending difference as an inventory
    /// adjustment.
    /// </summary>
    private readonly IInventarioService _inventarioService;
    private readonly ILogger<ConteoService> _logger;

    public ConteoService(
        IConteoRepository conteoRepository,
        IProductoRepository productoRepository,
        IInventarioService inventarioService,
        ILogger<ConteoService> logger)
    {
        _conteoRepository = conteoRepository;
        _productoRepository = productoRepository;
        _inventarioService = inventarioService;
        _logger = logger;
    }

    /// <summary>
    /// Obtiene todas las sesiones de conteo
    /// </summary>
    public async Task<ApiResponse<ListaSesionesResponse>> GetSesionesAsync()
    {
        var sesiones = await _conteoRepository.GetAllSesionesAsync();

        // Total is the number of sessions the repository returned, and it matches the length of
        // the mapped list since no paging happens here.
        return ApiResponse<ListaSesionesResponse>.Ok(new ListaSesionesResponse
        {
            Sesiones = sesiones.Select(MapToResponse).ToList(),
            Total = sesiones.Count
        });
    }

    /// <summary>
    /// Obtiene una sesión de conteo por ID
    /// </summary>
    public async Task<ApiResponse<SesionConteoResponse>> GetSesionAsync(int id)
    {
        var sesion = await _conteoRepository.GetSesionByIdAsync(id);

        if (sesion == null)
        {
            return ApiResponse<SesionConteoResponse>.Error("Sesión de conteo no encontrada");
        }

        return ApiResponse<SesionConteoResponse>.Ok(MapToResponse(sesion));
    }

    /// <summary>
    /// Crea una nueva sesión de conteo
    /// </summary>
    public async Task<ApiResponse<SesionConteoResponse>> CrearSesionAsync(CrearSesionConteoRequest request)
    {
        var sesion = new SesionConteo
        {
            Nombre = request.Nombre,
            Descripcion = request.Descripcion,
            DepartamentoId = request.DepartamentoId
        };

        // Obtener nombre del departamento si aplica
        if (request.DepartamentoId.HasValue)
        {
            // The name is built from the id alone, so DepartamentoId 3 gives "Departamento 3"; no
            // department lookup takes place.
            sesion.DepartamentoNombre = $"Departamento {request.DepartamentoId}";
        }

        // The returned instance is used from here on, so values filled in by the repository reach
        // both the log and the response.
        var creada = await _conteoRepository.CreateSesionAsync(sesion);

        _logger.LogInformation("Sesión de conteo creada: {Id} - {Nombre}", creada.Id, creada.Nombre);

        return ApiResponse<SesionConteoResponse>.Ok(MapToResponse(creada), "Sesión de conteo creada");
    }

    /// <summary>
    /// Registra un item de conteo
    /// </summary>
    public async Task<ApiResponse<ItemConteoResponse>> RegistrarItemAsync(int sesionId, RegistrarItemConteoRequest request)
    {
        var sesion = await _conteoRepository.GetSesionByIdAsync(sesionId);

        if (sesion == null)
        {
            return ApiResponse<ItemConteoResponse>.Error("Sesión de conteo no encontrada");
        }

        // Only Abierta sessions accept counts; Cerrada, Aplicada and Cancelada sessions all get
        // this error.
        if (sesion.Estado != EstadoConteo.Abierta)
        {
            return ApiResponse<ItemConteoResponse>.Error("La sesión de conteo no está abierta");
        }

        // Buscar producto
        var producto = await _productoRepository.GetByCodigoAsync(request.CodigoBarras);

        if (producto == null)
        {
            return ApiResponse<ItemConteoResponse>.Error($"Producto con código {request.CodigoBarras} no encontrado");
        }

        // Obtener existencia actual del sistema
        var existenciaReal = await _productoRepository.GetExistenciaRealAsync(producto.Id, 1);

        // Verificar si ya existe el item
        var itemExistente = await _conteoRepository.GetItemByCodigoAsync(sesionId, request.CodigoBarras);

        ItemConteo item;
        // Recounting a barcode that is already in the session overwrites its physical quantity
        // instead of adding to it. Counts of 5 and then 3 leave CantidadFisica at 3. The system
        // quantity and cost are refreshed at the same time.
        if (itemExistente != null)
        {
            // Actualizar cantidad
            itemExistente.CantidadFisica = request.CantidadFisica;
            itemExistente.CantidadSistema = (decimal)existenciaReal;
            itemExistente.CostoUnitario = producto.Costo;
            itemExistente.FechaConteo = DateTime.Now;
            // AplicarDiferenciasAsync selects only items with Aplicado false, so clearing the flag
            // makes the recounted item eligible for adjustment again.
            itemExistente.Aplicado = false; // La nueva diferencia está por aplicar
            item = await _conteoRepository.UpdateItemAsync(sesionId, itemExistente);
        }
        else
        {
            // Crear nuevo item
            item = new ItemConteo
            {
                CodigoBarras = request.CodigoBarras,
                NombreProducto = producto.Descripcion,
                CantidadFisica = request.CantidadFisica,
                CantidadSistema = (decimal)existenciaReal,
                CostoUnitario = producto.Costo
            };
            // The repository's return value replaces the local item, so the response shows what
            // was stored.
            item = await _conteoRepository.AddItemAsync(sesionId, item);
        }

        return ApiResponse<ItemConteoResponse>.Ok(MapItemToResponse(item), "Item registrado");
    }

    /// <summary>
    /// Registra múltiples items de conteo
    /// </summary>
    public async Task<ApiResponse<List<ItemConteoResponse>>> RegistrarItemsAsync(int sesionId, RegistrarItemsConteoRequest request)
    {
        var resultados = new List<ItemConteoResponse>();
        var errores = new List<string>();

        // Items are processed one at a time through RegistrarItemAsync, so the session is reloaded
        // and its state is checked for each item. A failing item does not stop the items after it,
        // and if the session is missing or not open, every item fails with the same message.
        foreach (var itemRequest in request.Items)
        {
            var resultado = await RegistrarItemAsync(sesionId, itemRequest);

            if (resultado.Success && resultado.Data != null)
            {
                resultados.Add(resultado.Data);
            }
            else
            {
                errores.Add($"{itemRequest.CodigoBarras}: {resultado.Message}");
            }
        }

        // Partial failure still returns Ok. Data holds only the successful items, and the errors
        // appear in the message. For example, three items with one unknown code give "Registrados
        // 2 items. Errores: " followed by that code and its not-found message. An empty Items list
        // returns Ok with 0.
        if (errores.Any())
        {
            return ApiResponse<List<ItemConteoResponse>>.Ok(
                resultados,
                $"Registrados {resultados.Count} items. Errores: {string.Join(", ", errores)}");
        }

        return ApiResponse<List<ItemConteoResponse>>.Ok(resultados, $"Registrados {resultados.Count} items");
    }

    /// <summary>
    /// Obtiene las diferencias de una sesión
    /// </summary>
    public async Task<ApiResponse<DiferenciasConteoResponse>> GetDiferenciasAsync(int sesionId)
    {
        var sesion = await _conteoRepository.GetSesionByIdAsync(sesionId);

        if (sesion == null)
        {
            return ApiResponse<DiferenciasConteoResponse>.Error("Sesión de conteo no encontrada");
        }

        // Refrescar existencias del sistema para cada item (una consulta para todos), solo con la sesión abierta:
        // una sesión cerrada o aplicada conserva las diferencias que registró
        if (sesion.Estado == EstadoConteo.Abierta)
        {
            // Items with empty codes, or with codes missing from the returned dictionary, keep the
            // quantity and cost they already had.
            var codigos = sesion.Items.Select(i => i.CodigoBarras).Where(c => !string.IsNullOrEmpty(c));
            var productosConExistencia = await _productoRepository.GetProductosConExistenciaBatchAsync(codigos);

            foreach (var item in sesion.Items)
            {
                if (productosConExistencia.TryGetValue(item.CodigoBarras, out var info))
                {
                    item.CantidadSistema = (decimal)info.ExistenciaReal;
                    item.CostoUnitario = info.Producto.Costo;
                }
            }

            // Guardar cambios en conteos.json
            await _conteoRepository.UpdateSesionAsync(sesion);
        }

        // The sign of Diferencia splits the items into three disjoint groups, so the three counts
        // add up to TotalProductosContados.
        var itemsConDiferencia = sesion.Items.Where(i => i.Diferencia > 0).ToList();
        var itemsConFaltante = sesion.Items.Where(i => i.Diferencia < 0).ToList();
        var itemsSinDiferencia = sesion.Items.Where(i => i.Diferencia == 0).ToList();

        return ApiResponse<DiferenciasConteoResponse>.Ok(new DiferenciasConteoResponse
        {
            SesionId = sesion.Id,
            NombreSesion = sesion.Nombre,
            Estado = sesion.Estado.ToString(),
            TotalProductosContados = sesion.Items.Count,
            ProductosConDiferenciaPositiva = itemsConDiferencia.Count,
            ProductosConDiferenciaNegativa = itemsConFaltante.Count,
            ProductosSinDiferencia = itemsSinDiferencia.Count,
            ValorDiferenciaPositiva = itemsConDiferencia.Sum(i => i.ValorDiferencia),
            ValorDiferenciaNegativa = itemsConFaltante.Sum(i => i.ValorDiferencia),
            ValorDiferenciaTotal = sesion.Items.Sum(i => i.ValorDiferencia),
            Items = sesion.Items.OrderBy(i => i.Diferencia).Select(MapItemToResponse).ToList()
        });
    }

    /// <summary>
    /// Cierra una sesión de conteo
    /// </summary>
    public async Task<ApiResponse<SesionConteoResponse>> CerrarSesionAsync(int sesionId)
    {
        var sesion = await _conteoRepository.GetSesionByIdAsync(sesionId);

        if (sesion == null)
        {
            return ApiResponse<SesionConteoResponse>.Error("Sesión de conteo no encontrada");
        }

        if (sesion.Estado != EstadoConteo.Abierta)
        {
            return ApiResponse<SesionConteoResponse>.Error("La sesión ya está cerrada");
        }

        // The system quantities kept at close time are the ones from the last registration or the
        // last GetDiferenciasAsync call while the session was open, because closing does not
        // refresh them.
        sesion.Estado = EstadoConteo.Cerrada;
        sesion.FechaCierre = DateTime.Now;
        // These session-level totals are stored only here. MapToResponse reports these stored
        // values; it does not recompute them from Items.
        sesion.TotalProductosConDiferencia = sesion.Items.Count(i => i.Diferencia != 0);
        sesion.ValorDiferencia = sesion.Items.Sum(i => i.ValorDiferencia);

        await _conteoRepository.UpdateSesionAsync(sesion);

        return ApiResponse<SesionConteoResponse>.Ok(MapToResponse(sesion), "Sesión cerrada");
    }

    /// <summary>
    /// Aplica las diferencias de conteo al inventario
    /// </summary>
    public async Task<ApiResponse<AplicarConteoResponse>> AplicarDiferenciasAsync(int sesionId, AplicarConteoRequest request)
    {
        var sesion = await _conteoRepository.GetSesionByIdAsync(sesionId);

        if (sesion == null)
        {
            return ApiResponse<AplicarConteoResponse>.Error("Sesión de conteo no encontrada");
        }

        // Both Abierta and Cerrada sessions can be applied, so closing first is not required.
        if (sesion.Estado == EstadoConteo.Aplicada)
        {
            return ApiResponse<AplicarConteoResponse>.Error("Las diferencias ya fueron aplicadas");
        }

        if (sesion.Estado == EstadoConteo.Cancelada)
        {
            return ApiResponse<AplicarConteoResponse>.Error("La sesión fue cancelada");
        }

        // Obtener items con diferencia
        var itemsConDiferencia = sesion.Items.Where(i => !i.Aplicado && i.Diferencia != 0).ToList();

        // ItemIds narrows the selection only when AplicarTodo is false and the list is non-empty.
        // AplicarTodo false with a null or empty list still applies every pending item.
        if (!request.AplicarTodo && request.ItemIds != null && request.ItemIds.Any())
        {
            itemsConDiferencia = itemsConDiferencia.Where(i => request.ItemIds.Contains(i.Id)).ToList();
        }

        var response = new AplicarConteoResponse
        {
            SesionId = sesionId,
            ProductosAjustados = 0,
            ProductosFallidos = 0,
            ValorAjustado = 0
        };

        // Procesar cada item con diferencia
        foreach (var item in itemsConDiferencia)
        {
            // Exceptions are caught per item, so one failing adjustment neither stops the rest nor
            // discards the Aplicado flags already set.
            try
            {
                // Cantidad carries the signed Diferencia, so a negative difference is sent as a
                // negative adjustment. Motivo falls back to a text naming the session when the
                // request gives none.
                var ajusteRequest = new AjusteInventarioRequest
                {
                    Codigo = item.CodigoBarras,
                    Cantidad = (double)item.Diferencia,
                    Motivo = request.Motivo ?? $"Ajuste por conteo físico - Sesión {sesion.Nombre}"
                };

                var resultado = await _inventarioService.ProcesarAjusteAsync(ajusteRequest);

                if (resultado.Success)
                {
                    item.Aplicado = true;
                    response.ProductosAjustados++;
                    response.ValorAjustado += item.ValorDiferencia;
                }
                else
                {
                    response.ProductosFallidos++;
                    response.Errores.Add($"{item.CodigoBarras}: {resultado.Message}");
                }
            }
            catch (Exception ex)
            {
                response.ProductosFallidos++;
                response.Errores.Add($"{item.CodigoBarras}: {ex.Message}");
            }
        }

        // Actualizar estado si todos fueron aplicados
        if (response.ProductosFallidos == 0 && request.AplicarTodo)
        {
            // Only a full apply with no failures marks the session Aplicada. A filtered apply, or
            // one with failures, leaves the state unchanged so the remaining items can be applied
            // later. A full apply with nothing pending still marks the session Aplicada.
            sesion.Estado = EstadoConteo.Aplicada;
        }

        // The session is saved even when some items failed. This records the Aplicado flags of the
        // items that succeeded, which the selection above uses to skip them on a later call.
        await _conteoRepository.UpdateSesionAsync(sesion);

        // The result is Ok even when every item failed; failure shows only in the counts, the
        // Errores list and this message.
        var message = response.ProductosFallidos > 0
            ? $"Aplicados {response.ProductosAjustados} ajustes con {response.ProductosFallidos} errores"
            : $"Aplicados {response.ProductosAjustados} ajustes correctamente";

        _logger.LogInformation("Conteo {SesionId} aplicado: {Ajustados} ajustes, {Fallidos} fallidos",
            sesionId, response.ProductosAjustados, response.ProductosFallidos);

        return ApiResponse<AplicarConteoResponse>.Ok(response, message);
    }

    /// <summary>
    /// Cancela una sesión de conteo
    /// </summary>
    public async Task<ApiResponse> CancelarSesionAsync(int sesionId)
    {
        var sesion = await _conteoRepository.GetSesionByIdAsync(sesionId);

        if (sesion == null)
        {
            return ApiResponse.Error("Sesión de conteo no encontrada");
        }

        // Only Aplicada sessions are refused, so Abierta, Cerrada and already Cancelada sessions
        // can be cancelled. After cancelling, registering, closing and applying are all rejected.
        if (sesion.Estado == EstadoConteo.Aplicada)
        {
            return ApiResponse.Error("No se puede cancelar una sesión ya aplicada");
        }

        sesion.Estado = EstadoConteo.Cancelada;
        await _conteoRepository.UpdateSesionAsync(sesion);

        return ApiResponse.Ok("Sesión cancelada");
    }

    // Métodos auxiliares de mapeo
    private static SesionConteoResponse MapToResponse(SesionConteo sesion)
    {
        // TotalProductosContados, TotalProductosConDiferencia and ValorDiferencia are copied from
        // the session as stored, not derived from Items. Within this class, the last two are set
        // only by CerrarSesionAsync.
        return new SesionConteoResponse
        {
            Id = sesion.Id,
            Nombre = sesion.Nombre,
            Descripcion = sesion.Descripcion,
            DepartamentoId = sesion.DepartamentoId,
            DepartamentoNombre = sesion.DepartamentoNombre,
            FechaCreacion = sesion.FechaCreacion,
            FechaCierre = sesion.FechaCierre,
            Estado = sesion.Estado.ToString(),
            TotalProductosContados = sesion.TotalProductosContados,
            TotalProductosConDiferencia = sesion.TotalProductosConDiferencia,
            ValorDiferencia = sesion.ValorDiferencia
        };
    }

    /// <summary>
    /// Diferencia and ValorDiferencia are copied from the item as they are, so whatever ItemConteo
    /// computes is what callers see.
    /// </summary>
    private static ItemConteoResponse MapItemToResponse(ItemConteo item)
    {
        return new ItemConteoResponse
        {
            Id = item.Id,
            CodigoBarras = item.CodigoBarras,
            NombreProducto = item.NombreProducto,
            CantidadFisica = item.CantidadFisica,
            CantidadSistema = item.CantidadSistema,
            Diferencia = item.Diferencia,
            CostoUnitario = item.CostoUnitario,
            ValorDiferencia = item.ValorDiferencia,
            FechaConteo = item.FechaConteo,
            Aplicado = item.Aplicado
        };
    }
}
