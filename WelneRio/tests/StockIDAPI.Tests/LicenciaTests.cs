using System.Net;
using System.Net.Http.Json;
using System.Text;

namespace StockIDAPI.Tests;

public class LicenciaTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public LicenciaTests(ApiFactory factory) => _factory = factory;

    [Fact]
    public async Task Licencia_reporta_el_trial_y_la_activacion_pide_codigo_y_configuracion()
    {
        var cliente = _factory.CreateClient();

        var licencia = await cliente.GetJsonAsync("/api/auth/licencia");
        Assert.Equal("trial", licencia["plan"]!.GetValue<string>());
        Assert.InRange(licencia["daysRemaining"]!.GetValue<int>(), 1, 60);

        // An empty code is rejected before any cloud configuration is checked.
        var vacio = await cliente.PostAsJsonAsync("/api/auth/activar-licencia", new { codigo = "" });
        Assert.Equal(HttpStatusCode.BadRequest, vacio.StatusCode);

        // Sin Cloud:CloudUrl ni Cloud:LicenseUrl no hay a quién pedir la activación
        var sinCloud = await cliente.PostAsJsonAsync("/api/auth/activar-licencia", new { codigo = "ABCD-EFGH-IJKL-MNOP" });
        Assert.Equal(HttpStatusCode.BadRequest, sinCloud.StatusCode);
        // Without a cloud URL, the message tells the user which setting is missing.
        Assert.StartsWith("Configura Cloud.LicenseUrl o Cloud.CloudUrl", (await sinCloud.JsonAsync())["message"]!.GetValue<string>());
    }

    [Fact]
    public async Task Trial_expirado_bloquea_escrituras_y_permite_lecturas()
    {
        // This is the machine-wide license file. It must already exist, and it is restored in
        // finally so the other tests still see the trial.
        var archivo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelteLor", ".license");
        var original = File.ReadAllBytes(archivo);
        try
        {
            // Una licencia (formato antiguo) cuyo trial de 60 días terminó hace 30
            var json = $"{{\"StartDate\":\"{DateTime.Now.Date.AddDays(-90):s}\",\"TrialDays\":60,\"LastChecked\":\"{DateTime.Now:s}\",\"Plan\":\"trial\"}}";
            File.WriteAllText(archivo, Convert.ToBase64String(Encoding.UTF8.GetBytes(json)));

            // Its own host, created only after the license file has been rewritten.
            using var factory = new ApiFactory();
            var cliente = factory.CreateClient();

            var escritura = await cliente.PostAsJsonAsync("/api/productos", new { codigo = Db.NuevoCodigo("X"), precioVenta = 1 });
            // An expired trial rejects writes with 403 and code "expired".
            Assert.Equal(HttpStatusCode.Forbidden, escritura.StatusCode);
            Assert.Equal("expired", (await escritura.JsonAsync())["code"]!.GetValue<string>());

            // Reads still succeed, and health reports the expired state.
            Assert.Equal(HttpStatusCode.OK, (await cliente.GetAsync("/api/productos")).StatusCode);
            Assert.Equal("expired", (await cliente.GetJsonAsync("/api/health"))["licenseStatus"]!.GetValue<string>());
        }
        finally
        {
            File.WriteAllBytes(archivo, original);
        }
    }
}
