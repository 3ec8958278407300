namespace WelneRio.Models.DTOs.Response;

/// <summary>
/// Información de salud de la sincronización Cloud.
/// </summary>
public class CloudHealthInfo
{
    /// <summary>
    /// Indica si el módulo Cloud está habilitado en la configuración.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Indica si hay conexión con la nube.
    /// </summary>
    public bool Connected { get; set; }

    /// <summary>
    /// Fecha de la última sincronización.
    /// </summary>
    public DateTime? LastSync { get; set; }

    /// <summary>
    /// Progreso de la sincronización inicial de catálogos y ventas.
    /// </summary>
    public InitialSyncProgress? InitialSync { get; set; }
}

/// <summary>
/// Progreso de la sincronización inicial de catálogos y ventas.
/// </summary>
public class InitialSyncProgress
{
    /// <summary>
    /// Indica si el envío inicial se completó correctamente.
    /// </summary>
    public bool Completed { get; set; }

    /// <summary>
    /// Número de productos enviados en la carga inicial.
    /// </summary>
    public int ProductsSent { get; set; }

    /// <summary>
    /// Número de ventas enviadas en la carga inicial.
    /// </summary>
    public int SalesSent { get; set; }
}

/// <summary>
/// Respuesta de /api/health: estado de la API, la base de datos, la licencia y la nube.
/// </summary>
public class HealthResponse
{
    public string Status { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public string Version { get; set; } = string.Empty;
    public bool DatabaseConnected { get; set; }
    public string LicenseStatus { get; set; } = string.Empty;
    /// <summary>
    /// Int defaulting to 0 when unset.
    /// </summary>
    public int LicenseDaysRemaining { get; set; }
    /// <summary>
    /// Non-nullable, so if never set it serializes as DateTime.MinValue.
    /// </summary>
    public DateTime LicenseExpiration { get; set; }
    /// <summary>
    /// Nullable, so the cloud block can be absent from the response.
    /// </summary>
    public CloudHealthInfo? Cloud { get; set; }
}
