/*
 * Gives the computer a persistent P-256 ECDSA signing key and reads facts about the local machine.
 * DeviceIdentity opens or creates a named CNG key, trying the TPM-backed platform provider first
 * and falling back to the software key storage provider. It exposes the public key as PEM and
 * signs with SHA-256 in DER form. DeviceMetadata supplies the machine name, OS, model, form
 * factor, network type, a per-run boot identifier and the input idle time through static
 * properties, several of which return a fixed value when the lookup fails.
 */
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Mirador.DeviceAgent;

internal sealed class DeviceIdentity : IDisposable
{
    /// <summary>
    /// Because the key is persisted under a fixed name, later runs reopen the same key and present
    /// the same public key.
    /// </summary>
    private const string KeyName = "MiradorHotelDeviceAgent-P256";
    private static readonly CngProvider TpmProvider = new("Microsoft Platform Crypto Provider");
    private static readonly CngProvider SoftwareProvider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
    private readonly ECDsaCng key;

    public bool IsHardwareBacked { get; }

    public DeviceIdentity()
    {
        try
        {
            key = OpenOrCreate(TpmProvider);
            // Reached only when the platform crypto provider, which stores keys in the TPM, opened
            // or created the key.
            IsHardwareBacked = true;
        }
        catch (Exception exception) when (exception is CryptographicException or PlatformNotSupportedException)
        {
            // Only cryptographic and platform-not-supported errors fall back to software. Any
            // other exception leaves the constructor.
            key = OpenOrCreate(SoftwareProvider);
            IsHardwareBacked = false;
        }
    }

    public string PublicKeyPem => key.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// Signatures use the ASN.1 DER sequence of r and s rather than the fixed-length concatenated
    /// form.
    /// </summary>
    public byte[] Sign(byte[] data) => key.SignData(
        data,
        HashAlgorithmName.SHA256,
        DSASignatureFormat.Rfc3279DerSequence);

    public void Dispose() => key.Dispose();

    private static ECDsaCng OpenOrCreate(CngProvider provider)
    {
        // An existing key is opened as it is; a new key is created for signing only.
        CngKey cngKey = CngKey.Exists(KeyName, provider)
            ? CngKey.Open(KeyName, provider)
            : CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, new CngKeyCreationParameters
            {
                Provider = provider,
                KeyUsage = CngKeyUsages.Signing,
                KeyCreationOptions = CngKeyCreationOptions.None,
            });

        return new ECDsaCng(cngKey)
        {
            HashAlgorithm = CngAlgorithm.Sha256,
        };
    }
}

internal static class DeviceMetadata
{
    /// <summary>
    /// The field order and sizes must match the Win32 LASTINPUTINFO structure. Size must be set
    /// before the call or the call fails.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo input);

    public static string ComputerName => Environment.MachineName;
    public static string OsVersion => RuntimeInformation.OSDescription.Trim();

    public static string ModelName
    {
        get
        {
            try
            {
                // A missing key or value, a value that is not a string, or a blank string all give
                // "Windows PC".
                return Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS",
                    "SystemProductName",
                    null) is string value && value.Trim().Length > 0 ? value.Trim() : "Windows PC";
            }
            catch { return "Windows PC"; }
        }
    }

    public static string DeviceType
    {
        get
        {
            try
            {
                var status = SystemInformation.PowerStatus;
                return status.BatteryChargeStatus.HasFlag(BatteryChargeStatus.NoSystemBattery)
                    ? "desktop"
                    : "laptop";
            }
            catch { return "unknown"; }
        }
    }

    public static string NetworkTransport
    {
        get
        {
            // Only interfaces that are up and not loopback count, checked in order Wi-Fi,
            // Ethernet, cellular. A laptop with both Wi-Fi and Ethernet up reports wifi.
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(item => item.OperationalStatus == OperationalStatus.Up
                    && item.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .ToArray();
            if (interfaces.Length == 0) return "offline";
            if (interfaces.Any(item => item.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)) return "wifi";
            if (interfaces.Any(item => item.NetworkInterfaceType is NetworkInterfaceType.Ethernet
                or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet)) return "ethernet";
            if (interfaces.Any(item => item.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2)) return "cellular";
            return "other";
        }
    }

    // Worked out once per run: reading the clocks again could put a boot time that lies near a
    // 10-second boundary into the next bucket, and the portal would see another boot.
    private static string? bootId;

    public static string BootId
    {
        get
        {
            if (bootId is not null) return bootId;
            // The boot time is worked out from the current time minus the uptime in milliseconds.
            var bootedAt = DateTimeOffset.UtcNow.AddMilliseconds(-Environment.TickCount64);
            long unixSeconds = bootedAt.ToUnixTimeSeconds();
            // Bucket boot time to absorb small system-clock changes across enrollment and heartbeats.
            long bucket = unixSeconds / 10 * 10;
            return bootId = $"windows-{bucket}";
        }
    }

    public static int IdleSeconds
    {
        get
        {
            var input = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
            // A failed call gives 0, so the computer counts as active.
            if (!GetLastInputInfo(ref input)) return 0;
            // Tick arithmetic wraps around every roughly 49 days, so the wrapping int conversion is intentional.
            return Math.Max(0, unchecked((int)(Environment.TickCount - input.Time)) / 1000);
        }
    }
}
