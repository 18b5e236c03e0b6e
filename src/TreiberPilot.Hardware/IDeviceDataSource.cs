namespace TreiberPilot.Hardware;

/// <summary>Liefert die Rohdaten aller Geräte, die Windows kennt, auch der nicht angeschlossenen.</summary>
public interface IDeviceDataSource
{
    IReadOnlyList<RawDeviceRecord> ReadDevices(CancellationToken cancellationToken);
}
