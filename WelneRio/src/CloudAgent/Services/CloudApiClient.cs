using System.Net.Http.Json;
using System.Text.Json;
using WelneRio.Configuration;
using Microsoft.Extensions.Options;

namespace WelneRio.CloudAgent;

/// <summary>
/// Cliente HTTP de la API de agentes de SelteLor.Cloud.
/// Se autentica con la API Key de la sucursal (header X-Api-Key, tomada de SecretStore).
/// Reintenta hasta Cloud:MaxRetries veces; si falla devuelve null/false para que el job lo reintente en el siguiente ciclo.
/// </summary>
public class CloudApiClient
{
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reading, for both request bodies and
    /// the response envelope.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly CloudSettings _settings;
    private readonly ILogger<CloudApiClient> _logger;

    public CloudApiClient(
        HttpClient http,
        IOptions<CloudSettings> settings,
        SecretStore secretStore,
        ILogger<CloudApiClient> logger)
    {
        _http = http;
        _settings = settings.Value;
        _logger = logger;
        // HttpClient.Timeout can only be changed before the first request is sent on this
        // instance. It bounds each attempt, not the whole retry loop.
        _http.Timeout = TimeSpan.FromSeconds(_settings.TimeoutSeconds);

        // Without a stored key no header is added, and requests go out without it.
        var apiKey = secretStore.GetApiKey(_settings.ApiKey);
        if (!string.IsNullOrEmpty(apiKey))
            _http.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
    }

    // ==================== ESTADO ====================

    public async Task<bool> HeartbeatAsync(string estadoFirebird, CancellationToken ct)
        => (await SendAsync<object>(HttpMethod.Post, "api/agent/heartbeat", new { estadoFirebird }, ct)) != null;

    // ==================== LOCAL → CLOUD ====================

    public async Task<InitialSyncResponse?> SyncInitialBatchAsync(List<ProductoBatchItem> productos, List<VentaBatchItem> ventas, CancellationToken ct)
        => (await SendAsync<InitialSyncResponse>(HttpMethod.Post, "api/agent/sync/inicial", new { productos, ventas }, ct))?.Data;

    /// <summary>
    /// The body is the bare JSON array, unlike the initial sync, which wraps both lists in one
    /// object.
    /// </summary>
    public async Task<SyncBatchResponse?> SyncProductosBatchAsync(List<ProductoBatchItem> productos, CancellationToken ct)
        => (await SendAsync<SyncBatchResponse>(HttpMethod.Post, "api/agent/sync/productos", productos, ct))?.Data;

    public async Task<SyncBatchResponse?> SyncVentasBatchAsync(List<VentaBatchItem> ventas, CancellationToken ct)
        => (await SendAsync<SyncBatchResponse>(HttpMethod.Post, "api/agent/sync/ventas", ventas, ct))?.Data;

    // ==================== CLOUD → LOCAL ====================

    public async Task<List<MovimientoPendienteResponse>?> GetMovimientosPendientesAsync(DateTime? desde, CancellationToken ct)
    {
        // The round-trip "O" format contains ':' and may contain '+', so it is escaped for the
        // query string.
        var query = desde.HasValue ? "?desde=" + Uri.EscapeDataString(desde.Value.ToString("O")) : "";
        return (await SendAsync<List<MovimientoPendienteResponse>>(HttpMethod.Get, "api/agent/movimientos/pendientes" + query, null, ct))?.Data;
    }

    public async Task<bool> AckMovimientosAsync(List<long> ids, CancellationToken ct)
        => (await SendAsync<object>(HttpMethod.Post, "api/agent/movimientos/ack", new { ids }, ct)) != null;

    public async Task<List<TraspasoPendienteResponse>?> GetTraspasosPendientesAsync(CancellationToken ct)
        => (await SendAsync<List<TraspasoPendienteResponse>>(HttpMethod.Get, "api/agent/traspasos/pendientes", null, ct))?.Data;

    public async Task<bool> AckTraspasoAsync(long id, string accion, CancellationToken ct)
        => (await SendAsync<object>(HttpMethod.Post, $"api/agent/traspasos/{id}/ack", new { accion }, ct)) != null;

    public async Task<List<CatalogoItemResponse>?> GetCatalogoPendienteAsync(CancellationToken ct)
        => (await SendAsync<List<CatalogoItemResponse>>(HttpMethod.Get, "api/agent/catalogo/pendiente", null, ct))?.Data;

    public async Task<bool> AckCatalogoAsync(List<string> codigos, CancellationToken ct)
        => (await SendAsync<object>(HttpMethod.Post, "api/agent/catalogo/ack", new { codigos }, ct)) != null;

    /// <summary>
    /// Envía la petición con reintentos. Devuelve la respuesta del cloud solo si indica success.
    /// </summary>
    private async Task<CloudResponse<T>?> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        var url = _settings.CloudUrl.TrimEnd('/') + "/" + path;
        // There is at least one attempt even when MaxRetries is zero or negative.
        var intentos = Math.Max(1, _settings.MaxRetries);

        for (var intento = 1; intento <= intentos; intento++)
        {
            try
            {
                // A new message is built per attempt because an HttpRequestMessage cannot be sent
                // twice.
                using var request = new HttpRequestMessage(method, url);
                if (body != null)
                    request.Content = JsonContent.Create(body, options: JsonOptions);

                using var response = await _http.SendAsync(request, ct);
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<CloudResponse<T>>(JsonOptions, ct);
                    // A 2xx whose envelope is missing or has Success false yields null and is not
                    // retried.
                    return result is { Success: true } ? result : null;
                }

                _logger.LogWarning("Cloud respondió {Status} en {Path}", (int)response.StatusCode, path);
                // Only status 500 and above falls through to the delay and another attempt.
                if ((int)response.StatusCode < 500)
                    return null; // Error del cliente (API Key, datos): reintentar no ayuda
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException && !ct.IsCancellationRequested)
            {
                // The filter lets cancellation by the caller propagate. A TaskCanceledException
                // without it means the timeout fired, and that attempt is retried. Exception types
                // not listed here propagate.
                _logger.LogWarning("Error de comunicación con el cloud en {Path} (intento {Intento}/{Total}): {Error}",
                    path, intento, intentos, ex.Message);
            }

            // Linear back-off: it waits 1 s after the first attempt, 2 s after the second, and not
            // at all after the last. With 3 attempts that is 3 s of waiting in total. Cancelling
            // ct during the wait throws.
            if (intento < intentos)
                await Task.Delay(TimeSpan.FromSeconds(intento), ct);
        }

        // All attempts are exhausted.
        return null;
    }

    private class CloudResponse<T>
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public T? Data { get; set; }
    }
}
