using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;

namespace FendeNor.Logging.Tests;

public class SettingsTests
{
    // Start-up stops before Serilog is configured, so these run in the test process.
    [Theory]
    [InlineData("ServiceName", "", "ServiceName")]
    [InlineData("LogDirectory", " ", "LogDirectory")]
    [InlineData("EnableOtlp", "true", "OtlpEndpoint")]
    [InlineData("EnableTrace", "true", "OtlpEndpoint")]
    public void Invalid_settings_stop_startup(string key, string value, string setting)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["FendenorLogging:ServiceName"] = "svc",
            ["FendenorLogging:OtlpEndpoint"] = "",
            ["FendenorLogging:" + key] = value
        });

        var error = Assert.Throws<ArgumentException>(() => builder.AddFendenorLogging());
        Assert.Equal(setting, error.ParamName);
    }
}
