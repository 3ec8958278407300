using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace StockIDAPI.Tests;

/// <summary>
/// One ApiFactory is shared across the class, and each test creates its own uniquely named user.
/// </summary>
public class AuthTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public AuthTests(ApiFactory factory) => _factory = factory;

    /// <summary>
    /// Crea un usuario del POS cuya CLAVE es "1234" con el cifrado de dígitos (1→3, 2→9, 3→6, 4→1).
    /// </summary>
    private static async Task<string> CrearUsuarioAsync()
    {
        var usuario = Db.NuevoCodigo("cajero");
        // Inserted straight into USUARIOS with CLAVE already encoded. PERMISOS mixes case and has
        // a space after the comma, and the login test expects both lowercased and trimmed.
        await Db.EjecutarAsync(@"INSERT INTO USUARIOS (ID, NOMBRE_COMPLETO, USUARIO, CLAVE, PERMISOS, CREATED_ON)
            VALUES (@Id, 'Cajero de Prueba', @Usuario, '3961', 'Inventario.Agregar, ventas.historial', CURRENT_TIMESTAMP)",
            ("@Id", Db.NuevoId()), ("@Usuario", usuario));
        return usuario;
    }

    private static async Task<string> LoginAsync(HttpClient cliente, string usuario)
        => (await cliente.PostJsonAsync("/api/auth/login", new { usuario, password = "1234" }))["data"]!["token"]!.GetValue<string>();

    [Fact]
    public async Task Login_valida_token_y_lista_permisos()
    {
        var cliente = _factory.CreateClient();
        var usuario = await CrearUsuarioAsync();

        // Logs in with the user name uppercased, so the lookup must ignore case.
        var login = await cliente.PostJsonAsync("/api/auth/login", new { usuario = usuario.ToUpperInvariant(), password = "1234" });
        var token = login["data"]!["token"]!.GetValue<string>();
        // Permissions come back lowercased and trimmed, in stored order.
        Assert.Equal(new[] { "inventario.agregar", "ventas.historial" },
            login["data"]!["permisos"]!.AsArray().Select(p => p!.GetValue<string>()));

        var incorrecto = await cliente.PostAsJsonAsync("/api/auth/login", new { usuario, password = "4321" });
        Assert.Equal(HttpStatusCode.Unauthorized, incorrecto.StatusCode);
        Assert.Equal("Usuario o contraseña incorrectos", (await incorrecto.JsonAsync())["message"]!.GetValue<string>());

        var validar = new HttpRequestMessage(HttpMethod.Post, "/api/auth/validar");
        validar.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var valido = await cliente.SendAsync(validar);
        Assert.Equal(HttpStatusCode.OK, valido.StatusCode);
        Assert.Equal(usuario, (await valido.JsonAsync())["data"]!["usuario"]!.GetValue<string>());

        var falso = new HttpRequestMessage(HttpMethod.Post, "/api/auth/validar");
        // Replacing the last four characters changes the signature part, so validation must reject
        // the token.
        falso.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token[..^4] + "AAAA");
        Assert.Equal(HttpStatusCode.Unauthorized, (await cliente.SendAsync(falso)).StatusCode);

        // Sent without a token; without Jwt:RequireAuth this route must still answer successfully.
        var permisos = await cliente.GetJsonAsync("/api/auth/permisos");
        Assert.Contains("inventario.agregar", permisos["data"]!.AsArray().Select(p => p!.GetValue<string>()));
    }

    [Fact]
    public async Task Con_RequireAuth_las_rutas_Authorize_piden_el_token()
    {
        // Uses its own factory because Settings only takes effect before the host is built, and
        // the class fixture is already running without RequireAuth.
        using var factory = new ApiFactory { Settings = { ["Jwt:RequireAuth"] = "true" } };
        var cliente = factory.CreateClient();
        var token = await LoginAsync(cliente, await CrearUsuarioAsync());

        // No Authorization header has been set yet.
        Assert.Equal(HttpStatusCode.Unauthorized, (await cliente.GetAsync("/api/productos")).StatusCode);

        cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal(HttpStatusCode.OK, (await cliente.GetAsync("/api/productos")).StatusCode);
    }
}
