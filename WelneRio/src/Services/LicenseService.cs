using System.Management;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelneRio.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Win32;

namespace WelneRio.Services
{
    public class LicenseService
    {
        private const int TrialDays = 60;
        private const string LicenseFileName = ".license";
        private const string KeySeed = "LICENSE-KEY-SEED-PLACEHOLDER";
        private const string RegistryPath = @"SOFTWARE\Classes\TypeLib\{7B3A9F2E-4C1D-4E8B-9F6A-2D5E8C1B3A7F}\1.0";
        private const string RegistryValueName = "CodeBase";
        private const string AdsStreamName = ":SysCfg";

        private readonly string _licensePath;
        private readonly ILogger<LicenseService> _logger;
        private readonly CloudSettings _cloudSettings;
        private readonly string _hardwareId;
        private LicenseData? _cachedData;

        public LicenseService(ILogger<LicenseService> logger, IOptions<CloudSettings> cloudSettings)
        {
            _logger = logger;
            _cloudSettings = cloudSettings.Value;
            _licensePath = ResolveLicensePath();
            _hardwareId = GetHardwareId();
            EnsureLicenseExists();
        }

        private string ResolveLicensePath()
        {
            // Preferir CommonApplicationData (C:\ProgramData\SelteLor) para evitar problema
            // de virtualización de escritura cuando el exe está en Program Files (x86)
            var commonDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "SelteLor");
            var commonPath = Path.Combine(commonDir, LicenseFileName);
            var baseDir = Path.Combine(AppContext.BaseDirectory, LicenseFileName);

            // Si ya existe en ProgramData, usar ese
            if (File.Exists(commonPath))
                return commonPath;

            // Intentar crear el directorio compartido
            try
            {
                Directory.CreateDirectory(commonDir);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "No se pudo crear {Dir}, usando directorio del ejecutable", commonDir);
                return baseDir;
            }

