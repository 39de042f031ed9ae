using Mirador.DeviceAgent;
using Xunit;

namespace Mirador.DeviceAgent.Tests;

public class AgentApiTests
{
    [Fact]
    public async Task SignedCallWithoutDeviceIdFailsBeforeAnyTraffic()
    {
        using var identity = new DeviceIdentity();
        // Nothing listens on port 9 of this machine, so any traffic would fail with another message.
        using var api = new AgentApi("http://127.0.0.1:9", identity, null!);
        var failure = await Assert.ThrowsAsync<AgentApiException>(() => api.RequestVerificationAsync("staff@example.com"));
        Assert.Equal("This computer has not been registered.", failure.Message);
    }
}
