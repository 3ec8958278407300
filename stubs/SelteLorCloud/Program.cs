// Stand-in de SelteLor.Cloud para desarrollo y pruebas: NO es el servicio real.
// Sirve, en memoria y solo en loopback, lo que llaman StockIDAPI (CloudApiClient, LicenseService)
// y StockID Manager (login del portal y sucursales):
//   - portal: POST /api/auth/login, GET/POST /api/sucursales (Bearer), y para encolar lo que
//     crearía el portal web: POST /api/portal/sucursales/{id}/movimientos|traspasos|catalogo,
//     GET /api/portal/sucursales/{id} (lo que la sucursal tiene en la nube).
//   - agente (header X-Api-Key de la sucursal): heartbeat, sync inicial, productos, ventas y
//     pendientes de movimientos, traspasos y catálogo con su ACK.
//   - licencias: /lan/activar y /api/licencias/activar-lan siempre rechazan.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var portal = app.Configuration.GetSection("Portal");
var sucursales = new ConcurrentDictionary<Guid, Sucursal>();
foreach (var s in portal.GetSection("Sucursales").GetChildren())
{
    var id = Guid.Parse(s["Id"]!);
    sucursales[id] = new Sucursal(id, s["Nombre"]!, s["ApiKey"]!);
}
var tokens = new ConcurrentDictionary<string, bool>();
long siguienteId = 0;

IResult Ok(object? data = null, string message = "OK") => Results.Ok(new { success = true, message, data });
IResult Error(int status, string message) => Results.Json(new { success = false, message }, statusCode: status);
bool Autenticado(HttpRequest req) =>
    req.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") && tokens.ContainsKey(h[7..]);
Sucursal? DeApiKey(HttpRequest req) =>
    sucursales.Values.FirstOrDefault(s => s.ApiKey == req.Headers["X-Api-Key"].ToString());
object Info(Sucursal s) => new { id = s.Id, nombre = s.Nombre, apiKey = s.ApiKey };

// Guarda o actualiza por clave; cuenta insertados, actualizados y errores (sin clave)
ResultadoLote Upsert(Dictionary<string, JsonObject> destino, JsonArray? items, string clave)
{
    int insertados = 0, actualizados = 0, errores = 0;
    foreach (var item in (items ?? new JsonArray()).OfType<JsonObject>())
    {
        var valor = item[clave]?.ToString();
        if (string.IsNullOrWhiteSpace(valor)) { errores++; continue; }
        if (destino.ContainsKey(valor)) actualizados++; else insertados++;
        destino[valor] = (JsonObject)item.DeepClone();
    }
    return new ResultadoLote(insertados, actualizados, errores);
}

// ==================== PORTAL ====================

app.MapPost("/api/auth/login", (JsonObject body) =>
{
    if (body["email"]?.ToString() != portal["Email"] || body["password"]?.ToString() != portal["Password"])
        return Error(401, "Email o contraseña incorrectos");

    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    tokens[token] = true;
    return Ok(new
    {
        token,
        nombre = portal["Nombre"],
        email = portal["Email"],
        rol = portal["Rol"],
        sucursales = sucursales.Values.OrderBy(s => s.Nombre).Select(Info)
    }, "Sesión iniciada");
});

app.MapGet("/api/sucursales", (HttpRequest req) =>
    Autenticado(req) ? Ok(sucursales.Values.OrderBy(s => s.Nombre).Select(Info)) : Error(401, "Token inválido"));

