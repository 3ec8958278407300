namespace WelneRio.Configuration;

/// <summary>
/// Configuración principal de la aplicación
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Configuración de base de datos
    /// </summary>
    public DatabaseSettings Database { get; set; } = new();

    /// <summary>
    /// Configuración de API
    /// </summary>
    public ApiSettings Api { get; set; } = new();

    /// <summary>
    /// Configuración de autenticación JWT
    /// </summary>
    public JwtSettings Jwt { get; set; } = new();

    /// <summary>
    /// Configuración de CORS
    /// </summary>
    public CorsSettings Cors { get; set; } = new();
}

/// <summary>
/// Configuración de autenticación JWT
/// </summary>
public class JwtSettings
{
    /// <summary>
    /// Si requiere autenticación (false para desarrollo local)
    /// </summary>
    public bool RequireAuth { get; set; } = false;

    /// <summary>
    /// Clave secreta para firmar tokens (mínimo 32 caracteres)
    /// </summary>
    public string SecretKey { get; set; } = "REPLACE_WITH_JWT_SECRET_KEY_MIN_32_CHARS";

    /// <summary>
    /// Emisor del token
    /// </summary>
    public string Issuer { get; set; } = "WelneRio";

    /// <summary>
    /// Audiencia del token
    /// </summary>
    public string Audience { get; set; } = "StockID";

    /// <summary>
    /// Tiempo de expiración en horas
    /// </summary>
    public int TokenExpirationHours { get; set; } = 24;
}

/// <summary>
/// Configuración de CORS
/// </summary>
public class CorsSettings
{
    /// <summary>
    /// Orígenes permitidos
    /// </summary>
    public string[] AllowedOrigins { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Configuración de conexión a Firebird SQL
/// </summary>
public class DatabaseSettings
{
    /// <summary>
    /// Servidor (IP o hostname)
    /// </summary>
    public string Server { get; set; } = "localhost";

    /// <summary>
    /// Puerto de conexión
    /// </summary>
    public int Port { get; set; } = 3050;

    /// <summary>
    /// Ruta completa a la base de datos .fdb
    /// </summary>
    public string Database { get; set; } = @"C:\Calvevo\DATOS\CALVEVO.FDB";

    /// <summary>
    /// Usuario de Firebird
    /// </summary>
    public string User { get; set; } = "SYSDBA";

    /// <summary>
    /// Contraseña de Firebird
    /// </summary>
    public string Password { get; set; } = "masterkey";

    /// <summary>
    /// Timeout de conexión en segundos
    /// </summary>
    public int ConnectionTimeout { get; set; } = 30;

    /// <summary>
    /// Timeout de comandos en segundos
    /// </summary>
    public int CommandTimeout { get; set; } = 60;

    /// <summary>
    /// Charset de la base de datos
    /// </summary>
    public string Charset { get; set; } = "ISO8859_1";

    /// <summary>
    /// Construye la cadena de conexión para Firebird
    /// </summary>
    public string ConnectionString =>
        $"Server={Server};Port={Port};Database={Database};User={User};Password={Password};" +
        $"Charset={Charset};Connection Timeout={ConnectionTimeout};" +
        $"Pooling=false";
}


/// <summary>
/// Settings for syncing with the cloud API. Sync is off by default because Enabled starts false,
/// and CloudUrl, ApiKey, LanActivationKey and LicenseUrl all start empty, so each must come from
/// configuration. Times and counts use the units their names give: SyncIntervalSeconds of 300 means
/// one run every 5 minutes, TimeoutSeconds of 30 applies to each request, and SalesDaysToSync of 90
/// covers 90 days of sales history. InitialBatchSize (2000) is four times BatchSize (500). For
/// example, a first sync of 10,000 records into an empty cloud takes 5 requests instead of 20. No
/// property here checks its range, so zero or negative values are accepted as set.
/// </summary>
public class CloudSettings
{
    /// <summary>
    /// Activar/desactivar sincronización con la nube
    /// </summary>
    public bool Enabled { get; set; } = false;

    /// <summary>
    /// URL base de la API en la nube
    /// </summary>
    public string CloudUrl { get; set; } = "";

    /// <summary>
    /// API Key para autenticar con la nube
    /// </summary>
    public string ApiKey { get; set; } = "";

    /// <summary>
    /// Intervalo de sincronización en segundos
    /// Default: 300 = 5 minutos
    /// </summary>
    public int SyncIntervalSeconds { get; set; } = 300;

    /// <summary>
    /// Tamaño de lote para envío de datos (registros por request)
    /// </summary>
    public int BatchSize { get; set; } = 500;

    /// <summary>
    /// Tamaño de lote para la PRIMERA sincronización (cuando cloud está vacío)
    /// </summary>
    public int InitialBatchSize { get; set; } = 2000;

    /// <summary>
    /// Días de historial de ventas a sincronizar
    /// </summary>
    public int SalesDaysToSync { get; set; } = 90;

    /// <summary>
    /// Timeout para requests a la nube en segundos
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Número máximo de reintentos por request fallido
    /// </summary>
    public int MaxRetries { get; set; } = 3;

    /// <summary>
    /// Clave de activación LAN para autorizar la activación de licencia cloud.
    /// </summary>
    public string LanActivationKey { get; set; } = "";

    /// <summary>
    /// URL base del servicio de licencias LAN.
    /// </summary>
    public string LicenseUrl { get; set; } = "";
}

/// <summary>
/// Configuración de la API
/// </summary>
public class ApiSettings
{
    /// <summary>
    /// API Key para autenticación
    /// </summary>
    public string ApiKey { get; set; } = "REPLACE_WITH_API_KEY";

    /// <summary>
    /// Si requiere API key para acceder
    /// </summary>
    public bool RequireApiKey { get; set; } = false;

    /// <summary>
    /// Tamaño máximo de lote para sincronización
    /// </summary>
    public int MaxBatchSize { get; set; } = 500;

    /// <summary>
    /// ID de usuario por defecto para movimientos desde esta API
    /// </summary>
    public int DefaultUsuarioId { get; set; } = 1;

    /// <summary>
    /// ID de caja por defecto para movimientos
    /// </summary>
    public int DefaultCajaId { get; set; } = 1;
}
