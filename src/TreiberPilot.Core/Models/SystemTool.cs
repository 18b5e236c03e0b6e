/*
 * Five system tools: the SFC and DISM check and scan variants come first, and the repair and
 * restore variants are at 3 and 4.
 */
namespace TreiberPilot.Core.Models;

public enum SystemTool
{
    SfcVerify = 0,
    DismCheckHealth = 1,
    DismScanHealth = 2,
    SfcRepair = 3,
    DismRestoreHealth = 4,
}
