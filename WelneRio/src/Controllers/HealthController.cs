/*
 * Reports API health by testing the Firebird connection and collecting license state, cloud agent
 * state and initial-sync progress into one HealthResponse. The cloud agent is looked up among the
 * registered hosted services when the controller is constructed. The database test alone decides
 * the outcome: 200 when it succeeds, 503 with the same body when it fails. License and cloud
 * figures are included either way.
 */
using WelneRio.CloudAgent;
using WelneRio.Configuration;
using WelneRio.Data;
using WelneRio.Models.DTOs.Response;
using WelneRio.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace WelneRio.Controllers;

[ApiController]
[Route("api/[controller]")]
[AllowAnonymous] // Health check no requiere auth
public class HealthController : ControllerBase
{
    private readonly IFirebirdContext _dbContext;
    private readonly LicenseService _licenseService;
    private readonly CloudSettings _cloudSettings;
    /// <summary>
    /// This is null when no CloudAgentService is registered as a hosted service.
    /// </summary>
    private readonly CloudAgentService? _cloudAgent;
    private readonly SyncStateDb _syncStateDb;
    private readonly ILogger<HealthController> _logger;

    public HealthController(
        IFirebirdContext dbContext,
        LicenseService licenseService,
        IOptions<CloudSettings> cloudSettings,
        IEnumerable<IHostedService> hostedServices,
        SyncStateDb syncStateDb,
        ILogger<HealthController> logger)
    {
        _dbContext = dbContext;
        _licenseService = licenseService;
        _cloudSettings = cloudSettings.Value;
        // Takes the first CloudAgentService among the hosted services. When there is none,
        // Connected reports false and LastSync reports null.
        _cloudAgent = hostedServices.OfType<CloudAgentService>().FirstOrDefault();
        _syncStateDb = syncStateDb;
        _logger = logger;
    }

    /// <summary>
    /// Verifica el estado de la API y la conexión a la base de datos.
    /// </summary>
    [HttpGet]
    [ProducesResponseType(typeof(HealthResponse), 200)]
    [ProducesResponseType(typeof(HealthResponse), 503)]
    public async Task<IActionResult> Get()
    {
        // Only this result sets Status and the HTTP code; license and cloud values never degrade
        // the status.
        var dbConnected = await _dbContext.TestConnectionAsync();

        // The initial-sync values are read from SyncStateDb by key, with false and 0 as the
        // fallback values. Version is a fixed string.
        var response = new HealthResponse
        {
            Status = dbConnected ? "Healthy" : "Degraded",
            Timestamp = DateTime.Now,
            Version = "2.0.0",
            DatabaseConnected = dbConnected,
            LicenseStatus = _licenseService.GetStatus(),
            LicenseDaysRemaining = _licenseService.GetDaysRemaining(),
            LicenseExpiration = _licenseService.GetExpirationDate(),
            Cloud = new CloudHealthInfo
            {
                Enabled = _cloudSettings.Enabled,
                Connected = _cloudAgent?.IsConnected ?? false,
                LastSync = _cloudAgent?.LastSync,
                InitialSync = new InitialSyncProgress
                {
                    Completed = _syncStateDb.GetBoolState("InitialSyncCompleted", false),
                    ProductsSent = _syncStateDb.GetIntState("InitialSyncProductsSent", 0),
                    SalesSent = _syncStateDb.GetIntState("InitialSyncSalesSent", 0)
                }
            }
        };

        if (!dbConnected)
        {
            _logger.LogWarning("Health check: Base de datos no disponible");
            // The full response goes out with the 503, so callers still see license and cloud
            // details while the database is down.
            return StatusCode(503, response);
        }

        return Ok(response);
    }
}
