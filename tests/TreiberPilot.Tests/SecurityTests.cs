/*
 * Checks the three security gates a driver package passes. The first gate signs and verifies a
 * downloaded zip: each test call rewrites the machine's signature list, so a package hash, a
 * catalog hash and the catalog's member hashes decide which check fails first. The second gate
 * checks packages already in the driver store against their catalog. The third gate is the
 * extractor, which must refuse damaged, escaping or oversized archives before anything stays on
 * disk.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SharpCompress.Common;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Security;
using TreiberPilot.Stubs;

namespace TreiberPilot.Tests;

/// <summary>
/// Placing the class in the xUnit "Machine" collection keeps it from running in parallel with other
/// classes of that collection.
/// </summary>
[Collection("Machine")]
public sealed class SecurityTests
{
    /// <summary>
    /// Other tests derive variants of this INF with plain string Replace on "32.0.15.6094",
    /// "CatalogFile=nv.cat" and "2684". Each of these substrings occurs only once here, and it must
    /// stay that way. The hardware ID matches the device used in the package test.
    /// </summary>
    internal const string Inf = """
        [Version]
        Class=Display
        DriverVer=01/15/2025,32.0.15.6094
        CatalogFile=nv.cat
        [Manufacturer]
        %NV%=NVIDIA,NTamd64
        [NVIDIA.NTamd64]
        %Gpu%=Section, PCI\VEN_10DE&DEV_2684
        [SourceDisksNames]
        1=%Disk%,,,""
        [SourceDisksFiles]
        nvlddmkm.sys=1
        [Strings]
        NV="NVIDIA"
        nv="NVIDIA"
        Gpu="GeForce RTX 4090"
        Disk="Disk"
        """;

    /// <summary>
    /// Writes the entries in the given order into a new zip with a random 32-hex-digit name, and
    /// returns its path. Entry names are used as given, so a test can build names such as "../x".
    /// The archive is disposed, and so written out, as the method returns, so the file is complete
    /// before the caller reads it.
    /// </summary>
    internal static string Zip(string folder, params (string Name, byte[] Data)[] entries)
    {
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, data) in entries)
        {
            // Each entry stream is disposed within its iteration, because an archive in Create
            // mode allows only one open entry stream at a time.
            using var stream = zip.CreateEntry(name).Open();
            stream.Write(data);
        }
        return path;
    }

    /// <summary>A 7-Zip archive with one file, Display.Driver/nv.inf, holding "inf" (made with 7z a).</summary>
    private const string SevenZipWithInf =
        "N3q8ryccAATMR5HgBwAAAAAAAAByAAAAAAAAAAcWGagBAAJpbmYAAQQGAAEJBwAHCwEAASEhAQAMAwAICgH5q+jnAAAFARkMAAAAAAAAAAAAAAAAES0ARABpAHMAcABs" +
        "AGEAeQAuAEQAcgBpAHYAZQByAC8AbgB2AC4AaQBuAGYAAAAUCgEAxfuOriKM3QEVBgEAIICkgQAA";

    /// <summary>
    /// Gives uppercase hex SHA-256 values. Signature lists match files and catalog members by these
    /// content hashes, not by name.
    /// </summary>
    internal static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    [Fact]
    public async Task PackageSignaturesDecideWhetherADownloadIsTrusted()
    {
        using var host = new TestHost(withWindowsStandIns: true);
        byte[] inf = Encoding.UTF8.GetBytes(Inf), cat = "catalog"u8.ToArray(), sys = "driver"u8.ToArray();
        var package = Zip(host.Root, ("Display.Driver/nv.inf", inf), ("Display.Driver/nv.cat", cat),
            ("Display.Driver/nvlddmkm.sys", sys), ("setup.exe", "setup"u8.ToArray()));
        var candidate = new DriverCandidate { Source = "NVIDIA", Version = "32.0.15.6094" };
        var device = new HardwareDevice { Id = "GPU", DeviceName = "GeForce", HardwareIds = [@"PCI\VEN_10DE&DEV_2684"] };
        var validator = host.Get<IDriverSecurityService>();

        // Replaces the whole signature list on every call. packageSigner signs the hash of the
        // entire zip. A null catalogSigner leaves the catalog unsigned. members are the contents
        // the catalog lists, so leaving one out makes that file unlisted.
        Task<PackageVerification> Verify(string packageSigner, string? catalogSigner, params byte[][] members)
        {
            var files = new List<FileSignature> { new(Sha(File.ReadAllBytes(package)), packageSigner) };
            if (catalogSigner is not null)
            {
                files.Add(new(Sha(cat), catalogSigner));
            }
            host.Machine.Write(MachineFolder.SignaturesFile, new SignatureList
            {
                Files = files,
                Catalogs = [new(Sha(cat), members.Select(Sha).ToList())],
            });
            return validator.VerifyAsync(package, new Uri("https://us.download.nvidia.com/nv.zip"), candidate, device,
                Path.Combine(host.Root, "work"), CancellationToken.None);
        }

        // Each case breaks exactly one input and expects that check's name as the first failure. A
        // foreign package signer fails first, even though the catalog and its members are fine.
        var foreign = await Verify("Contoso Ltd.", SecurePackageValidator.WhqlSigner, inf, sys);
        Assert.Equal("Signatur des Pakets", foreign.FirstFailure?.Name);

        var unsignedCatalog = await Verify("NVIDIA Corporation", null, inf, sys);
        Assert.Equal("Treiberkatalog", unsignedCatalog.FirstFailure?.Name);

        // The catalog lists only the INF, so the driver binary is unlisted and its name must
        // appear in the failure details.
        var notListed = await Verify("NVIDIA Corporation", SecurePackageValidator.WhqlSigner, inf);
        Assert.Equal("Dateien im Katalog", notListed.FirstFailure?.Name);
        Assert.Contains("nvlddmkm.sys", notListed.FirstFailure!.Details);

        var whql = await Verify("NVIDIA Corporation", SecurePackageValidator.WhqlSigner, inf, sys);
        Assert.True(whql.IsTrusted);
        // Checks may pass or be skipped, but none may fail.
        Assert.All(whql.Checks, c => Assert.NotEqual(PackageCheckState.Failed, c.State));
        // The package is extracted under work/Treiber with its inner folders kept, and setup.exe
        // at the archive root is not extracted.
        Assert.Equal(Path.Combine(host.Root, "work", "Treiber", "Display.Driver", "nv.inf"), whql.InfPath);
        Assert.False(File.Exists(Path.Combine(host.Root, "work", "Treiber", "setup.exe")));
    }

    [Fact]
    public async Task InstalledPackagesAreCheckedAgainstTheirSignedCatalog()
    {
        using var host = new TestHost(withWindowsStandIns: true);
        byte[] cat = "catalog"u8.ToArray(), sys = "driver"u8.ToArray();
        var infs = new List<byte[]>();
        // Each call writes a package into its own folder, with the version substituted. When
        // withCatalog is false, it also drops the CatalogFile line and the .cat file. It then adds
        // the package through PnpUtilStandIn, expects exit code 0 and returns the store entry
        // added last.
        StoreDriver Add(string version, bool withCatalog)
        {
            var folder = Directory.CreateDirectory(Path.Combine(host.Root, version)).FullName;
            var inf = Encoding.UTF8.GetBytes(Inf.Replace("32.0.15.6094", version).Replace("CatalogFile=nv.cat", withCatalog ? "CatalogFile=nv.cat" : ""));
            infs.Add(inf);
            File.WriteAllBytes(Path.Combine(folder, "nv.inf"), inf);
            File.WriteAllBytes(Path.Combine(folder, "nvlddmkm.sys"), sys);
            if (withCatalog)
            {
                File.WriteAllBytes(Path.Combine(folder, "nv.cat"), cat);
            }

            Assert.Equal(0, PnpUtilStandIn.Run(host.Machine, ["/add-driver", Path.Combine(folder, "nv.inf")], TextWriter.Null));
            return host.Machine.Read<List<StoreDriver>>(MachineFolder.DriverStoreFile)!.Last();
        }

        var drivers = new[] { Add("32.0.15.6094", true), Add("32.0.15.6636", true), Add("31.0.15.4633", false) };
        // All three packages share the same catalog bytes and so one hash, signed by the WHQL
        // signer. The catalog lists every INF plus the driver binary.
        host.Machine.Write(MachineFolder.SignaturesFile, new SignatureList
        {
            Files = [new(Sha(cat), SecurePackageValidator.WhqlSigner)],
            Catalogs = [new(Sha(cat), [.. infs.Select(Sha), Sha(sys)])],
        });
        // BackupTests.Flip is applied to the stored driver binary of the second package. The test
        // then expects that file to no longer be in the catalog.
        BackupTests.Flip(Path.Combine(drivers[1].FilesPath(host.Machine), "nvlddmkm.sys"));
        var checker = host.Get<IInstalledDriverSignatureChecker>();

        var results = new List<InstalledSignatureCheck>();
        foreach (var driver in drivers)
        {
            results.Add(await checker.VerifyAsync(driver.PublishedName, driver.OriginalName, CancellationToken.None));
        }

        // Results stay in package order. The intact package is Signed and the altered one Invalid.
        // The package without a CatalogFile line is Unsigned, even though its INF hash is listed.
        Assert.Equal([SignatureStatus.Signed, SignatureStatus.Invalid, SignatureStatus.Unsigned], results.Select(r => r.Status));
        Assert.Contains("nvlddmkm.sys laut Katalog nv.cat: steht nicht im Katalog", results[1].Details);
    }

    [Fact]
    public void ExtractorRefusesBrokenEscapingAndOversizedArchives()
    {
        var folder = Directory.CreateTempSubdirectory("treiberpilot-extract").FullName;
        try
        {
            // The limits are 1000 bytes in total, 3 entries and a path depth of 3. Each refused
            // archive below exceeds exactly one of them.
            var extractor = new SafePackageExtractor(maxTotalBytes: 1000, maxEntries: 3, maxDepth: 3);
            var target = Path.Combine(folder, "out");
            ExtractionResult Extract(string package) => extractor.Extract(package, target, null, CancellationToken.None);
            // An unsafePackage refusal must raise UnsafePackageException. A damaged archive must
            // raise a read error instead. In both cases the target folder must not exist
            // afterwards.
            void Refused(string package, bool unsafePackage)
            {
                var error = Assert.ThrowsAny<Exception>(() => Extract(package));
                Assert.True(unsafePackage ? error is UnsafePackageException
                    : error is InvalidOperationException or IOException or SharpCompressException, error.ToString());
                Assert.False(Directory.Exists(target));
            }

            // 600 + 400 bytes hits the byte limit exactly, and a/b/c.sys hits the depth limit
            // exactly, so the limits are inclusive. The target is deleted because Refused later
            // asserts that it is absent.
            var fine = Zip(folder, ("a/b/c.sys", new byte[600]), ("a/d.inf", new byte[400]));
            Assert.Equal(new ExtractionResult(2, 1000), Extract(fine));
            Directory.Delete(target, recursive: true);

            // A self-extracting package as NVIDIA ships it: program code, then a 7-Zip archive holding Display.Driver/nv.inf.
            var sfx = Path.Combine(folder, "treiber.exe");
            // An executable header and 5000 zero bytes precede the archive, so the extractor has
            // to find the archive inside the file. With the vendor include filter it yields 1
            // entry of 3 bytes.
            File.WriteAllBytes(sfx, [.. "MZ"u8, .. new byte[5000], .. Convert.FromBase64String(SevenZipWithInf)]);
            Assert.Equal(new ExtractionResult(1, 3), extractor.Extract(sfx, target, SecurePackageValidator.IncludeFilter("NVIDIA"), CancellationToken.None));
            Assert.Equal("inf", File.ReadAllText(Path.Combine(target, "Display.Driver", "nv.inf")));
            Directory.Delete(target, recursive: true);

            var bytes = File.ReadAllBytes(fine);
            // Cutting the valid zip in half must fail as a read error, not as an unsafe package.
            File.WriteAllBytes(fine, bytes[..(bytes.Length / 2)]);
            Refused(fine, unsafePackage: false);

            // Four entries exceed maxEntries 3, and 1001 bytes exceed maxTotalBytes 1000.
            Refused(Zip(folder, ("a", []), ("b", []), ("c", []), ("d", [])), unsafePackage: true);
            Refused(Zip(folder, ("big.sys", new byte[1001])), unsafePackage: true);
            // a/b/c/d.sys has four path segments, one more than the allowed depth.
            Refused(Zip(folder, ("a/b/c/d.sys", [])), unsafePackage: true);
            // ok.inf comes first, so the refusal must also remove what was already written. "../x"
            // would resolve from out to folder/x.
            Refused(Zip(folder, ("ok.inf", []), ("../x", [1])), unsafePackage: true);
            Assert.False(File.Exists(Path.Combine(folder, "x")));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
