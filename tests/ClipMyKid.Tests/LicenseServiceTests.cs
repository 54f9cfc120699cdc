using System.Diagnostics;
using ClipMyKid.Services;

namespace ClipMyKid.Tests;

/// <summary>
/// Tests in one collection run one at a time. That matters because these tests change a
/// process-wide environment variable.
/// </summary>
[Collection("Season library")]
public class LicenseServiceTests
{
    [Fact]
    public async Task TheStandInServerRefusesActivationAndTheProgramStaysFree()
    {
        // The path climbs five folders up from the test binaries, so it breaks if the build output
        // layout changes.
        var stub = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/license_server.py"));
        using var server = Process.Start(new ProcessStartInfo("python3", $"\"{stub}\" 0") { RedirectStandardOutput = true })!;
        try
        {
            // The test waits for the stub's first output line, so the server is ready before
            // activation starts.
            var url = await server.StandardOutput.ReadLineAsync();
            Assert.StartsWith("http://127.0.0.1:", url);
            Environment.SetEnvironmentVariable(LicenseService.ServerSetting, url);

            var (success, message) = await LicenseService.ActivateAsync("CMK-0000-TEST");

            Assert.False(success);
            Assert.Contains("stand-in", message);
            Assert.False(LicenseService.IsLicensed);
            Assert.Equal(url + "/buy", LicenseService.BuyUrl);
        }
        finally
        {
            // The setting is cleared in finally so later tests never point at a server that has
            // been killed.
            Environment.SetEnvironmentVariable(LicenseService.ServerSetting, null);
            server.Kill();
        }
    }

    [Fact]
    public async Task AnEmptyKeyOrAMissingServerIsRefusedBeforeAnyActivation()
    {
        Environment.SetEnvironmentVariable(LicenseService.ServerSetting, null);

        var (emptyOk, emptyMessage) = await LicenseService.ActivateAsync("   ");
        var (noServerOk, noServerMessage) = await LicenseService.ActivateAsync("CMK-0000-TEST");

        Assert.False(emptyOk);
        Assert.Contains("license key", emptyMessage);
        Assert.False(noServerOk);
        Assert.Contains("can't be reached", noServerMessage);
        Assert.False(LicenseService.IsLicensed);
    }
}
