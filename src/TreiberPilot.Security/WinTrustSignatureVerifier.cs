/*
 * Decides whether a file carries a valid Authenticode signature, or is listed in a signed catalog,
 * by calling WinVerifyTrust and turning the returned HRESULT into a SignatureStatus with a German
 * message. Both public checks pass through WithRevocation, which first verifies with revocation
 * checking for the whole chain and repeats the call without it only when the revocation servers
 * cannot be reached. Result then maps the code, logs failures and reads the signer certificate.
 * For catalog checks, the member file is hashed in a catalog admin context for the chosen
 * algorithm, and the hash, tag and file handle go to WinVerifyTrust. WithUnion owns the unmanaged
 * structure memory and always closes the WinVerifyTrust state after verifying.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;

namespace TreiberPilot.Security;

/// <summary>
/// Prüft Authenticode-Signaturen einzelner Dateien und die Zugehörigkeit einer Datei zu einem
/// signierten Katalog mit WinVerifyTrust, samt Sperrprüfung der ganzen Zertifikatskette.
/// </summary>
/// <remarks>Windows only: off Windows every answer is <see cref="SignatureStatus.Unknown"/>.</remarks>
public sealed class WinTrustSignatureVerifier(ILogger<WinTrustSignatureVerifier> logger) : IDriverSignatureVerifier
{
    public SignatureVerificationResult VerifyFile(string filePath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return NotOnWindows;
        }
        // Missing files are answered before WinVerifyTrust runs, so the result carries a not-found
        // message instead of a trust code.
        if (!File.Exists(filePath))
        {
            return Missing(filePath);
        }
        var (code, revocationChecked) = WithRevocation(revoke => TrustFile(filePath, revoke));
        // The file itself is passed as the signed file, so the signer shown is the one of its
        // embedded signature.
        return Result(code, revocationChecked, filePath, Path.GetFileName(filePath), member: false);
    }

    public SignatureVerificationResult VerifyCatalogMember(string catalogPath, string filePath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return NotOnWindows;
        }
        if (!File.Exists(catalogPath) || !File.Exists(filePath))
        {
            // The catalog is checked first, so when both are missing the message names the
            // catalog, not the member file.
            return Missing(File.Exists(catalogPath) ? filePath : catalogPath);
        }
        // Current catalogs list SHA-256 hashes; older ones still list SHA-1. A file that is not
        // found under its SHA-256 tag is looked up once more under its SHA-1 tag.
        var (code, revocationChecked) = WithRevocation(revoke => TrustCatalogMember(catalogPath, filePath, "SHA256", revoke));
        // The second lookup overwrites both the code and the revocation flag, so when it runs the
        // result always describes the SHA-1 attempt.
        if (IsNotInCatalog(code))
        {
            (code, revocationChecked) = WithRevocation(revoke => TrustCatalogMember(catalogPath, filePath, "SHA1", revoke));
        }
        // The catalog path is passed as the signed file, so the signer and thumbprint come from
        // the catalog's signature, not from the member file.
        return Result(code, revocationChecked, catalogPath, Path.GetFileName(filePath), member: true);
    }

    private static readonly SignatureVerificationResult NotOnWindows =
        new(SignatureStatus.Unknown, "", "", false, "Die Signaturprüfung mit WinVerifyTrust ist nur unter Windows möglich.");

    private static SignatureVerificationResult Missing(string path) =>
        new(SignatureStatus.Unknown, "", "", false, $"{Path.GetFileName(path)} wurde nicht gefunden.");

    /// <summary>
    /// Checks with revocation for the whole chain first. Only when the revocation servers cannot be
    /// reached is the check repeated without it, and the result says so.
    /// </summary>
    private static (int Code, bool RevocationChecked) WithRevocation(Func<bool, int> trust)
    {
        // Example: a first call returning CRYPT_E_REVOCATION_OFFLINE triggers a second call
        // without revocation; if that returns 0 the pair is (0, false) and is reported as signed
        // but unchecked. Any other first code is kept as it is, and RevocationChecked is true only
        // when that code is 0.
        var code = trust(true);
        return code is CERT_E_REVOCATION_FAILURE or CRYPT_E_REVOCATION_OFFLINE or CRYPT_E_NO_REVOCATION_CHECK
            ? (trust(false), false)
            : (code, code == 0);
    }

    private SignatureVerificationResult Result(int code, bool revocationChecked, string signedFile, string name, bool member)
    {
        if (code != 0)
        {
            // Only non-zero codes are logged, with the hex code so the raw WinVerifyTrust answer
            // can be looked up next to the translated status.
            logger.LogInformation("WinVerifyTrust {File} ({Signed}): 0x{Code:X8}", name, signedFile, code);
        }
        // Arms are tried in order, so for a catalog member TRUST_E_NOSIGNATURE means 'not in the
        // catalog', while for a single file the same code falls through to 'no signature'. Codes
        // not listed, including Win32 errors turned into HRESULTs, end as Invalid with the code in
        // the text.
        var (status, text) = code switch
        {
            0 => (SignatureStatus.Signed, revocationChecked
                ? "gültig signiert, Zertifikatskette auf Widerruf geprüft."
                : "gültig signiert; die Sperrprüfung war nicht möglich (keine Verbindung zu den Sperrlisten)."),
            _ when member && IsNotInCatalog(code) => (SignatureStatus.Unsigned, "steht nicht im Katalog."),
            TRUST_E_NOSIGNATURE or TRUST_E_SUBJECT_FORM_UNKNOWN or TRUST_E_PROVIDER_UNKNOWN => (SignatureStatus.Unsigned, "hat keine Signatur."),
            CERT_E_REVOKED => (SignatureStatus.Revoked, "ist mit einem widerrufenen Zertifikat signiert."),
            TRUST_E_EXPLICIT_DISTRUST or TRUST_E_SUBJECT_NOT_TRUSTED or CERT_E_UNTRUSTEDROOT or CERT_E_UNTRUSTEDTESTROOT
                or CERT_E_CHAINING or CERT_E_EXPIRED or CERT_E_WRONG_USAGE
                => (SignatureStatus.Untrusted, "ist signiert, aber das Zertifikat ist nicht vertrauenswürdig."),
            TRUST_E_BAD_DIGEST or TRUST_E_CERT_SIGNATURE or CRYPT_E_HASH_VALUE
                => (SignatureStatus.Invalid, member ? "weicht vom Katalog ab (verändert)." : "wurde nach dem Signieren verändert."),
            _ => (SignatureStatus.Invalid, $"konnte nicht bestätigt werden (WinVerifyTrust 0x{code:X8})."),
        };
        // Unsigned results never read a certificate; for every other status the signer may still
        // come back empty when no certificate can be read.
        var (signer, thumbprint) = status == SignatureStatus.Unsigned ? ("", "") : Signer(signedFile);
        var by = signer.Length > 0 ? $" (Signatur von {signer})" : "";
        // The result's revocation flag is true only for a Signed status whose revocation check
        // actually ran; catalog results name the member and the catalog file.
        return new SignatureVerificationResult(status, signer, thumbprint, revocationChecked && status == SignatureStatus.Signed,
            member ? $"{name} laut Katalog {Path.GetFileName(signedFile)}{by}: {text}" : $"{name}{by}: {text}");
    }

    /// <summary>The certificate of the embedded signature, or of the catalog's signature.</summary>
    private static (string Name, string Thumbprint) Signer(string signedFile)
    {
        try
        {
            // CreateFromSignedFile is marked obsolete only because it loads certificate data; it is
            // still the framework's way to read the signer of a signed file or catalog.
#pragma warning disable SYSLIB0057
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(signedFile));
#pragma warning restore SYSLIB0057
            // SimpleName gives the subject's display name and Thumbprint its hash in hex; both are
            // shown to the user or returned without further checks here.
            return (certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false), certificate.Thumbprint);
        }
        catch (CryptographicException)
        {
            // A file whose signer cannot be read yields empty name and thumbprint, which Result
            // treats as no signer to mention.
            return ("", "");
        }
    }

    /// <summary>
    /// Treats both codes as 'file not listed in the catalog': they trigger the SHA-1 retry and, for
    /// members, the 'steht nicht im Katalog' message.
    /// </summary>
    private static bool IsNotInCatalog(int code) => code is TRUST_E_NOSIGNATURE or CRYPT_E_NOT_FOUND;

    private static int TrustFile(string filePath, bool revoke)
    {
        // Only the path is set; hFile and pgKnownSubject stay zero, so WinVerifyTrust opens the
        // file and determines the subject type itself.
        var info = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = filePath };
        return WithUnion(info, WTD_CHOICE_FILE, revoke);
    }

    private static int TrustCatalogMember(string catalogPath, string filePath, string hashAlgorithm, bool revoke)
    {
        // The algorithm name decides which hash the context computes, so each lookup gets its own
        // context; on failure the last Win32 error is returned as an HRESULT for Result to map.
        if (!CryptCATAdminAcquireContext2(out var catAdmin, IntPtr.Zero, hashAlgorithm, IntPtr.Zero, 0))
        {
            return Marshal.GetHRForLastWin32Error();
        }
        var hashHandle = default(GCHandle);
        try
        {
            // FileShare.Read lets others read but not write while this stream is open, so the
            // hashed bytes and the handle handed to WinVerifyTrust refer to the same content.
            using var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            uint size = 0;
            // The first call only reports the hash length.
            CryptCATAdminCalcHashFromFileHandle2(catAdmin, file.SafeFileHandle, ref size, null, 0);
            var hash = new byte[size];
            // A zero size from the first call counts as failure; after the second call, size
            // rather than hash.Length bounds the tag and the hash length passed on.
            if (size == 0 || !CryptCATAdminCalcHashFromFileHandle2(catAdmin, file.SafeFileHandle, ref size, hash, 0))
            {
                return Marshal.GetHRForLastWin32Error();
            }
            // Pinned so that the address stored in pbCalculatedFileHash stays valid while
            // WinVerifyTrust reads it; the finally block frees it only if this allocation
            // happened.
            hashHandle = GCHandle.Alloc(hash, GCHandleType.Pinned);
            var info = new WINTRUST_CATALOG_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_CATALOG_INFO>(),
                pcwszCatalogFilePath = catalogPath,
                // The catalog names its members by the upper-case hex string of their hash.
                pcwszMemberTag = Convert.ToHexString(hash, 0, (int)size),
                pcwszMemberFilePath = filePath,
                hMemberFile = file.SafeFileHandle.DangerousGetHandle(),
                pbCalculatedFileHash = hashHandle.AddrOfPinnedObject(),
                cbCalculatedFileHash = size,
                hCatAdmin = catAdmin,
            };
            // Any error from this call comes back as its HRESULT and goes through the same mapping
            // as a file check.
            return WithUnion(info, WTD_CHOICE_CATALOG, revoke);
        }
        finally
        {
            if (hashHandle.IsAllocated)
            {
                hashHandle.Free();
            }
            // Runs on every path, including the early returns after a failed hash; the context was
            // acquired before the try, so it is always valid here.
            CryptCATAdminReleaseContext(catAdmin, 0);
        }
    }

    /// <summary>Runs WinVerifyTrust with the given file or catalog structure and closes its state.</summary>
    private static int WithUnion<T>(T union, uint choice, bool revoke) where T : struct
    {
        // The structure is copied into unmanaged memory because WINTRUST_DATA holds only a pointer
        // to it; its string fields become native strings that DestroyStructure frees later.
        var pointer = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
        Marshal.StructureToPtr(union, pointer, fDeleteOld: false);
        // Copied into a local because WinVerifyTrust takes the action GUID by reference.
        var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
        var data = new WINTRUST_DATA
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
            dwUIChoice = WTD_UI_NONE,
            fdwRevocationChecks = revoke ? WTD_REVOKE_WHOLECHAIN : WTD_REVOKE_NONE,
            dwUnionChoice = choice,
            pUnion = pointer,
            dwStateAction = WTD_STATEACTION_VERIFY,
            dwProvFlags = revoke ? WTD_REVOCATION_CHECK_CHAIN : WTD_REVOCATION_CHECK_NONE,
        };
        try
        {
            // With WTD_UI_NONE set, no dialog is shown, so the check can run inside a service.
            return WinVerifyTrust(NoInteractiveUser, ref action, ref data);
        }
        finally
        {
            // The close call reuses the same data, whose hWVTStateData the verify call filled in,
            // so the state WinVerifyTrust kept is released; it runs even when verification threw.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(NoInteractiveUser, ref action, ref data);
            // DestroyStructure frees the native strings written by StructureToPtr before the block
            // itself is released; the reverse order would leak them.
            Marshal.DestroyStructure<T>(pointer);
            Marshal.FreeHGlobal(pointer);
        }
    }

    // wintrust.h / winerror.h
    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private static readonly IntPtr NoInteractiveUser = new(-1);
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_REVOKE_WHOLECHAIN = 1;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_CHOICE_CATALOG = 2;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_REVOCATION_CHECK_NONE = 0x10;
    private const uint WTD_REVOCATION_CHECK_CHAIN = 0x40;

    private const int TRUST_E_PROVIDER_UNKNOWN = unchecked((int)0x800B0001);
    private const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003);
    private const int TRUST_E_SUBJECT_NOT_TRUSTED = unchecked((int)0x800B0004);
    private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
    private const int CERT_E_EXPIRED = unchecked((int)0x800B0101);
    private const int CERT_E_UNTRUSTEDROOT = unchecked((int)0x800B0109);
    private const int CERT_E_CHAINING = unchecked((int)0x800B010A);
    private const int CERT_E_REVOKED = unchecked((int)0x800B010C);
    private const int CERT_E_UNTRUSTEDTESTROOT = unchecked((int)0x800B010D);
    private const int CERT_E_REVOCATION_FAILURE = unchecked((int)0x800B010E);
    private const int CERT_E_WRONG_USAGE = unchecked((int)0x800B0110);
    private const int TRUST_E_EXPLICIT_DISTRUST = unchecked((int)0x800B0111);
    private const int CRYPT_E_HASH_VALUE = unchecked((int)0x80091007);
    private const int CRYPT_E_NOT_FOUND = unchecked((int)0x80092004);
    private const int CRYPT_E_NO_REVOCATION_CHECK = unchecked((int)0x80092012);
    private const int CRYPT_E_REVOCATION_OFFLINE = unchecked((int)0x80092013);
    private const int TRUST_E_CERT_SIGNATURE = unchecked((int)0x80096004);
    private const int TRUST_E_BAD_DIGEST = unchecked((int)0x80096010);

    /// <summary>
    /// Field order and sizes follow the native WINTRUST_DATA; cbStruct is set from Marshal.SizeOf
    /// so the native side can tell which layout it receives.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pUnion;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Same layout rule as WINTRUST_DATA: the strings are marshalled as wide-character pointers,
    /// and hCatAdmin must be the context that computed the hash.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_CATALOG_INFO
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszCatalogFilePath;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszMemberTag;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszMemberFilePath;
        public IntPtr hMemberFile;
        public IntPtr pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public IntPtr pcCatalogContext;
        public IntPtr hCatAdmin;
    }

    /// <summary>
    /// Returns the HRESULT directly instead of setting the last error, which is why SetLastError is
    /// not used here.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptCATAdminAcquireContext2(
        out IntPtr phCatAdmin, IntPtr pgSubsystem, string pwszHashAlgorithm, IntPtr pStrongHashPolicy, uint dwFlags);

    /// <summary>
    /// Called twice: first with a null buffer so that pcbHash reports the length, then with a
    /// buffer of that length.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(
        IntPtr hCatAdmin, SafeFileHandle hFile, ref uint pcbHash, byte[]? pbHash, uint dwFlags);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern bool CryptCATAdminReleaseContext(IntPtr hCatAdmin, uint dwFlags);
}
