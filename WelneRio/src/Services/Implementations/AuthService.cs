/*
 * Authenticates users against the user repository and issues HMAC-SHA256 signed JWTs, then later
 * checks those tokens and rebuilds the same login response from the current user record.
 * LoginAsync looks the user up by name, checks the password with CalvevoCipherService.Verificar,
 * signs a token with an expiry taken from the configured hours and parses the permission column.
 * ValidarTokenAsync checks signature, issuer, audience and lifetime, reads the user id from the
 * token and reloads the user. Both methods use the same JwtSettings, so tokens issued here
 * validate here, and both turn any exception into an error response.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using WelneRio.Configuration;
using WelneRio.Data.Repositories;
using WelneRio.Models.Domain;
using WelneRio.Models.DTOs.Request;
using WelneRio.Models.DTOs.Response;
using WelneRio.Services.Interfaces;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace WelneRio.Services.Implementations;

public class AuthService : IAuthService
{
    private readonly IUsuarioRepository _usuarioRepository;
    private readonly ILogger<AuthService> _logger;
    private readonly JwtSettings _jwtSettings;

    public AuthService(
        IUsuarioRepository usuarioRepository,
        ILogger<AuthService> logger,
        IOptions<AppSettings> options)
    {
        _usuarioRepository = usuarioRepository;
        _logger = logger;
        // Only the Jwt section is kept; the key, issuer, audience and lifetime hours used by both
        // GenerarJwt and ValidarJwt come from it.
        _jwtSettings = options.Value.Jwt;
    }

    public async Task<ApiResponse<LoginResponse>> LoginAsync(LoginRequest request)
    {
        try
        {
            // 1. Buscar usuario por nombre
            var usuario = await _usuarioRepository.GetByUsuarioAsync(request.Usuario);

            // An unknown user and a wrong password return the same message, so the caller cannot
            // tell which check failed; only the log tells them apart.
            if (usuario == null)
            {
                _logger.LogWarning("Intento de login con usuario inexistente: {Usuario}", request.Usuario);
                return ApiResponse<LoginResponse>.Error("Usuario o contraseña incorrectos");
            }

            // 2. Verificar password contra cipher de Eleventa
            if (!CalvevoCipherService.Verificar(request.Password, usuario.Clave))
            {
                _logger.LogWarning("Contraseña incorrecta para usuario: {Usuario}", request.Usuario);
                return ApiResponse<LoginResponse>.Error("Usuario o contraseña incorrectos");
            }

            // 3. Generar JWT
            var expiracion = DateTime.UtcNow.AddHours(_jwtSettings.TokenExpirationHours);
            // The same expiracion goes into the token's exp claim and into the response, so both
            // agree; for example, TokenExpirationHours of 8 at 10:00 UTC gives 18:00 UTC.
            var token = GenerarJwt(usuario.Id, usuario.NombreUsuario, expiracion);

            // 4. Parsear permisos
            var permisos = ParsearPermisos(usuario.Permisos);

            var response = new LoginResponse
            {
                UsuarioId = usuario.Id,
                Usuario = usuario.NombreUsuario,
                NombreCompleto = usuario.NombreCompleto,
                Correo = usuario.Correo,
                Permisos = permisos,
                Token = token,
                Expiracion = expiracion
            };

            _logger.LogInformation("Login exitoso: {Usuario} (ID: {Id})", usuario.NombreUsuario, usuario.Id);
            return ApiResponse<LoginResponse>.Ok(response, "Login exitoso");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error durante login para usuario: {Usuario}", request.Usuario);
            return ApiResponse<LoginResponse>.Error("Error durante login: " + ex.Message);
        }
    }

    public async Task<ApiResponse<LoginResponse>> ValidarTokenAsync(string token)
    {
        try
        {
            // Null means the token failed a check in ValidarJwt: it is malformed, wrongly signed,
            // has the wrong issuer or audience, or expired more than two minutes ago.
            var principal = ValidarJwt(token);
            if (principal == null)
            {
                return ApiResponse<LoginResponse>.Error("Token inválido o expirado");
            }

            // When reading a token, the handler can map the "sub" claim to
            // ClaimTypes.NameIdentifier, so both claim types are tried.
            var idClaim = principal.FindFirst(JwtRegisteredClaimNames.Sub)
                ?? principal.FindFirst(ClaimTypes.NameIdentifier);

            if (idClaim == null || !int.TryParse(idClaim.Value, out int usuarioId))
            {
                return ApiResponse<LoginResponse>.Error("Token inválido");
            }

            var usuario = await _usuarioRepository.GetByIdAsync(usuarioId);
            // A set EliminadoEn counts as deleted, so a token that is still valid stops working
            // once its user is deleted.
            if (usuario == null || usuario.EliminadoEn.HasValue)
            {
                return ApiResponse<LoginResponse>.Error("Usuario no encontrado o eliminado");
            }

            // Permissions come from the current database row and not from the token, so changes
            // made after login show up here.
            var permisos = ParsearPermisos(usuario.Permisos);

            // The exp claim holds Unix seconds and is turned back into a UTC DateTime; without the
            // claim, the current time is used.
            var expiracionClaim = principal.FindFirst(JwtRegisteredClaimNames.Exp);
            var expiracion = expiracionClaim != null
                ? DateTimeOffset.FromUnixTimeSeconds(long.Parse(expiracionClaim.Value)).UtcDateTime
                : DateTime.UtcNow;

            var response = new LoginResponse
            {
                UsuarioId = usuario.Id,
                Usuario = usuario.NombreUsuario,
                NombreCompleto = usuario.NombreCompleto,
                Correo = usuario.Correo,
                Permisos = permisos,
                Token = token,
                Expiracion = expiracion
            };

            return ApiResponse<LoginResponse>.Ok(response);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al validar token");
            return ApiResponse<LoginResponse>.Error("Error al validar token");
        }
    }

    /// <summary>
    /// Parsea la lista de permisos desde la columna PERMISOS de la BD.
    /// Formato en BD: texto separado por comas ej: "admin,ventas,inventario"
    /// </summary>
    private static List<string> ParsearPermisos(string? permisosStr)
    {
        // Null, empty or whitespace-only input gives an empty list instead of a list holding one
        // empty entry.
        if (string.IsNullOrWhiteSpace(permisosStr))
            return new List<string>();

        // RemoveEmptyEntries drops only zero-length pieces, so the Where also removes pieces that
        // become empty after Trim; for example, "Admin, ,Ventas,," gives ["admin", "ventas"].
        return permisosStr.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim().ToLower())
            .Where(p => !string.IsNullOrEmpty(p))
            .ToList();
    }

    private string GenerarJwt(int usuarioId, string usuario, DateTime expiracion)
    {
        // The key is the UTF-8 bytes of SecretKey, built the same way in ValidarJwt; the two must
        // match or every token fails validation.
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_jwtSettings.SecretKey));
        var creds = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

        // sub carries the numeric id as text that ValidarTokenAsync parses back, and jti is a
        // fresh GUID, so two tokens for the same user differ.
        var claims = new[]
        {
            new Claim(JwtRegisteredClaimNames.Sub, usuarioId.ToString()),
            new Claim(JwtRegisteredClaimNames.Name, usuario),
            new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString())
        };

        var token = new JwtSecurityToken(
            issuer: _jwtSettings.Issuer,
            audience: _jwtSettings.Audience,
            claims: claims,
            expires: expiracion,
            signingCredentials: creds
        );

        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    private ClaimsPrincipal? ValidarJwt(string token)
    {
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_jwtSettings.SecretKey));
        var handler = new JwtSecurityTokenHandler();

        try
        {
            // With a ClockSkew of two minutes, a token that expired 90 seconds ago is still
            // accepted, but one that expired three minutes ago is not.
            return handler.ValidateToken(token, new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = key,
                ValidateIssuer = true,
                ValidIssuer = _jwtSettings.Issuer,
                ValidateAudience = true,
                ValidAudience = _jwtSettings.Audience,
                ValidateLifetime = true,
                ClockSkew = TimeSpan.FromMinutes(2)
            }, out _);
        }
        catch
        {
            // Every failure, including malformed text, ends up as null here, so the caller has a
            // single case to handle.
            return null;
        }
    }
}
