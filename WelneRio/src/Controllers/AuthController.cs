/*
 * Serves the anonymous login, token validation, license and permission endpoints. Login and token
 * validation pass the request to IAuthService and return its result unchanged, with 200 on success
 * and 401 on failure. The license endpoints read from and update LicenseService, and a failed
 * activation is turned into a 400 carrying the service's message. Login and activation run under
 * the "auth" rate-limiting policy. The permission list comes from the static
 * PermisosApp.PermisosRelevantes, with no service call.
 */
using WelneRio.Models.DTOs.Request;
using WelneRio.Models.DTOs.Response;
using WelneRio.Services;
using WelneRio.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace WelneRio.Controllers;

[ApiController]
[Route("api/[controller]")]
[AllowAnonymous] // No requiere auth para login
public class AuthController : ControllerBase
{
    private readonly IAuthService _authService;
    private readonly LicenseService _licenseService;
    private readonly ILogger<AuthController> _logger;

    public AuthController(IAuthService authService, LicenseService licenseService, ILogger<AuthController> logger)
    {
        _authService = authService;
        _licenseService = licenseService;
        _logger = logger;
    }

    /// <summary>
    /// Autentica un usuario y retorna un token JWT.
    /// </summary>
    [HttpPost("login")]
    [EnableRateLimiting("auth")]
    [ProducesResponseType(typeof(ApiResponse<LoginResponse>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    public async Task<IActionResult> Login([FromBody] LoginRequest request)
    {
        // Only the user name from the request is written to the log.
        _logger.LogInformation("Intento de login: {Usuario}", request.Usuario);

        var result = await _authService.LoginAsync(request);

        if (!result.Success)
        {
            // Retornar el resultado completo para que el cliente reciba el mensaje de error
            return Unauthorized(result);
        }

        return Ok(result);
    }

    /// <summary>
    /// Valida un token JWT existente.
    /// </summary>
    [HttpPost("validar")]
    [ProducesResponseType(typeof(ApiResponse<LoginResponse>), 200)]
    [ProducesResponseType(typeof(ApiResponse), 401)]
    public async Task<IActionResult> ValidarToken([FromHeader(Name = "Authorization")] string? authorization)
    {
        // A null or empty header ends with 401 before IAuthService is called.
        if (string.IsNullOrEmpty(authorization))
        {
            return Unauthorized(ApiResponse.Error("Token no proporcionado"));
        }

        // Extraer token del header "Bearer xxx"
        var token = authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? authorization[7..]
            : authorization;

        // The prefix is matched case-insensitively and its 7 characters are removed, so "bearer
        // abc" becomes "abc". A header without the prefix is passed through whole as the token.
        var result = await _authService.ValidarTokenAsync(token);

        if (!result.Success)
        {
            return Unauthorized(result);
        }

        return Ok(result);
    }

    /// <summary>
    /// Obtiene el estado actual de la licencia.
    /// </summary>
    [HttpGet("licencia")]
    public IActionResult GetLicenciaStatus()
    {
        // Each field comes from its own LicenseService call, and the values are returned as a bare
        // anonymous object rather than wrapped in ApiResponse.
        return Ok(new
        {
            status = _licenseService.GetStatus(),
            daysRemaining = _licenseService.GetDaysRemaining(),
            expiration = _licenseService.GetExpirationDate(),
            plan = _licenseService.GetPlan()
        });
    }

    /// <summary>
    /// Activa o renueva una licencia con un código.
    /// </summary>
    [HttpPost("activar-licencia")]
    [EnableRateLimiting("auth")]
    public async Task<IActionResult> ActivarLicencia([FromBody] ActivarLicenciaRequest request)
    {
        // The null-conditional also covers a missing body, so a null request and a blank code both
        // get 400 before the service is called.
        if (string.IsNullOrWhiteSpace(request?.Codigo))
        {
            return BadRequest(ApiResponse.Error("El código de licencia es requerido"));
        }

        var result = await _licenseService.ActivateLicenseAsync(request.Codigo);

        if (!result.Success)
        {
            // On failure only the service's message is kept; the other result fields are dropped.
            return BadRequest(ApiResponse.Error(result.Message));
        }

        // On success the message appears twice: once in the data object and once as the envelope
        // message.
        return Ok(ApiResponse<object>.Ok(new
        {
            message = result.Message,
            plan = result.Plan,
            daysRemaining = result.DaysRemaining,
            expiration = result.ExpirationDate
        }, result.Message));
    }

    /// <summary>
    /// Obtiene los permisos relevantes para la app.
    /// </summary>
    [HttpGet("permisos")]
    [ProducesResponseType(typeof(ApiResponse<string[]>), 200)]
    public IActionResult GetPermisosDisponibles()
    {
        // The class is marked AllowAnonymous, so this list can be read without a token.
        return Ok(ApiResponse<string[]>.Ok(
            PermisosApp.PermisosRelevantes,
            "Permisos relevantes para la app"));
    }
}
