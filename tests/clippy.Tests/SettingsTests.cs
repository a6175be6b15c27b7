using clippy.Core;

namespace clippy.Tests;

public class SettingsTests
{
    [Fact]
    public void Probe() => Assert.Equal("auto", AppSettings.Load("/nonexistent/x.json").IntegrationMode);
}
