using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.IdentityModel.Tokens;
using WelneRio.CloudAgent;
using WelneRio.CloudAgent.Jobs;
using WelneRio.Configuration;
using WelneRio.Data;
using WelneRio.Data.Repositories;
using WelneRio.Middleware;
using WelneRio.Services;
using WelneRio.Services.Implementations;
using WelneRio.Services.Interfaces;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    // Como servicio de Windows el directorio de trabajo es System32
    ContentRootPath = WindowsServiceHelpers.IsWindowsService() ? AppContext.BaseDirectory : default
});

// Servicio de Windows "StockIDAPI" (el Manager lo inicia y detiene); sin efecto fuera de Windows
builder.Services.AddWindowsService(o => o.ServiceName = "StockIDAPI");

// Configuración: la raíz de appsettings.json y la sección Cloud
builder.Services.Configure<AppSettings>(builder.Configuration);
builder.Services.Configure<CloudSettings>(builder.Configuration.GetSection("Cloud"));

// Instancias únicas (guardan estado)
builder.Services.AddSingleton<IFirebirdContext, FirebirdContext>();
builder.Services.AddSingleton<LicenseService>();
builder.Services.AddSingleton<SyncStateDb>();
builder.Services.AddSingleton<IConteoRepository, ConteoRepository>();

// Repositorios y servicios
builder.Services.AddScoped<IProductoRepository, ProductoRepository>();
builder.Services.AddScoped<IInventarioRepository, InventarioRepository>();
builder.Services.AddScoped<IUsuarioRepository, UsuarioRepository>();
builder.Services.AddScoped<IVentasRepository, VentasRepository>();
builder.Services.AddScoped<IAuthService, AuthService>();
builder.Services.AddScoped<IProductoService, ProductoService>();
builder.Services.AddScoped<IInventarioService, InventarioService>();
builder.Services.AddScoped<IVentasService, VentasService>();
builder.Services.AddScoped<IConsumoService, ConsumoService>();
builder.Services.AddScoped<IConteoService, ConteoService>();

// Agente cloud
builder.Services.AddDataProtection();
builder.Services.AddSingleton<SecretStore>();
builder.Services.AddHttpClient<CloudApiClient>();
builder.Services.AddScoped<HeartbeatJob>();
builder.Services.AddScoped<InitialSyncJob>();
builder.Services.AddScoped<ProductSyncJob>();
builder.Services.AddScoped<SalesSyncJob>();
builder.Services.AddScoped<MovementPullJob>();
builder.Services.AddScoped<TraspasoPullJob>();
builder.Services.AddScoped<CatalogPullJob>();
// Starts with the host and stops with it.
builder.Services.AddHostedService<CloudAgentService>();

// JWT: mismos parámetros con los que firma AuthService
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(o =>
    {
        // A missing Jwt section yields default settings rather than null. The key must match the
        // one AuthService signs with.
        var jwt = builder.Configuration.GetSection("Jwt").Get<JwtSettings>() ?? new JwtSettings();
        o.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt.SecretKey)),
            ValidIssuer = jwt.Issuer,
            ValidAudience = jwt.Audience,
            ClockSkew = TimeSpan.FromMinutes(2)
        };
    });
// With RequireAuth false or absent, the default policy accepts every request.
builder.Services.AddAuthorization(o =>
{
    // Con Jwt:RequireAuth en false los endpoints [Authorize] quedan abiertos (desarrollo local)
    if (!builder.Configuration.GetValue<bool>("Jwt:RequireAuth"))
        o.DefaultPolicy = new AuthorizationPolicyBuilder().RequireAssertion(_ => true).Build();
});

// Only endpoints that opt into the "auth" policy are limited: 10 requests per fixed one-minute
// window. Rejections return 429 instead of the default 503.
builder.Services.AddRateLimiter(o =>
{
    o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    o.AddFixedWindowLimiter("auth", l =>
    {
        l.PermitLimit = 10;
        l.Window = TimeSpan.FromMinutes(1);
    });
});

// With no origins configured, no cross-origin caller is allowed.
builder.Services.AddCors(o => o.AddDefaultPolicy(p =>
    p.WithOrigins(builder.Configuration.GetSection("Cors:AllowedOrigins").Get<string[]>() ?? Array.Empty<string>())
     .AllowAnyHeader()
     .AllowAnyMethod()));

builder.Services.AddControllers();

var app = builder.Build();

// Middleware runs in this order. CORS comes first, and requests rejected by authentication or
// authorization never reach LicenseMiddleware.
app.UseCors();
app.UseAuthentication();
app.UseAuthorization();
app.UseRateLimiter();
app.UseMiddleware<LicenseMiddleware>();
app.MapControllers();

app.Run();
