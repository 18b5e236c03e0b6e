// The stand-in programs for Windows tools, started by the scripts StandInPrograms puts on PATH:
// the first argument names the tool. "service <machine folder>" starts the service here.
using TreiberPilot.Stubs;

return args.FirstOrDefault() switch
{
    "pnputil" => PnpUtilStandIn.Run(MachineFolder.FromEnvironment(), args[1..], Console.Out),
    "sfc" => SystemToolStandIn.Sfc(MachineFolder.FromEnvironment(), args[1..], Console.OpenStandardOutput()),
    "dism" => SystemToolStandIn.Dism(MachineFolder.FromEnvironment(), args[1..], Console.Out),
    "schtasks" => SchtasksStandIn.Run(MachineFolder.FromEnvironment(), args[1..], Console.Out, Console.Error),
    "service" when args.Length == 2 => await ServiceStandInHost.RunAsync(new MachineFolder(args[1])),
    _ => Usage(),
};

static int Usage()
{
    Console.Error.WriteLine("Aufruf: TreiberPilot.Stubs service <Maschinenordner> | pnputil|sfc|dism <Argumente>");
    return 2;
}
