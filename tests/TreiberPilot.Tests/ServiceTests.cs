/*
 * Drives the pipe service end to end. A host is built on a prepared machine folder, the real pipe
 * client asks it for service state, minidumps and system tool runs, and raw pipe writes probe its
 * error replies. Only one tool or installation may run at a time, so a second request made while
 * SFC reports progress gets a busy answer. Every test stops the service in finally, so the pipe
 * server ends even when an assertion fails.
 */
using System.IO.Pipes;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using TreiberPilot.Core.Models;
using TreiberPilot.Ipc;
using TreiberPilot.Stubs;

namespace TreiberPilot.Tests;

[Collection("Machine")]
public sealed class ServiceTests
{
    /// <summary>Reports synchronously, so the test sees a progress message while the service still runs the tool.</summary>
    private sealed class Recorder : IProgress<string>
    {
        /// <summary>
        /// Holds every message in arrival order.
        /// </summary>
        public List<string> Messages { get; } = [];
        /// <summary>
        /// Completes on the first report. TrySetResult keeps later reports from throwing.
        /// </summary>
        public TaskCompletionSource First { get; } = new();

        public void Report(string value)
        {
            Messages.Add(value);
            First.TrySetResult();
        }
    }

    [Fact]
    public async Task AppAsksTheRunningServiceForStatusMinidumpsAndSystemTools()
    {
        using var host = new TestHost();
        // The two dump files are one day apart, and the tool list names one system file that the
        // tool run reports on.
        var minidumps = Directory.CreateDirectory(Path.Combine(host.Machine.Path, ServiceStandInHost.MinidumpFolder)).FullName;
        var crash = new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero);
        File.WriteAllBytes(Path.Combine(minidumps, "050124-1.dmp"), DiagnosticsTests.MadeUpDump(crash));
        File.WriteAllBytes(Path.Combine(minidumps, "050224-1.dmp"), DiagnosticsTests.MadeUpDump(crash.AddDays(1)));
        host.Machine.Write(SystemToolStandIn.File, new SystemToolStandIn.SystemFiles([@"C:\Windows\System32\drivers\acpi.sys"]));
        using var service = ServiceStandInHost.Build(host.Machine);
        await service.StartAsync();
        var client = new PipeDriverInstallationClient(new StandInServiceControl(), NullLogger<PipeDriverInstallationClient>.Instance);
        try
        {
            Assert.Equal(InstallationServiceState.Running, await client.GetServiceStateAsync(CancellationToken.None));

            var dumps = await client.ReadMinidumpsAsync(CancellationToken.None);
            Assert.True(dumps.Available);
            // The crash times are sorted before comparing, so the order in which the service lists
            // the dumps does not matter.
            Assert.Equal([crash, crash.AddDays(1)], dumps.Dumps.Select(d => d.CrashTime).Order());
            Assert.All(dumps.Dumps, d => Assert.Equal(0x133u, d.BugCheck!.Code));

            var progress = new Recorder();
            // The SFC run is started but not awaited. Waiting for its first progress message
            // guarantees that the service is mid-run when the DISM request arrives.
            var running = client.RunToolAsync(SystemTool.SfcVerify, false, progress, CancellationToken.None);
            await progress.First.Task;
            var busy = await client.RunToolAsync(SystemTool.DismCheckHealth, false, null, CancellationToken.None);
            var result = await running;

            Assert.StartsWith("Es läuft bereits eine Installation oder Prüfung.", busy.Summary);
            Assert.Equal(SystemToolVerdict.ProblemsFound, result.Verdict);
            Assert.Contains(progress.Messages, m => m.StartsWith("Systemdateien prüfen (SFC, nur prüfen) läuft", StringComparison.Ordinal));
            Assert.Contains("Windows Resource Protection found integrity violations.", string.Join("\n", result.OutputTail));

            // Repair with the second argument false ends as Failed. The same tool with true ends
            // as Repaired.
            var unconfirmed = await client.RunToolAsync(SystemTool.SfcRepair, false, null, CancellationToken.None);
            Assert.Equal(SystemToolVerdict.Failed, unconfirmed.Verdict);
            Assert.Equal(SystemToolVerdict.Repaired, (await client.RunToolAsync(SystemTool.SfcRepair, true, null, CancellationToken.None)).Verdict);
        }
        finally
        {
            await service.StopAsync();
        }
    }

    [Fact]
    public async Task ServiceRefusesUnknownActionsAndMalformedRequests()
    {
        using var host = new TestHost();
        using var service = ServiceStandInHost.Build(host.Machine);
        await service.StartAsync();
        // Opens a new connection per request and writes the bytes unchanged, so malformed input
        // reaches the service exactly as given. It then reads one response. ConnectAsync gives up
        // after 5000 ms.
        async Task<IpcResponse?> Send(byte[] line)
        {
            await using var pipe = new NamedPipeClientStream(".", PipeProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(5000);
            await pipe.WriteAsync(line);
            return await PipeProtocol.ReadAsync<IpcResponse>(pipe, CancellationToken.None);
        }

        // Serialises the request and ends it with a newline, which terminates a request on the
        // pipe.
        byte[] Request(IpcRequest request) => Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(request) + "\n");
        try
        {
            Assert.Equal("Aktion ist nicht erlaubt.", (await Send(Request(new IpcRequest(1, "FormatDisk"))))!.Error);
            // The JSON stops after "Action", and the newline then ends this unreadable request.
            Assert.Equal("Die Anfrage ist nicht lesbar.", (await Send("{\"Version\":1,\"Action\":\n"u8.ToArray()))!.Error);
            Assert.Equal("Die Protokollversion 2 wird nicht unterstützt.", (await Send(Request(new IpcRequest(2, IpcActions.Ping))))!.Error);
            // A valid action at version 1 without a tool name is refused as an unknown tool.
            Assert.Equal("Unbekanntes Systemwerkzeug.", (await Send(Request(new IpcRequest(1, IpcActions.RunSystemTool))))!.Error);
        }
        finally
        {
            await service.StopAsync();
        }
    }
}
