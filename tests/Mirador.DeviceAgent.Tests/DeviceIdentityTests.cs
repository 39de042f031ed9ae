using System.Text;
using Org.BouncyCastle.Security;
using Xunit;

namespace Mirador.DeviceAgent.Tests;

public class DeviceIdentityTests
{
    [Fact]
    public void KeySurvivesReopeningAndItsSignaturesVerify()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "mirador-" + Guid.NewGuid().ToString("N")));
        string firstKey;
        using (var first = new DeviceIdentity()) firstKey = first.PublicKeyPem;
        using var second = new DeviceIdentity();
        Assert.Equal(firstKey, second.PublicKeyPem);
        Assert.False(second.IsHardwareBacked);
        Assert.StartsWith("-----BEGIN PUBLIC KEY-----", firstKey);

        var message = Encoding.UTF8.GetBytes("POST\n/api/device/heartbeat\n1700000000\nnonce\ndigest");
        var verifier = SignerUtilities.GetSigner("SHA-256withECDSA");
        verifier.Init(false, PublicKeyFactory.CreateKey(Convert.FromBase64String(string.Concat(firstKey.Split('\n').Where(line => !line.StartsWith("-----"))))));
        verifier.BlockUpdate(message, 0, message.Length);
        Assert.True(verifier.VerifySignature(second.Sign(message)));
    }
}
