/*
 * Describes a request to redeem a chat link code for a user on a chat platform, together with the
 * outcome type for that request. The result can only be built through its two factories, so it is
 * either a success with the platform, chat id, username and display name, or a failure with an
 * error code and message.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.ChatPlatform;

public class UseChatLinkCodeCommand : ICommand<Result<UseChatLinkCodeResult>>
{
    public string Code { get; set; } = string.Empty;
    public NorraTia.Domain.Enums.ChatPlatform? Platform { get; set; }
    public Guid UserId { get; set; }
    public string? IpAddress { get; set; }
}

public class UseChatLinkCodeResult
{
    public bool Success { get; private set; }
    public UseChatLinkCodeError? ErrorCode { get; private set; }
    public string? ErrorMessage { get; private set; }

    // On success:
    public NorraTia.Domain.Enums.ChatPlatform? Platform { get; private set; }
    public string? PlatformUsername { get; private set; }
    public string? PlatformDisplayName { get; private set; }
    public string? PlatformChatId { get; private set; }

    /// <summary>
    /// The private constructor and private setters force callers through Succeeded or Failed. A
    /// success never carries an ErrorCode, and a failure never carries platform fields.
    /// </summary>
    private UseChatLinkCodeResult() { }

    public static UseChatLinkCodeResult Succeeded(NorraTia.Domain.Enums.ChatPlatform platform, string platformChatId, string username, string displayName) =>
        new()
        {
            Success = true,
            Platform = platform,
            PlatformChatId = platformChatId,
            PlatformUsername = username,
            PlatformDisplayName = displayName
        };

    /// <summary>
    /// Failed leaves every platform field null, so callers should read them only when Success is
    /// true.
    /// </summary>
    public static UseChatLinkCodeResult Failed(UseChatLinkCodeError errorCode, string message) =>
        new()
        {
            Success = false,
            ErrorCode = errorCode,
            ErrorMessage = message
        };
}
