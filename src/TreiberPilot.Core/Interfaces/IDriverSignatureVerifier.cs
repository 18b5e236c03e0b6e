/*
 * Synchronous signature checks, either of a file on its own or of a file as a member of a given
 * catalog.
 */
using TreiberPilot.Core.Models;

namespace TreiberPilot.Core.Interfaces;

public interface IDriverSignatureVerifier
{
    SignatureVerificationResult VerifyFile(string filePath);

    SignatureVerificationResult VerifyCatalogMember(string catalogPath, string filePath);
}
