/*
 * Exposes product lookup, listing, search, restock queries, creation and update over HTTP, and
 * only authenticated callers reach any action. Each action hands its inputs to IProductoService
 * and turns the outcome into an HTTP result. Lookups, lists and search are wrapped in ApiResponse
 * by the controller, while the restock, create and update actions return the service's result
 * object unchanged. Failures map to status codes from the service's output: a null product gives
 * 404, a failed create gives 400, and a failed update is split between 404 and 400 by its message
 * text.
 */
using WelneRio.Models.DTOs.Request;
using WelneRio.Models.DTOs.Response;
using WelneRio.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace WelneRio.Controllers;

/// <summary>
/// Controlador de operaciones de productos.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class ProductosController : ControllerBase
{
    private readonly IProductoService _productoService;
    private readonly ILogger<ProductosController> _logger;

    /// <summary>
    /// Both dependencies come from dependency injection and are stored as given, without null
    /// checks.
    /// </summary>
    public ProductosController(
        IProductoService productoService,
        ILogger<ProductosController> logger)
    {
        _productoService = productoService;
        _logger = logger;
    }

    /// <summary>
    /// Busca un producto por su código.
    /// </summary>
    [HttpGet("{codigo}")]
    [ProducesResponseType(typeof(ApiResponse<ProductoResponse>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    public async Task<IActionResult> GetByCodigo(string codigo)
    {
        _logger.LogInformation("Buscando producto: {Codigo}", codigo);

        var producto = await _productoService.GetByCodigoAsync(codigo);

        // A null from the service is the only not-found signal here, and the error message echoes
        // the requested code back to the caller.
        if (producto == null)
        {
            return NotFound(ApiResponse.Error($"Producto no encontrado: {codigo}"));
        }

        return Ok(ApiResponse<ProductoResponse>.Ok(producto));
    }

    /// <summary>
    /// Obtiene los productos de forma paginada.
    /// </summary>
    [HttpGet]
    [ProducesResponseType(typeof(ApiResponse<List<ProductoResponse>>), 200)]
    public async Task<IActionResult> GetAll(
        [FromQuery] int limite = 100,
        [FromQuery] int offset = 0)
    {
        // Both values are passed through without range checks, so the defaults return the first
        // 100 products, and the count in the message is the size of this page rather than a total.
        var productos = await _productoService.GetAllAsync(limite, offset);
        
        return Ok(ApiResponse<List<ProductoResponse>>.Ok(
            productos,
            $"Se encontraron {productos.Count} productos"
        ));
    }

    /// <summary>
    /// Busca productos por un texto de búsqueda.
    /// </summary>
    [HttpGet("buscar")]
    [ProducesResponseType(typeof(ApiResponse<List<ProductoResponse>>), 200)]
    public async Task<IActionResult> Buscar(
        [FromQuery] string q,
        [FromQuery] int limite = 50)
    {
        // A missing q binds to null and is rejected here along with empty or whitespace-only text,
        // so the service is never called with a blank query.
        if (string.IsNullOrWhiteSpace(q))
        {
            return BadRequest(ApiResponse.Error("El parámetro 'q' es requerido"));
        }

        var productos = await _productoService.BuscarAsync(q, limite);

        return Ok(ApiResponse<List<ProductoResponse>>.Ok(
            productos,
            $"Se encontraron {productos.Count} productos"
        ));
    }

    /// <summary>
    /// Obtiene productos que necesitan reabasto.
    /// </summary>
    [HttpGet("reabasto")]
    [ProducesResponseType(typeof(ApiResponse<ListaReabastoResponse>), 200)]
    public async Task<IActionResult> GetReabasto()
    {
        _logger.LogInformation("Consultando productos para reabasto");
        
        // The service's result is returned as the body as-is, so the response shape is set
        // entirely by GetReabastoAsync.
        var result = await _productoService.GetReabastoAsync();
        
        return Ok(result);
    }

    /// <summary>
    /// Obtiene productos con análisis inteligente de reabasto.
    /// </summary>
    /// <param name="diasCobertura">Días de cobertura deseados (default 15)</param>
    /// <param name="ordenarPor">Criterio de orden (default urgencia)</param>
    [HttpGet("reabasto/inteligente")]
    [ProducesResponseType(typeof(ApiResponse<ReabastoInteligenteResponse>), 200)]
    public async Task<IActionResult> GetReabastoInteligente(
        [FromQuery] int diasCobertura = 15,
        [FromQuery] string ordenarPor = "urgencia")
    {
        _logger.LogInformation("Consultando reabasto inteligente: cobertura={Dias}, orden={Orden}", 
            diasCobertura, ordenarPor);
        
        // Both query values are forwarded unchecked, so the service alone decides how an unknown
        // ordenarPor string is handled.
        var result = await _productoService.GetReabastoInteligenteAsync(diasCobertura, ordenarPor);
        
        return Ok(result);
    }

    /// <summary>
    /// Crea un nuevo producto.
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(ApiResponse<ProductoResponse>), 201)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    public async Task<IActionResult> Crear([FromBody] CrearProductoRequest request)
    {
        _logger.LogInformation("Creando producto: {Codigo}", request.Codigo);
        
        var result = await _productoService.CrearAsync(request);
        
        // A failed creation always becomes 400, even when the cause might be a duplicate code.
        if (!result.Success)
        {
            return BadRequest(result);
        }

        // The Location header points at GetByCodigo for the submitted code; for example, a request
        // with Codigo "ABC1" yields api/Productos/ABC1, with the service result as the 201 body.
        return CreatedAtAction(nameof(GetByCodigo), new { codigo = request.Codigo }, result);
    }

    /// <summary>
    /// Actualiza un producto existente.
    /// </summary>
    [HttpPut("{codigo}")]
    [ProducesResponseType(typeof(ApiResponse<ProductoResponse>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    public async Task<IActionResult> Actualizar(string codigo, [FromBody] ActualizarProductoRequest request)
    {
        _logger.LogInformation("Actualizando producto: {Codigo}", codigo);
        
        var result = await _productoService.ActualizarAsync(codigo, request);
        
        if (!result.Success)
        {
            // Not-found is detected by an ordinal, case-sensitive substring match on Message, so a
            // failure worded any other way falls through to 400.
            if (result.Message.Contains("no encontrado"))
            {
                return NotFound(result);
            }
            return BadRequest(result);
        }

        return Ok(result);
    }
}
