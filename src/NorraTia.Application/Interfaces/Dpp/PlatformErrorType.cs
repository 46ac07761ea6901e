/*
 * Classifies platform failures. An uninitialised value reads as Unknown, the 0 member.
 */
namespace NorraTia.Application.Interfaces.Dpp;

public enum PlatformErrorType
{
    Unknown,
    PermissionDenied,
    TokenExpired,
    RateLimited,
    AccountNotFound,
    ConfigurationError,
    ApiError,
    AuthenticationFailed,
    Other
}
