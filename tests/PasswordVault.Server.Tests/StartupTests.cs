/*
 * Checks that the host starts and reports setup state, refuses bad settings, and refuses a second
 * server on a data directory whose lock file is held.
 */
namespace PasswordVault.Server.Tests;

public class StartupTests
{
    [Fact]
    public async Task Starts_and_serves_health_and_info()
    {
        using var vault = new Vault();
        var client = new Client(vault);
        Assert.Equal("ready", (await client.Get("/health/ready"))["status"]!.GetValue<string>());
        var info = await client.Get("/v1/info");
        Assert.Equal("Organization", info["mode"]!.GetValue<string>());
        Assert.True(info["setupRequired"]!.GetValue<bool>());
        // An unclaimed server writes its setup token into the data directory.
        Assert.True(File.Exists(Path.Combine(vault.Data, "setup-token.txt")));
    }

    [Theory]
    [InlineData("Vault:PublicOrigin", "http://example.com")]
    [InlineData("Vault:Mode", "Local")]
    [InlineData("Vault:BootstrapToken", "short")]
    public void Bad_settings_refuse_to_start(string key, string value)
    {
        using var vault = new Vault((key, value));
        // Settings are read when CreateClient starts the host, so each bad value fails there.
        Assert.Throws<InvalidOperationException>(() => vault.CreateClient());
    }

    [Fact]
    public void A_second_server_on_the_same_data_directory_is_refused()
    {
        using var vault = new Vault { Environment = "Production" };
        // The lock file is held open with FileShare.None, so the server cannot take it.
        using var held = new FileStream(Path.Combine(vault.Data, "server.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var error = Assert.Throws<InvalidOperationException>(() => vault.CreateClient());
        Assert.Contains("already running", error.Message);
    }
}
