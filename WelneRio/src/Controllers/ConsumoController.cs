using WelneRio.Models.DTOs.Response;
using WelneRio.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace WelneRio.Controllers;

/// <summary>
/// Every action here requires an authenticated caller.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class ConsumoController : ControllerBase
{
    private readonly IConsumoService _consumoService;
    private readonly ILogger<ConsumoController> _logger;

    public ConsumoController(
        IConsumoService consumoService,
        ILogger<ConsumoController> logger)
    {
        _consumoService = consumoService;
        _logger = logger;
    }

    /// <summary>
    /// Obtiene el ranking de consumo de productos.
    /// </summary>
    /// <param name="periodo">Período: semana, mes, trimestre, año, todo</param>
    /// <param name="limite">Cantidad máxima de productos</param>
    [HttpGet("productos")]
    [ProducesResponseType(typeof(ApiResponse<ListaConsumoResponse>), 200)]
    public async Task<IActionResult> GetConsumoProductos(
        [FromQuery] string periodo = "mes",
        [FromQuery] int limite = 50)
    {
        // Limitar límite
        limite = Math.Min(limite, 200);

        // Only the upper bound is enforced: 500 becomes 200, but 0 or negative values reach the
        // service unchanged.
        _logger.LogInformation("Consultando consumo de productos: periodo={Periodo}, limite={Limite}", periodo, limite);

        // periodo is passed through as received. How unknown values are handled is up to the
        // service.
        var result = await _consumoService.GetConsumoProductosAsync(periodo, limite);
        return Ok(result);
    }

    /// <summary>
    /// Obtiene el consumo de un producto específico con detalle mensual.
    /// </summary>
    /// <param name="codigo">Código del producto</param>
    /// <param name="periodo">Período: semana, mes, trimestre, año, todo</param>
    [HttpGet("productos/{codigo}")]
    [ProducesResponseType(typeof(ApiResponse<ConsumoProductoResponse>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    public async Task<IActionResult> GetConsumoProducto(
        string codigo,
        [FromQuery] string periodo = "mes")
    {
        _logger.LogInformation("Consultando consumo del producto: {Codigo}, periodo={Periodo}", codigo, periodo);

        var result = await _consumoService.GetConsumoProductoAsync(codigo, periodo);
        // Any failure from the service becomes a 404, whatever its cause.
        if (!result.Success)
        {
            return NotFound(result);
        }
        return Ok(result);
    }
}
