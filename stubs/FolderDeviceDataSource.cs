// Stand-in for the SetupAPI device list (SetupApiDeviceSource): the devices of the machine
// folder's devices.json, in the raw form SetupAPI delivers them.
using TreiberPilot.Hardware;

namespace TreiberPilot.Stubs;

public sealed class FolderDeviceDataSource(MachineFolder machine) : IDeviceDataSource
{
    public IReadOnlyList<RawDeviceRecord> ReadDevices(CancellationToken cancellationToken) =>
        machine.Read<List<RawDeviceRecord>>(MachineFolder.DevicesFile) ?? [];
}
