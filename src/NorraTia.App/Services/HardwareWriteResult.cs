/*
 * Reports a hardware write's outcome as a success flag, with an error message that is null on
 * success.
 */
namespace NorraTia.App.Services;

/// <summary>Result of a hardware write.</summary>
public sealed record HardwareWriteResult(bool Success, string? Error)
{
    public static HardwareWriteResult Ok() => new(true, null);

    public static HardwareWriteResult Fail(string error) => new(false, error);
}
