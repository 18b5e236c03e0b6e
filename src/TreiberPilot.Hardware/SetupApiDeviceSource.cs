/*
 * Enumerates every device Windows knows through SetupAPI and turns each into a RawDeviceRecord of
 * raw, unjudged values. ReadDevices walks the device info set by index until SetupAPI reports no
 * more items, calls ReadRecord for each device and fills a missing class name from the class GUID
 * through a cache that lives for one call. ReadRecord combines the device-node status with typed
 * property reads that all go through ReadRaw and share one byte buffer, which grows as needed and
 * is handed back by reference. A device that throws is logged and skipped, while cancellation is
 * checked before each device and propagates.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;
using TreiberPilot.Hardware.Native;
using SafeDeviceInfoSetHandle = TreiberPilot.Hardware.Native.SetupApiNative.SafeDeviceInfoSetHandle;

namespace TreiberPilot.Hardware;

/// <summary>
/// Liest alle Geräte über SetupAPI/DevProperty: Hardware-IDs, Kompatible IDs, Gerätebeschreibung, Hersteller,
/// Klasse, Dienst, Fundort, Treiberdaten (Datum/Version/Anbieter), Installationsdatum, INF und
/// Anwesenheit/Problemcode.
/// </summary>
public sealed class SetupApiDeviceSource : IDeviceDataSource
{
    private readonly ILogger<SetupApiDeviceSource> _logger;

    /// <summary>Protokolliert übersprungene Geräte (nie stillschweigend).</summary>
    public SetupApiDeviceSource(ILogger<SetupApiDeviceSource> logger) => _logger = logger;

    /// <inheritdoc />
    public IReadOnlyList<RawDeviceRecord> ReadDevices(CancellationToken cancellationToken)
    {
        using SafeDeviceInfoSetHandle deviceInfoSet = SetupApiNative.SetupDiGetClassDevs(
            IntPtr.Zero,
            null,
            IntPtr.Zero,
            SetupApiNative.DigcfAllClasses);

        // An invalid handle means the whole query failed, so it throws rather than returning an
        // empty list that would look like "no devices".
        if (deviceInfoSet.IsInvalid)
        {
            throw new InvalidOperationException(
                $"Die Geräteliste konnte nicht abgefragt werden (Win32-Fehler {Marshal.GetLastPInvokeError()}).");
        }

        var records = new List<RawDeviceRecord>(512);
        // Null results are cached too, so a GUID without a usable name is looked up only once per
        // call.
        var classNameCache = new Dictionary<Guid, string?>();

        // One buffer serves every property read of every device; ReadRaw replaces it with a larger
        // array when a value does not fit, and that larger size carries over to later devices.
        byte[] buffer = new byte[1024];
        uint index = 0;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // SetupAPI requires CbSize to equal the marshalled struct size before each enumeration
            // call, so a fresh struct is prepared per index.
            SetupApiNative.SpDevinfoData info = new()
            {
                CbSize = (uint)Marshal.SizeOf<SetupApiNative.SpDevinfoData>(),
            };

            if (!SetupApiNative.SetupDiEnumDeviceInfo(deviceInfoSet, index, ref info))
            {
                // The error code is read immediately, before any further native call can overwrite
                // it.
                int error = Marshal.GetLastPInvokeError();
                if (error == SetupApiNative.ErrorNoMoreItems)
                {
                    break; // vollständige Aufzählung
                }

                // Any other error also ends the loop, and the records collected so far are still
                // returned, with a warning logged.
                _logger.LogWarning(
                    "Geräteaufzählung bei Index {Index} abgebrochen (Win32-Fehler {Error}).", index, error);
                break;
            }

            try
            {
                RawDeviceRecord record = ReadRecord(deviceInfoSet, ref info, ref buffer);

                // Kurzname nachreichen, falls der Treiber keinen mitgeliefert hat (nur einmal je GUID prüfen).
                if (record.ClassName is null && record.ClassGuid is { } guid && guid != Guid.Empty)
                {
                    if (!classNameCache.TryGetValue(guid, out string? shortName))
                    {
                        shortName = ReadClassName(guid);
                        classNameCache[guid] = shortName;
                    }

                    record = record with { ClassName = shortName };
                }

                records.Add(record);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Gerät mit Index {Index} konnte nicht gelesen werden.", index);
            }

            // The increment sits outside the try block, so a failing device never makes the loop
            // retry the same index forever.
            index++;
        }

        return records;
    }

    /// <summary>Liest alle Eigenschaften eines einzelnen Geräts.</summary>
    private static RawDeviceRecord ReadRecord(
        SafeDeviceInfoSetHandle set, ref SetupApiNative.SpDevinfoData data, ref byte[] buffer)
    {
        // A return of 0 means success; any result other than CrNoSuchDevinst, including other
        // failures, still counts the device as present.
        uint status = SetupApiNative.CM_Get_DevNode_Status(out uint statusFlags, out uint problem, data.DevInst, 0);
        bool isPresent = status != SetupApiNative.CrNoSuchDevinst;

        return new RawDeviceRecord
        {
            InstanceId = ReadInstanceId(set, ref data),
            FriendlyName = ReadString(set, ref data, DevPropKeys.FriendlyName, ref buffer),
            Description = ReadString(set, ref data, DevPropKeys.DeviceDesc, ref buffer),
            Manufacturer = ReadString(set, ref data, DevPropKeys.Manufacturer, ref buffer),
            HardwareIds = ReadStringList(set, ref data, DevPropKeys.HardwareIds, ref buffer),
            CompatibleIds = ReadStringList(set, ref data, DevPropKeys.CompatibleIds, ref buffer),
            ClassName = ReadString(set, ref data, DevPropKeys.Class, ref buffer),
            ClassGuid = ReadGuid(set, ref data, DevPropKeys.ClassGuid, ref buffer),
            Service = ReadString(set, ref data, DevPropKeys.Service, ref buffer),
            LocationInfo = ReadString(set, ref data, DevPropKeys.LocationInfo, ref buffer),
            DriverVersion = ReadString(set, ref data, DevPropKeys.DriverVersion, ref buffer),
            DriverDate = ReadFileTime(set, ref data, DevPropKeys.DriverDate, ref buffer),
            DriverProvider = ReadString(set, ref data, DevPropKeys.DriverProvider, ref buffer),
            InstallDate = ReadFileTime(set, ref data, DevPropKeys.InstallDate, ref buffer),
            InfName = ReadString(set, ref data, DevPropKeys.DriverInfPath, ref buffer),
            IsPresent = isPresent,

            // Diese Werte gelten nur dann als "gelesen", wenn CM_Get_DevNode_Status erfolgreich war.
            // Sonst sind StatusFlags = null und ProblemCode = 0.
            StatusFlags = status == 0 ? statusFlags : null,
            ProblemCode = status == 0 ? problem : 0,
        };
    }

    /// <summary>Gerätekategorie zur GUID (z. B. <c>Display</c>); <c>null</c> ohne verwertbares Ergebnis.</summary>
    private static string? ReadClassName(Guid classGuid)
    {
        // A 64-character first attempt; on ErrorInsufficientBuffer the call is repeated with the
        // size SetupAPI reports.
        char[] classBuffer = new char[64];

        if (!SetupApiNative.SetupDiClassNameFromGuid(ref classGuid, classBuffer, (uint)classBuffer.Length, out uint requiredClassSize))
        {
            if (Marshal.GetLastPInvokeError() != SetupApiNative.ErrorInsufficientBuffer)
            {
                return null;
            }

            classBuffer = new char[requiredClassSize];
            if (!SetupApiNative.SetupDiClassNameFromGuid(ref classGuid, classBuffer, (uint)classBuffer.Length, out _))
            {
                return null;
            }
        }

        // new string(char[]) takes the whole array, so the unused NUL padding is cut off, e.g.
        // "Display" in 64 chars leaves 7 chars plus 57 NULs, giving "Display".
        string name = new string(classBuffer).TrimEnd('\0').Trim();
        return name.Length > 0 ? name : null;
    }

    /// <summary>Instanzpfad eines Geräts; <c>null</c>, wenn er nicht gelesen werden konnte.</summary>
    private static string? ReadInstanceId(SafeDeviceInfoSetHandle set, ref SetupApiNative.SpDevinfoData data)
    {
        char[] idBuffer = new char[256];

        if (!SetupApiNative.SetupDiGetDeviceInstanceId(set, ref data, idBuffer, (uint)idBuffer.Length, out uint required))
        {
            if (Marshal.GetLastPInvokeError() != SetupApiNative.ErrorInsufficientBuffer)
            {
                return null;
            }

            idBuffer = new char[required];
            if (!SetupApiNative.SetupDiGetDeviceInstanceId(set, ref data, idBuffer, (uint)idBuffer.Length, out _))
            {
                return null;
            }
        }

        // Only trailing NULs are removed here, not whitespace as for class names.
        string id = new string(idBuffer).TrimEnd('\0');
        return id.Length > 0 ? id : null;
    }

    /// <summary>Liest eine rohe Eigenschaft und prüft ihren Typ; gibt die Byte-Anzahl zurück oder <c>-1</c>.</summary>
    private static int ReadRaw(
        SafeDeviceInfoSetHandle set,
        ref SetupApiNative.SpDevinfoData data,
        SetupApiNative.DevPropKey key,
        uint expectedType,
        ref byte[] buffer)
    {
        // On success, required holds the byte size of the value and actualType holds its property
        // type.
        if (!SetupApiNative.SetupDiGetDeviceProperty(set, ref data, ref key, out uint actualType, buffer, (uint)buffer.Length, out uint required, 0))
        {
            if (Marshal.GetLastPInvokeError() != SetupApiNative.ErrorInsufficientBuffer)
            {
                return -1;
            }

            // The buffer is replaced by an array of exactly the required size, and because it is
            // passed by ref the caller keeps the larger array.
            buffer = new byte[required];
            if (!SetupApiNative.SetupDiGetDeviceProperty(set, ref data, ref key, out actualType, buffer, (uint)buffer.Length, out required, 0))
            {
                return -1;
            }
        }

        // A type mismatch yields -1 even when data was read, so callers never interpret bytes as
        // the wrong type.
        return actualType == expectedType ? (int)required : -1;
    }

    private static string? ReadString(SafeDeviceInfoSetHandle set, ref SetupApiNative.SpDevinfoData data, SetupApiNative.DevPropKey key, ref byte[] buffer)
    {
        int bytes = ReadRaw(set, ref data, key, SetupApiNative.DevpropTypeString, ref buffer);
        if (bytes <= 0)
        {
            return null;
        }

        // Only the first bytes are decoded, because the buffer may still hold leftovers of a
        // longer earlier value; e.g. "Intel" plus terminator is 12 bytes, six UTF-16 chars,
        // trimmed to "Intel".
        string value = Encoding.Unicode.GetString(buffer, 0, bytes).TrimEnd('\0').Trim();
        return value.Length > 0 ? value : null;
    }

    private static IReadOnlyList<string>? ReadStringList(SafeDeviceInfoSetHandle set, ref SetupApiNative.SpDevinfoData data, SetupApiNative.DevPropKey key, ref byte[] buffer)
    {
        int bytes = ReadRaw(set, ref data, key, SetupApiNative.DevpropTypeStringList, ref buffer);
        if (bytes <= 0)
        {
            return null;
        }

        string text = Encoding.Unicode.GetString(buffer, 0, bytes);
        // The list is NUL-separated and ends in a double NUL, so "A\0B\0\0" becomes ["A","B"] in
        // order; a list holding only empty or blank entries yields an empty array, not null.
        return text.Split('\0', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static Guid? ReadGuid(SafeDeviceInfoSetHandle set, ref SetupApiNative.SpDevinfoData data, SetupApiNative.DevPropKey key, ref byte[] buffer)
    {
        int bytes = ReadRaw(set, ref data, key, SetupApiNative.DevpropTypeGuid, ref buffer);
        // Anything other than exactly 16 bytes gives null; the span constructor reads the bytes in
        // the layout of the Windows GUID structure.
        return bytes == 16 ? new Guid(buffer.AsSpan(0, 16)) : null;
    }

    /// <summary>Datum im Dateizeit-Format (Windows FILETIME); <c>null</c>, wenn Windows keines liefert.</summary>
    private static DateTimeOffset? ReadFileTime(SafeDeviceInfoSetHandle set, ref SetupApiNative.SpDevinfoData data, SetupApiNative.DevPropKey key, ref byte[] buffer)
    {
        int bytes = ReadRaw(set, ref data, key, SetupApiNative.DevpropTypeFileTime, ref buffer);
        // A FILETIME is exactly 8 bytes, counting 100-nanosecond intervals since 1601 in UTC.
        if (bytes != sizeof(long))
        {
            return null;
        }

        long ticks = BitConverter.ToInt64(buffer, 0);
        // Zero, which would mean 1601-01-01, and negative values are treated as no date.
        if (ticks <= 0)
        {
            return null;
        }

        try
        {
            // FromFileTimeUtc yields UTC, so the offset is zero; values past DateTime.MaxValue
            // throw and are caught below.
            return new DateTimeOffset(DateTime.FromFileTimeUtc(ticks), TimeSpan.Zero);
        }
        catch (ArgumentOutOfRangeException)
        {
            // Nicht darstellbare Zeitwerte gelten als "kein Wert".
            return null;
        }
    }
}
