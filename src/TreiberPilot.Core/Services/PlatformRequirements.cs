/*
 * Decides whether TreiberPilot can run on an operating system. IsCurrentSystemSupported rejects
 * non-Windows platforms first, then hands the running OS version and bitness to IsSupported.
 * IsSupported rejects 32-bit systems and Windows builds below MinimumWindowsBuild, and puts a
 * German reason text in the out parameter whenever it returns false.
 */
using System;

namespace TreiberPilot.Core.Services
{
    public static class PlatformRequirements
    {
        public const int MinimumWindowsBuild = 22000;

        public static bool IsSupported(Version osVersion, bool is64BitOperatingSystem, out string? reason)
        {
            ArgumentNullException.ThrowIfNull(osVersion);
            reason = null;

            if (!is64BitOperatingSystem)
            {
                reason = "TreiberPilot benötigt ein 64-Bit-Windows.";
                return false;
            }

            // Any major version below 10 fails, as does major 10 with a build below 22000:
            // 10.0.19045 is rejected and 10.0.22631 passes. A major version above 10 passes
            // whatever its build.
            if (osVersion.Major < 10 || (osVersion.Major == 10 && osVersion.Build < MinimumWindowsBuild))
            {
                reason = $"TreiberPilot benötigt Windows 11 (Build {MinimumWindowsBuild} oder neuer). Gefunden: {osVersion}.";
                return false;
            }

            return true;
        }

        /// <summary>Checks the running OS and gives the reason when it is not supported.</summary>
        public static bool IsCurrentSystemSupported(out string? reason)
        {
            // Checking the platform first means the Environment version values are only read on
            // Windows.
            if (!OperatingSystem.IsWindows())
            {
                reason = "TreiberPilot läuft ausschließlich unter Windows 11.";
                return false;
            }

            return IsSupported(Environment.OSVersion.Version, Environment.Is64BitOperatingSystem, out reason);
        }
    }
}
