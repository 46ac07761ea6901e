namespace NorraTia.Application.Common;

/// <summary>
/// Machine-readable failure codes carried by <see cref="Result{T}.ErrorCode"/>.
/// </summary>
public static class ErrorCodes
{
    public const string PermissionDenied = "PERMISSION_DENIED";
}
