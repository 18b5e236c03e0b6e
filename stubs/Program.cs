// The stand-in programs for Windows tools, started by the scripts StandInPrograms puts on PATH:
// the first argument names the tool.
using TreiberPilot.Stubs;

return args.FirstOrDefault() switch
{
    "pnputil" => PnpUtilStandIn.Run(MachineFolder.FromEnvironment(), args[1..], Console.Out),
    _ => Usage(),
};

static int Usage()
{
    Console.Error.WriteLine("Aufruf: TreiberPilot.Stubs pnputil <Argumente>");
    return 2;
}
