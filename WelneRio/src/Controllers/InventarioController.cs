/*
 * Accepts inventory movements (single entries, single adjustments and batches) and returns recent
 * history. The three write endpoints first check ModelState and answer 400 with a flat list of
 * validation messages, then hand the request to IInventarioService. Entry and adjustment turn a
 * failed service result into 400. A batch is also limited to between 1 and
 * ApiSettings.MaxBatchSize items, and its result is always returned with 200. History skips the
 * service: it reads straight from the repository with the limit clamped to 1–100.
 */
using WelneRio.Models.DTOs.Request;
using WelneRio.Models.DTOs.Response;
using WelneRio.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace WelneRio.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class InventarioController : ControllerBase
{
    private readonly IInventarioService _inventarioService;
    /// <summary>
    /// The repository is used only by GetHistorial; all writes go through the service.
    /// </summary>
    private readonly Data.Repositories.IInventarioRepository _inventarioRepository;
    private readonly ILogger<InventarioController> _logger;
    private readonly Configuration.ApiSettings _apiSettings;

    public InventarioController(
        IInventarioService inventarioService,
        Data.Repositories.IInventarioRepository inventarioRepository,
        ILogger<InventarioController> logger,
        Microsoft.Extensions.Options.IOptions<Configuration.AppSettings> options)
    {
        _inventarioService = inventarioService;
        _inventarioRepository = inventarioRepository;
        _logger = logger;
        // Only the Api section of AppSettings is kept, and it is read once when the controller is
        // constructed.
        _apiSettings = options.Value.Api;
    }

    /// <summary>
    /// Registra una entrada de inventario (compra, recepción).
    /// </summary>
    [HttpPost("entrada")]
    [ProducesResponseType(typeof(ApiResponse), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    public async Task<IActionResult> ProcesarEntrada([FromBody] EntradaInventarioRequest request)
    {
        if (!ModelState.IsValid)
        {
            // Errors from every field are merged into one list of messages. For example, two
            // invalid fields with one error each produce two entries.
            var errors = ModelState.Values
                .SelectMany(v => v.Errors)
                .Select(e => e.ErrorMessage)
                .ToList();

            return BadRequest(ApiResponse.Error("Datos inválidos", errors));
        }

        _logger.LogInformation("Procesando entrada: Codigo={Codigo}, Cantidad={Cantidad}",
            request.Codigo, request.Cantidad);

        var result = await _inventarioService.ProcesarEntradaAsync(request);

        if (!result.Success)
        {
            return BadRequest(result);
        }

        return Ok(result);
    }

    /// <summary>
    /// Registra un ajuste de inventario (corrección, pérdida).
    /// </summary>
    [HttpPost("ajuste")]
    [ProducesResponseType(typeof(ApiResponse), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    public async Task<IActionResult> ProcesarAjuste([FromBody] AjusteInventarioRequest request)
    {
        if (!ModelState.IsValid)
        {
            var errors = ModelState.Values
                .SelectMany(v => v.Errors)
                .Select(e => e.ErrorMessage)
                .ToList();

            // Uses the same "Datos inválidos" envelope as the entry endpoint, so clients can
            // handle both the same way.
            return BadRequest(ApiResponse.Error("Datos inválidos", errors));
        }

        _logger.LogInformation("Procesando ajuste: Codigo={Codigo}, Cantidad={Cantidad}, Motivo={Motivo}",
            request.Codigo, request.Cantidad, request.Motivo);

        var result = await _inventarioService.ProcesarAjusteAsync(request);

        if (!result.Success)
        {
            return BadRequest(result);
        }

        return Ok(result);
    }

    /// <summary>
    /// Procesa un lote de movimientos de inventario.
    /// Cada item puede ser entrada, ajuste o estimado.
    /// </summary>
    [HttpPost("lote")]
    [ProducesResponseType(typeof(ApiResponse<LoteResultResponse>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 400)]
    public async Task<IActionResult> ProcesarLote([FromBody] List<MovimientoLoteItemRequest> movimientos)
    {
        if (!ModelState.IsValid)
        {
            var errors = ModelState.Values
                .SelectMany(v => v.Errors)
                .Select(e => e.ErrorMessage)
                .ToList();

            return BadRequest(ApiResponse.Error("Datos inválidos", errors));
        }

        // This runs after ModelState, so a null body or an empty list still reaches here and gets
        // its own 400.
        if (movimientos == null || movimientos.Count == 0)
        {
            return BadRequest(ApiResponse.Error("El lote no puede estar vacío"));
        }

        // The comparison is strict: with a MaxBatchSize of 100, a batch of exactly 100 is accepted
        // and 101 is rejected.
        if (movimientos.Count > _apiSettings.MaxBatchSize)
        {
            return BadRequest(ApiResponse.Error($"El lote excede el máximo permitido ({_apiSettings.MaxBatchSize})"));
        }

        _logger.LogInformation("Procesando lote de {Count} movimientos", movimientos.Count);

        var result = await _inventarioService.ProcesarLoteAsync(movimientos);

        // The result's Success is not checked here, so a processed batch always returns 200 and
        // the caller must read the body for its outcome.
        return Ok(result);
    }

    /// <summary>
    /// Obtiene el historial reciente de movimientos.
    /// </summary>
    [HttpGet("historial")]
    [ProducesResponseType(typeof(List<Data.Repositories.HistorialConProducto>), 200)]
    public async Task<IActionResult> GetHistorial([FromQuery] int limite = 20)
    {
        // The limit is clamped into 1–100: 500 becomes 100, 0 or −5 becomes 1, and the default of
        // 20 is unchanged.
        if (limite > 100) limite = 100;
        if (limite < 1) limite = 1;

        // The repository's list is returned as is, without the ApiResponse envelope used by the
        // other endpoints.
        var historial = await _inventarioRepository.GetHistorialRecienteAsync(limite);
        return Ok(historial);
    }
}
