using Microsoft.AspNetCore.DataProtection;

namespace WelneRio.CloudAgent;

/// <summary>
/// Almacena secretos sensibles (API Key del agente) cifrados con
/// ASP.NET Core Data Protection en un archivo protegido.
/// </summary>
public class SecretStore
{
    private static readonly string SecretsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "StockID");
    private static readonly string SecretsFile = Path.Combine(SecretsDir, "agent.secrets.protected");

    private readonly IDataProtector _protector;
    private readonly ILogger<SecretStore> _logger;

    public SecretStore(IDataProtectionProvider provider, ILogger<SecretStore> logger)
    {
        // The purpose string must not change. Under another purpose the existing file cannot be
        // unprotected and reads as absent.
        _protector = provider.CreateProtector("StockID.Agent.Secrets.v1");
        _logger = logger;
    }

    /// <summary>
    /// Devuelve la API Key: primero intenta leer la forma cifrada, y si no existe,
    /// migra el plaintext (se cifra al vuelo y se guarda en el archivo protegido).
    /// </summary>
    public string? GetApiKey(string? plaintextFallback)
    {
        var protectedKey = ReadProtected();
        // The protected file always takes precedence over the plaintext value.
        if (!string.IsNullOrWhiteSpace(protectedKey))
            return protectedKey;

        if (string.IsNullOrWhiteSpace(plaintextFallback))
            return null;

        // Migración transparente: cifra el plaintext y persiste en archivo protegido
        _logger.LogInformation("Migrando API Key a almacenamiento protegido (DPAPI)");
        // SaveApiKey swallows its failures, so the plaintext is returned even when it was not
        // persisted. The migration is then tried again on the next call.
        SaveApiKey(plaintextFallback);
        return plaintextFallback;
    }

    /// <summary>
    /// Guarda la API Key cifrada. No toca cloud-agent.settings.json.
    /// </summary>
    public void SaveApiKey(string apiKey)
    {
        try
        {
            Directory.CreateDirectory(SecretsDir);
            var encrypted = _protector.Protect(apiKey);
            File.WriteAllText(SecretsFile, encrypted);
            _logger.LogInformation("API Key guardada en {Path}", SecretsFile);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "No se pudo guardar API Key protegida en {Path}", SecretsFile);
        }
    }

    private string? ReadProtected()
    {
        try
        {
            if (!File.Exists(SecretsFile)) return null;
            var cipher = File.ReadAllText(SecretsFile);
            if (string.IsNullOrWhiteSpace(cipher)) return null;
            // An Unprotect failure lands in the catch and returns null. The caller then falls back
            // to plaintext and overwrites this file.
            return _protector.Unprotect(cipher);
        }
        catch (Exception ex)
        {
            // Cambió de máquina, se corrompió o cambió la clave: tratar como ausente
            _logger.LogWarning(ex, "No se pudo leer API Key protegida (puede ser de otra maquina)");
            return null;
        }
    }

    /// <summary>
    /// Indica si ya existe una credencial protegida en disco.
    /// </summary>
    public static bool HasProtectedKey() => File.Exists(SecretsFile);
}
