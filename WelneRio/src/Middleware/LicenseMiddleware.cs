using System.Text.Json;
using WelneRio.Services;

namespace WelneRio.Middleware;

/// <summary>
/// Middleware que verifica el estado de la licencia/trial en cada solicitud.
/// Bloquea operaciones de escritura (POST/PUT/DELETE/PATCH) cuando el trial expira.
/// Las operaciones de lectura (GET) siempre están permitidas para que el negocio
/// pueda ver sus datos y decidir activar una licencia.
/// </summary>
public class LicenseMiddleware
{
    private readonly RequestDelegate _next;
    private readonly LicenseService _licenseService;
    private readonly ILogger<LicenseMiddleware> _logger;

    public LicenseMiddleware(
        RequestDelegate next,
        LicenseService licenseService,
        ILogger<LicenseMiddleware> logger)
    {
        _next = next;
        _licenseService = licenseService;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Only GET is exempt; HEAD, OPTIONS and every other method still go through the license
        // check below.
        if (HttpMethods.IsGet(context.Request.Method))
        {
            await _next(context);
            return;
        }

        if (!_licenseService.IsWriteAllowed())
        {
            _logger.LogWarning("Solicitud {Method} {Path} bloqueada - licencia expirada",
                context.Request.Method, context.Request.Path);

            // The request ends here: _next is never called, so no later middleware or endpoint
            // runs.
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            context.Response.ContentType = "application/json";

            // The fixed "expired" code lets a client tell this 403 apart from other forbidden
            // responses.
            var body = new
            {
                title = "Periodo de prueba finalizado",
                message = "Su periodo de prueba de 60 días ha expirado. Contacte soporte para activar su licencia.",
                code = "expired"
            };

            await context.Response.WriteAsync(JsonSerializer.Serialize(body));
            return;
        }

        await _next(context);
    }
}
