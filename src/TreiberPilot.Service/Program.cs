using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TreiberPilot.Service;
using TreiberPilot.Service.Installation;

// Der TreiberPilot-Dienst: läuft als Windows-Dienst unter LocalSystem und bedient die Pipe der App.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = ServiceConstants.ServiceName);
ServiceHost.ConfigureServices(builder.Services, new ServicePaths());
await builder.Build().RunAsync();
