/*
 * Version text of the running application, plus a flag for development builds.
 */
namespace TreiberPilot.Core.Interfaces;

public interface IAppInfo
{
    string Version { get; }

    string InformationalVersion { get; }

    bool IsDevelopmentBuild { get; }
}
