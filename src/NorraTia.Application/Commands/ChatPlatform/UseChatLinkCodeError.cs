/*
 * Enum of the failure reasons a chat link code use can report.
 */
namespace NorraTia.Application.Commands.ChatPlatform;

public enum UseChatLinkCodeError
{
    InvalidCode,
    ExpiredCode,
    AlreadyUsed,
    PlatformMismatch,
    EmailNotVerified,
    PlatformAlreadyLinked,
    UserAlreadyLinked
}
