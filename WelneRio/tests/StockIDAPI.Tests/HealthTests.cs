namespace StockIDAPI.Tests;

public class HealthTests : IClassFixture<ApiFactory>
{
    private readonly HttpClient _cliente;

    public HealthTests(ApiFactory factory) => _cliente = factory.CreateClient();

    [Fact]
    public async Task Health_reporta_base_de_datos_licencia_y_nube()
    {
        var respuesta = await _cliente.GetAsync("/api/health");
        Assert.Equal(200, (int)respuesta.StatusCode);

        var health = await respuesta.JsonAsync();
        Assert.True(health["databaseConnected"]!.GetValue<bool>());
        Assert.Equal("Healthy", health["status"]!.GetValue<string>());
        // A trial license reports 1 to 60 days left. The test host is expected to run with cloud
        // sync turned off.
        Assert.Contains(health["licenseStatus"]!.GetValue<string>(), new[] { "active", "expiring_soon" });
        Assert.InRange(health["licenseDaysRemaining"]!.GetValue<int>(), 1, 60);
        Assert.False(health["cloud"]!["enabled"]!.GetValue<bool>());
    }
}
