/*
 * Per-item backup state; Succeeded is zero, so a default value reads as success.
 */
namespace TreiberPilot.Core.Models;

public enum BackupItemState
{
    Succeeded = 0,
    Failed = 1,
    Skipped = 2,
}
