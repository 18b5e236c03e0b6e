/*
 * Carries a step's result code, HRESULT and reboot flag, and checks the code for success.
 */
namespace TreiberPilot.Service.Installation;

public sealed record WindowsUpdateStepResult(int ResultCode, int HResult, bool RebootRequired = false)
{
    public const int Succeeded = 2;
    public const int SucceededWithErrors = 3;

    /// <summary>
    /// Only codes 2 and 3 pass, so 4 or any other value counts as failure.
    /// </summary>
    public bool IsSuccess => ResultCode is Succeeded or SucceededWithErrors;
}