            // Si hay licencia en la ubicación antigua, migrarla a ProgramData
            if (File.Exists(baseDir))
            {
                try
                {
                    // Intentar copiar a ProgramData para futuras escrituras
                    File.Copy(baseDir, commonPath, overwrite: true);
                    _logger.LogInformation("Licencia migrada de {Old} a {New}", baseDir, commonPath);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "No se pudo migrar licencia, usando ubicación original");
                    return baseDir;
                }
            }

            return commonPath;
        }

        public bool IsExpired()
        {
            var data = ReadLicense();
            if (data is null) return true;

            var now = DateTime.Now;

            // Detectar manipulación: si la fecha actual es anterior al inicio
            if (now < data.StartDate)
            {
                _logger.LogWarning("Posible manipulación de reloj detectada (fecha anterior al inicio)");
                return true;
            }

            // Detectar retroceso de fecha: si el reloj retrocedió más de 1 hora
            if (data.LastChecked != DateTime.MinValue)
            {
                if (now < data.LastChecked.AddHours(-1))
                {
                    _logger.LogWarning("Posible manipulación de reloj detectada (fecha anterior a última verificación)");
                    return true;
                }
            }

            // Actualizar timestamp de última verificación solo si pasó más de 1 hora (minimiza escrituras)
            if ((now - data.LastChecked).TotalHours >= 1)
            {
                data.LastChecked = now;
                WriteLicense(data);
            }

            return GetDaysRemaining() <= 0;
        }

        public int GetDaysRemaining()
        {
            var data = ReadLicense();
            if (data is null) return 0;

            var remaining = (GetEffectiveExpiration(data) - DateTime.Now).Days;
            return Math.Max(0, remaining);
        }

        public DateTime GetExpirationDate()
        {
            var data = ReadLicense();
            if (data is null) return DateTime.Now;
            return GetEffectiveExpiration(data);
        }

        public string GetPlan()
        {
            return ReadLicense()?.Plan ?? "trial";
        }

        private static DateTime GetEffectiveExpiration(LicenseData data)
        {
            return data.ExpirationDate ?? data.StartDate.AddDays(data.TrialDays);
        }

        public string GetStatus()
        {
            if (IsExpired()) return "expired";
            if (GetDaysRemaining() <= 7) return "expiring_soon";
            return "active";
        }

        public bool IsWriteAllowed()
        {
            return !IsExpired();
        }

        public async Task<ActivacionResult> ActivateLicenseAsync(string codigo)
        {
            var lanKey = _cloudSettings.LanActivationKey;

            string url;
            if (!string.IsNullOrEmpty(_cloudSettings.LicenseUrl))
                url = _cloudSettings.LicenseUrl.TrimEnd('/') + "/lan/activar";
            else if (!string.IsNullOrEmpty(_cloudSettings.CloudUrl))
                url = _cloudSettings.CloudUrl.TrimEnd('/') + "/api/licencias/activar-lan";
            else
                return new ActivacionResult(false, "Configura Cloud.LicenseUrl o Cloud.CloudUrl en appsettings.json para activar licencias.", 0, DateTime.Now, "trial");

            if (string.IsNullOrEmpty(lanKey))
            {
                return new ActivacionResult(false, "Configura Cloud.LanActivationKey en appsettings.json.", 0, DateTime.Now, "trial");
            }

            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                http.DefaultRequestHeaders.Add("X-Lan-Key", lanKey);

                var payload = new { codigo = codigo.Trim().ToUpperInvariant(), hardwareHash = _hardwareId };
                var response = await http.PostAsJsonAsync(url, payload);

                if (!response.IsSuccessStatusCode)
                {
                    var errorBody = await response.Content.ReadAsStringAsync();
                    try
                    {
                        using var errDoc = JsonDocument.Parse(errorBody);
                        var message = errDoc.RootElement.TryGetProperty("message", out var msg) ? msg.GetString()
                                   : errDoc.RootElement.TryGetProperty("error", out var err) ? err.GetString()
                                   : null;
                        if (!string.IsNullOrEmpty(message))
                            return new ActivacionResult(false, message, 0, DateTime.Now, "trial");
                    }
                    catch { }
                    return new ActivacionResult(false, $"Error del servidor ({(int)response.StatusCode})", 0, DateTime.Now, "trial");
                }

                var responseBody = await response.Content.ReadAsStringAsync();

                using var doc = JsonDocument.Parse(responseBody);
                var root = doc.RootElement;
                var data = root.TryGetProperty("data", out var d) ? d : root;

                var duracionDias = data.TryGetProperty("duracionDias", out var dd) ? dd.GetInt32() : 30;
                var plan = data.TryGetProperty("plan", out var pl) ? pl.GetString() ?? "basico" : "basico";

                var currentExp = GetExpirationDate();
                var inicio = currentExp > DateTime.Now ? currentExp : DateTime.Now;
                var nuevaExpiracion = inicio.AddDays(duracionDias);

                var lic = ReadLicense() ?? new LicenseData
                {
                    StartDate = DateTime.Now.Date,
                    TrialDays = TrialDays,
                    HardwareHash = _hardwareId,
                    LastChecked = DateTime.Now
                };

                lic.ExpirationDate = nuevaExpiracion;
                lic.Plan = plan;
                lic.ActivationCode = codigo.Trim().ToUpperInvariant();
                _cachedData = null;
                WriteLicense(lic);

                var daysRem = GetDaysRemaining();
                _logger.LogInformation(
                    "Licencia activada: plan={Plan}, expira={Fecha}, días={Dias}",
                    plan, nuevaExpiracion, daysRem);

                return new ActivacionResult(true, "Licencia activada exitosamente", daysRem, nuevaExpiracion, plan);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "Error de red al activar licencia");
                return new ActivacionResult(false, "No se pudo conectar a SelteLor.Cloud. Verifica la URL y la conexión a internet.", 0, DateTime.Now, "trial");
            }
            catch (TaskCanceledException)
            {
                return new ActivacionResult(false, "La activación tardó demasiado. Intenta de nuevo.", 0, DateTime.Now, "trial");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error inesperado al activar licencia");
                return new ActivacionResult(false, "Error inesperado: " + ex.Message, 0, DateTime.Now, "trial");
            }
        }

        private string GetHardwareId()
        {
            try
            {
                var identifiers = new List<string>();

                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                    foreach (var obj in searcher.Get())
                        identifiers.Add(obj["SerialNumber"]?.ToString()?.Trim() ?? "");

                using (var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                    foreach (var obj in searcher.Get())
                        identifiers.Add(obj["ProcessorId"]?.ToString()?.Trim() ?? "");

                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index=0"))
                    foreach (var obj in searcher.Get())
                        identifiers.Add(obj["SerialNumber"]?.ToString()?.Trim() ?? "");

                var combined = string.Join("|", identifiers.Where(s => !string.IsNullOrEmpty(s)));

                if (string.IsNullOrEmpty(combined))
                {
                    _logger.LogWarning("No se pudo obtener información de hardware, usando nombre de máquina");
                    combined = Environment.MachineName;
                }

                return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(combined)));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error al obtener hardware ID, usando fallback");
                return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));
            }
        }

        private byte[] DeriveKey(byte[] salt)
        {
            var seed = KeySeed + ":" + _hardwareId;
            return Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(seed),
                salt,
                iterations: 100_000,
                HashAlgorithmName.SHA256,
                outputLength: 32
            );
        }

        private void WriteLicense(LicenseData data)
        {
            try
            {
                data.HardwareHash = _hardwareId;

                var json = JsonSerializer.Serialize(data);
                var plainBytes = Encoding.UTF8.GetBytes(json);

                var salt = RandomNumberGenerator.GetBytes(16);
                var nonce = RandomNumberGenerator.GetBytes(12);
                var key = DeriveKey(salt);

                var ciphertext = new byte[plainBytes.Length];
                var tag = new byte[16];

                using var aesGcm = new AesGcm(key, 16);
                aesGcm.Encrypt(nonce, plainBytes, ciphertext, tag);

                // Formato: salt(16) + nonce(12) + tag(16) + ciphertext(N)
                var fileBytes = new byte[16 + 12 + 16 + ciphertext.Length];
                Buffer.BlockCopy(salt, 0, fileBytes, 0, 16);
                Buffer.BlockCopy(nonce, 0, fileBytes, 16, 12);
                Buffer.BlockCopy(tag, 0, fileBytes, 28, 16);
                Buffer.BlockCopy(ciphertext, 0, fileBytes, 44, ciphertext.Length);

                File.WriteAllText(_licensePath, Convert.ToBase64String(fileBytes));
                _cachedData = data;
                WriteBackupStores(data);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error al escribir archivo de licencia");
            }
        }

        private LicenseData? ReadLicense()
        {
            if (_cachedData != null) return _cachedData;

            try
            {
                if (!File.Exists(_licensePath)) return null;

                var content = File.ReadAllText(_licensePath).Trim();
                var fileBytes = Convert.FromBase64String(content);

                // Intentar primero descifrar si tiene formato encriptado (>=45 bytes: salt+nonce+tag+data)
                var data = TryReadEncrypted(fileBytes);
                if (data != null)
                {
                    _cachedData = data;
                    return data;
                }

                // Fallback para licencias antiguas: JSON en Base64 plano
                data = TryReadLegacy(content);
                if (data != null)
                {
                    _logger.LogInformation("Migrando licencia de formato Base64 a formato encriptado");
                    data.HardwareHash = _hardwareId;
                    data.LastChecked = DateTime.Now;
                    WriteLicense(data);
                    _cachedData = data;
                    return data;
                }

                _logger.LogWarning("No se pudo leer el archivo de licencia en ningún formato");
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error al leer archivo de licencia");
                return null;
            }
        }

        private LicenseData? TryReadEncrypted(byte[] fileBytes)
        {
            try
            {
                if (fileBytes.Length < 45) return null;

                var salt = fileBytes[..16];
                var nonce = fileBytes[16..28];
                var tag = fileBytes[28..44];
                var ciphertext = fileBytes[44..];

                var key = DeriveKey(salt);
                var plainBytes = new byte[ciphertext.Length];

                using var aesGcm = new AesGcm(key, 16);
                aesGcm.Decrypt(nonce, ciphertext, tag, plainBytes);

                var data = JsonSerializer.Deserialize<LicenseData>(Encoding.UTF8.GetString(plainBytes));
                if (data is null) return null;

                // Verificar hardware ID
                if (!string.IsNullOrEmpty(data.HardwareHash) && data.HardwareHash != _hardwareId)
                {
                    _logger.LogWarning("Licencia no corresponde a este equipo");
                    return null;
                }

                return data;
            }
            catch (AuthenticationTagMismatchException)
            {
                // Tag mismatch = datos alterados o no encriptados, no es error crítico
                return null;
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        private LicenseData? TryReadLegacy(string base64Content)
        {
            try
            {
                var json = Encoding.UTF8.GetString(Convert.FromBase64String(base64Content));
                if (!json.Contains("StartDate") || !json.Contains("TrialDays"))
                    return null;

                return JsonSerializer.Deserialize<LicenseData>(json);
            }
            catch
            {
                return null;
            }
        }

        private void EnsureLicenseExists()
        {
            // Intentar leer el archivo existente
            if (File.Exists(_licensePath))
            {
                var data = ReadLicense();
                if (data != null)
                {
                    WriteBackupStores(data); // Refrescar respaldos con la licencia válida
                    return;
                }

                _logger.LogWarning("Archivo de licencia inválido, no se puede descifrar");
            }

            // No hay licencia en archivo: verificar respaldo antes de crear trial nuevo
            var backup = ReadFromBackupStores();
            if (backup != null)
            {
                _logger.LogWarning("Archivo .license eliminado detectado. Recuperando trial original (inicio: {Start})", backup.StartDate);

                // El trial sigue corriendo desde la fecha de inicio original
                // No se resetea: el tiempo transcurrido en la máquina ya contó
                backup.LastChecked = DateTime.Now;
                backup.HardwareHash = _hardwareId;
                WriteLicense(backup);
                return;
            }

            // Genuinamente primer uso en este equipo
            _logger.LogInformation("Primer uso detectado. Creando licencia de prueba de {Days} días", TrialDays);
            var newData = new LicenseData
            {
                StartDate = DateTime.Now.Date,
                TrialDays = TrialDays,
                HardwareHash = _hardwareId,
                LastChecked = DateTime.Now
            };

            WriteLicense(newData);
            WriteBackupStores(newData);
        }

        // === MÉTODOS DE RESPALDO EN STORES ALTERNATIVOS ===

        // RESPALDO 1: Registro de Windows
        private void WriteToRegistry(LicenseData data)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
            try
            {
                var json = EncryptBackupPayload(data);
                using var key = Registry.LocalMachine.CreateSubKey(RegistryPath, true);
                key.SetValue(RegistryValueName, json, RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "No se pudo escribir registro de respaldo");
            }
        }

        private LicenseData? ReadFromRegistry()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return null;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(RegistryPath);
                var base64 = key?.GetValue(RegistryValueName) as string;
                if (string.IsNullOrEmpty(base64)) return null;
                return DecryptBackupPayload(base64);
            }
            catch
            {
                return null;
            }
        }

        // RESPALDO 2: Alternate Data Stream (oculto en el sistema de archivos)
        private string GetAdsPath()
        {
            var dir = Path.GetDirectoryName(_licensePath) ?? AppContext.BaseDirectory;
            return dir + AdsStreamName;
        }

        private void WriteToAds(LicenseData data)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
            try
            {
                var json = EncryptBackupPayload(data);
                File.WriteAllText(GetAdsPath(), json);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "No se pudo escribir ADS de respaldo");
            }
        }

        private LicenseData? ReadFromAds()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return null;
            try
            {
                var path = GetAdsPath();
                if (!File.Exists(path)) return null;
                var base64 = File.ReadAllText(path).Trim();
                if (string.IsNullOrEmpty(base64)) return null;
                return DecryptBackupPayload(base64);
            }
            catch
            {
                return null;
            }
        }

        // === MIRROR: escribir/leer respaldos ===

        private void WriteBackupStores(LicenseData data)
        {
            WriteToRegistry(data);
            WriteToAds(data);
        }

        private LicenseData? ReadFromBackupStores()
        {
            var fromRegistry = ReadFromRegistry();
            var fromAds = ReadFromAds();

            // Si ambos existen, usa el más antiguo (más seguro contra manipulacion)
            if (fromRegistry is null) return fromAds;
            if (fromAds is null) return fromRegistry;

            return fromRegistry.StartDate <= fromAds.StartDate ? fromRegistry : fromAds;
        }

        // Encriptación simple para respaldos (mismo algoritmo, menos campos)
        private string EncryptBackupPayload(LicenseData data)
        {
            var payload = new BackupPayload
            {
                S = data.StartDate, T = data.TrialDays, H = data.HardwareHash ?? _hardwareId,
                E = data.ExpirationDate, P = data.Plan, A = data.ActivationCode
            };
            var json = JsonSerializer.Serialize(payload);
            var plainBytes = Encoding.UTF8.GetBytes(json);
            var salt = RandomNumberGenerator.GetBytes(16);
            var nonce = RandomNumberGenerator.GetBytes(12);
            var key = DeriveKey(salt);
            var ciphertext = new byte[plainBytes.Length];
            var tag = new byte[16];
            using var aesGcm = new AesGcm(key, 16);
            aesGcm.Encrypt(nonce, plainBytes, ciphertext, tag);
            var b64file = new byte[16 + 12 + 16 + ciphertext.Length];
            Buffer.BlockCopy(salt, 0, b64file, 0, 16);
            Buffer.BlockCopy(nonce, 0, b64file, 16, 12);
            Buffer.BlockCopy(tag, 0, b64file, 28, 16);
            Buffer.BlockCopy(ciphertext, 0, b64file, 44, ciphertext.Length);
            return Convert.ToBase64String(b64file);
        }

        private LicenseData? DecryptBackupPayload(string base64)
        {
            try
            {
                var fileBytes = Convert.FromBase64String(base64);
                if (fileBytes.Length < 45) return null;
                var salt = fileBytes[..16];
                var nonce = fileBytes[16..28];
                var tag = fileBytes[28..44];
                var ciphertext = fileBytes[44..];
                var key = DeriveKey(salt);
                var plainBytes = new byte[ciphertext.Length];
                using var aesGcm = new AesGcm(key, 16);
                aesGcm.Decrypt(nonce, ciphertext, tag, plainBytes);
                var payload = JsonSerializer.Deserialize<BackupPayload>(Encoding.UTF8.GetString(plainBytes));
                if (payload is null) return null;
                if (!string.IsNullOrEmpty(payload.H) && payload.H != _hardwareId) return null;
                return new LicenseData
                {
                    StartDate = payload.S, TrialDays = payload.T,
                    HardwareHash = payload.H, ExpirationDate = payload.E,
                    Plan = payload.P ?? "trial", ActivationCode = payload.A
                };
            }
            catch
            {
                return null;
            }
        }

        // Payload compacto para respaldos
        private class BackupPayload
        {
            public DateTime S { get; set; }
            public int T { get; set; }
            public string? H { get; set; }
            public DateTime? E { get; set; }
            public string? P { get; set; }
            public string? A { get; set; }
        }

        private class LicenseData
        {
            public DateTime StartDate { get; set; }
            public int TrialDays { get; set; }
            public string? HardwareHash { get; set; }
            public DateTime LastChecked { get; set; }
            public DateTime? ExpirationDate { get; set; }
            public string? ActivationCode { get; set; }
            public string Plan { get; set; } = "trial";
        }
    }
}