app.MapPost("/api/sucursales", (HttpRequest req, JsonObject body) =>
{
    if (!Autenticado(req)) return Error(401, "Token inválido");
    var nombre = body["nombre"]?.ToString();
    if (string.IsNullOrWhiteSpace(nombre)) return Error(400, "El nombre es requerido");

    var sucursal = new Sucursal(Guid.NewGuid(), nombre.Trim(), "sk-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant());
    sucursales[sucursal.Id] = sucursal;
    return Ok(Info(sucursal), "Sucursal creada");
});

app.MapGet("/api/portal/sucursales/{id:guid}", (HttpRequest req, Guid id) =>
{
    if (!Autenticado(req)) return Error(401, "Token inválido");
    if (!sucursales.TryGetValue(id, out var s)) return Error(404, "Sucursal no encontrada");
    lock (s)
        return Ok(new
        {
            s.UltimoHeartbeat,
            s.EstadoFirebird,
            productos = s.Productos.Values.ToList(),
            ventas = s.Ventas.Values.ToList(),
            movimientosPendientes = s.Movimientos.Count,
            traspasosPendientes = s.Traspasos.Count,
            catalogoPendiente = s.Catalogo.Count
        });
});

// Lo que el portal web deja pendiente para la sucursal
foreach (var tipo in new[] { "movimientos", "traspasos", "catalogo" })
{
    app.MapPost($"/api/portal/sucursales/{{id:guid}}/{tipo}", (HttpRequest req, Guid id, JsonObject body) =>
    {
        if (!Autenticado(req)) return Error(401, "Token inválido");
        if (!sucursales.TryGetValue(id, out var s)) return Error(404, "Sucursal no encontrada");
        body["id"] = Interlocked.Increment(ref siguienteId);
        body["createdAt"] = DateTime.UtcNow;
        lock (s) s.Pendientes(tipo).Add(body);
        return Ok(body, "Pendiente registrado");
    });
}

// ==================== AGENTE ====================

app.MapPost("/api/agent/heartbeat", (HttpRequest req, JsonObject body) =>
{
    var s = DeApiKey(req);
    if (s == null) return Error(401, "API Key inválida");
    lock (s)
    {
        s.UltimoHeartbeat = DateTime.UtcNow;
        s.EstadoFirebird = body["estadoFirebird"]?.ToString();
    }
    return Ok();
});

app.MapPost("/api/agent/sync/inicial", (HttpRequest req, JsonObject body) =>
{
    var s = DeApiKey(req);
    if (s == null) return Error(401, "API Key inválida");
    lock (s)
    {
        var productos = Upsert(s.Productos, body["productos"] as JsonArray, "codigo");
        var ventas = Upsert(s.Ventas, body["ventas"] as JsonArray, "eleventaId");
        return Ok(new
        {
            productosRecibidos = productos.Insertados + productos.Actualizados,
            ventasRecibidas = ventas.Insertados + ventas.Actualizados,
            errores = productos.Errores + ventas.Errores,
            detalles = new List<string>()
        });
    }
});

app.MapPost("/api/agent/sync/productos", (HttpRequest req, JsonArray items) =>
{
    var s = DeApiKey(req);
    if (s == null) return Error(401, "API Key inválida");
    lock (s) return Ok(Upsert(s.Productos, items, "codigo"));
});

app.MapPost("/api/agent/sync/ventas", (HttpRequest req, JsonArray items) =>
{
    var s = DeApiKey(req);
    if (s == null) return Error(401, "API Key inválida");
    lock (s) return Ok(Upsert(s.Ventas, items, "eleventaId"));
});

foreach (var (tipo, ruta) in new[] { ("movimientos", "movimientos/pendientes"), ("traspasos", "traspasos/pendientes"), ("catalogo", "catalogo/pendiente") })
{
    app.MapGet($"/api/agent/{ruta}", (HttpRequest req) =>
    {
        var s = DeApiKey(req);
        if (s == null) return Error(401, "API Key inválida");
        lock (s) return Ok(s.Pendientes(tipo).Select(p => p.DeepClone()).ToList());
    });
}

app.MapPost("/api/agent/movimientos/ack", (HttpRequest req, JsonObject body) =>
{
    var s = DeApiKey(req);
    if (s == null) return Error(401, "API Key inválida");
    var ids = (body["ids"] as JsonArray ?? new JsonArray()).Select(i => i!.GetValue<long>()).ToHashSet();
    lock (s) return Ok(new { confirmados = s.Movimientos.RemoveAll(m => ids.Contains(m["id"]!.GetValue<long>())) });
});

app.MapPost("/api/agent/traspasos/{id:long}/ack", (HttpRequest req, long id, JsonObject body) =>
{
    var s = DeApiKey(req);
    if (s == null) return Error(401, "API Key inválida");
    lock (s)
    {
        var confirmados = s.Traspasos.RemoveAll(t => t["id"]!.GetValue<long>() == id);
        return confirmados == 0 ? Error(404, "Traspaso no encontrado") : Ok(new { accion = body["accion"]?.ToString() });
    }
});

app.MapPost("/api/agent/catalogo/ack", (HttpRequest req, JsonObject body) =>
{
    var s = DeApiKey(req);
    if (s == null) return Error(401, "API Key inválida");
    var codigos = (body["codigos"] as JsonArray ?? new JsonArray()).Select(c => c!.ToString()).ToHashSet();
    lock (s) return Ok(new { confirmados = s.Catalogo.RemoveAll(c => codigos.Contains(c["codigo"]?.ToString() ?? "")) });
});

// ==================== LICENCIAS ====================

// El stand-in de un servidor de licencias no activa nada: siempre rechaza
IResult Rechazar() => Error(400, "Servidor de licencias de prueba: el código no puede activarse");
app.MapPost("/lan/activar", Rechazar);
app.MapPost("/api/licencias/activar-lan", Rechazar);

app.Run();

record ResultadoLote(int Insertados, int Actualizados, int Errores);

class Sucursal(Guid id, string nombre, string apiKey)
{
    public Guid Id { get; } = id;
    public string Nombre { get; } = nombre;
    public string ApiKey { get; } = apiKey;
    public DateTime? UltimoHeartbeat { get; set; }
    public string? EstadoFirebird { get; set; }
    public Dictionary<string, JsonObject> Productos { get; } = new();
    public Dictionary<string, JsonObject> Ventas { get; } = new();
    public List<JsonObject> Movimientos { get; } = new();
    public List<JsonObject> Traspasos { get; } = new();
    public List<JsonObject> Catalogo { get; } = new();

    public List<JsonObject> Pendientes(string tipo) => tipo switch
    {
        "movimientos" => Movimientos,
        "traspasos" => Traspasos,
        _ => Catalogo
    };
}
