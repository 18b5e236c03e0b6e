/*
 * Turns the Windows MachineGuid, read from the 64-bit registry view, into a device identifier by
 * hashing a prefixed, normalized form. It also offers a second SHA-256 over such an identifier.
 * Both produce lowercase hex of the UTF-8 bytes.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TreiberPilot.Licensing;

public static class DeviceIdentity
{
    /// <summary>Deterministische Kennung: SHA-256("treiberpilot:" + kleingeschriebene MachineGuid).</summary>
    public static string ComputeDeviceId(string machineGuid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(machineGuid);
        // Trimming and lowercasing first make GUIDs that differ only in case or surrounding spaces
        // give the same identifier.
        return Sha256Hex("treiberpilot:" + machineGuid.Trim().ToLowerInvariant());
    }

    /// <summary>SHA-256 der Kennung.</summary>
    public static string HashDeviceId(string deviceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        return Sha256Hex(deviceId);
    }

    /// <summary>Liest die MachineGuid aus der Registry. Wirft, wenn sie nicht lesbar ist.</summary>
    public static string Current()
    {
        using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // Throws when the key is missing, when the value is not a string, or when it is blank.
        if (key?.GetValue("MachineGuid") is not string guid || string.IsNullOrWhiteSpace(guid))
            throw new InvalidOperationException("Die Maschinenkennung von Windows fehlt.");
        return ComputeDeviceId(guid);
    }

    private static string Sha256Hex(string text)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
