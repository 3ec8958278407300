using WelneRio.Models.DTOs.Request;
using WelneRio.Models.DTOs.Response;
using WelneRio.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace WelneRio.Controllers;

/// <summary>
/// A count session is created, receives counted items, shows differences against inventory, and
/// then is closed, applied or cancelled. Every action requires authentication.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class ConteoController : ControllerBase
{
    private readonly IConteoService _conteoService;
    private readonly ILogger<ConteoController> _logger;

    public ConteoController(
        IConteoService conteoService,
        ILogger<ConteoController> logger)
    {
        _conteoService = conteoService;
        _logger = logger;
    }

    /// <summary>
    /// Obtiene todas las sesiones de conteo.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetSesiones()
    {
        _logger.LogInformation("Obteniendo lista de sesiones de conteo");
        var result = await _conteoService.GetSesionesAsync();
        return Ok(result);
    }

    /// <summary>
    /// Obtiene una sesión de conteo con sus items.
    /// </summary>
    /// <param name="id">ID de la sesión</param>
    [HttpGet("{id}")]
    public async Task<IActionResult> GetSesion(int id)
    {
        _logger.LogInformation("Obteniendo sesión de conteo {Id}", id);
        var result = await _conteoService.GetSesionAsync(id);
        if (!result.Success)
        {
            return NotFound(result);
        }
        return Ok(result);
    }

    /// <summary>
    /// Crea una nueva sesión de conteo.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CrearSesion([FromBody] CrearSesionConteoRequest request)
    {
        // With [ApiController], invalid models normally get an automatic 400 before the action
        // runs. This branch only runs if that filter is suppressed, and it returns raw ModelState
        // rather than an ApiResponse.
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        _logger.LogInformation("Creando sesión de conteo: {Nombre}", request.Nombre);

        var result = await _conteoService.CrearSesionAsync(request);
        if (!result.Success)
        {
            return BadRequest(result);
        }

        // Returns a 201 whose Location header points at GetSesion with the new id. The body is the
        // full service result.
        return CreatedAtAction(nameof(GetSesion), new { id = result.Data?.Id }, result);
    }

    /// <summary>
    /// Registra un item contado (suma a lo que ya existe).
    /// </summary>
    /// <param name="id">ID de la sesión</param>
    [HttpPost("{id}/items")]
    public async Task<IActionResult> RegistrarItem(int id, [FromBody] RegistrarItemConteoRequest request)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        _logger.LogInformation("Registrando conteo de {Codigo} en sesión {SesionId}", request.CodigoBarras, id);

        var result = await _conteoService.RegistrarItemAsync(id, request);
        if (!result.Success)
        {
            return BadRequest(result);
        }

        return Ok(result);
    }

    /// <summary>
    /// Registra varios items contados en lote.
    /// </summary>
    /// <param name="id">ID de la sesión</param>
    [HttpPost("{id}/items/lote")]
    public async Task<IActionResult> RegistrarItems(int id, [FromBody] RegistrarItemsConteoRequest request)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // Items is dereferenced for logging, so it must be non-null by this point.
        _logger.LogInformation("Registrando {Count} items en sesión {SesionId}", request.Items.Count, id);

        // Unlike the single-item endpoint, the batch always answers 200, so per-item failures must
        // be read from the body.
        var result = await _conteoService.RegistrarItemsAsync(id, request);
        return Ok(result);
    }

    /// <summary>
    /// Obtiene las diferencias entre el conteo y el inventario actual.
    /// </summary>
    /// <param name="id">ID de la sesión</param>
    [HttpGet("{id}/diferencias")]
    public async Task<IActionResult> GetDiferencias(int id)
    {
        _logger.LogInformation("Obteniendo diferencias de sesión {SesionId}", id);

        var result = await _conteoService.GetDiferenciasAsync(id);
        // A failure here becomes a 404, matching GetSesion.
        if (!result.Success)
        {
            return NotFound(result);
        }

        return Ok(result);
    }

    /// <summary>
    /// Cierra una sesión de conteo (ya no acepta más conteos).
    /// </summary>
    /// <param name="id">ID de la sesión</param>
    [HttpPost("{id}/cerrar")]
    public async Task<IActionResult> CerrarSesion(int id)
    {
        _logger.LogInformation("Cerrando sesión de conteo {SesionId}", id);

        var result = await _conteoService.CerrarSesionAsync(id);
        // Any failure is reported as a 400 here, unlike the read actions, which use 404.
        if (!result.Success)
        {
            return BadRequest(result);
        }

        return Ok(result);
    }

    /// <summary>
    /// Aplica las diferencias al inventario y cierra la sesión.
    /// </summary>
    /// <param name="id">ID de la sesión</param>
    [HttpPost("{id}/aplicar")]
    public async Task<IActionResult> AplicarDiferencias(int id, [FromBody] AplicarConteoRequest? request)
    {
        // A missing body is replaced with default options, so the service never receives null.
        request ??= new AplicarConteoRequest();

        _logger.LogInformation("Aplicando diferencias de sesión {SesionId}", id);

        var result = await _conteoService.AplicarDiferenciasAsync(id, request);
        if (!result.Success)
        {
            return BadRequest(result);
        }

        return Ok(result);
    }

    /// <summary>
    /// Cancela una sesión de conteo sin aplicar cambios.
    /// </summary>
    /// <param name="id">ID de la sesión</param>
    [HttpDelete("{id}")]
    public async Task<IActionResult> CancelarSesion(int id)
    {
        _logger.LogInformation("Cancelando sesión de conteo {SesionId}", id);

        // Cancelling follows the same convention as closing: every failure becomes a 400.
        var result = await _conteoService.CancelarSesionAsync(id);
        if (!result.Success)
        {
            return BadRequest(result);
        }

        return Ok(result);
    }
}
