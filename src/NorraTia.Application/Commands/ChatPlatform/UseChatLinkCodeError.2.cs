/*
 * Failure reasons a chat link code redemption can report.
 */
namespace NorraTia.Application.Commands.ChatPlatform;

public enum UseChatLinkCodeError
{
    NotFound,
    AlreadyConsumed,
    Expired,
    PlatformMismatch,
    Internal
}
