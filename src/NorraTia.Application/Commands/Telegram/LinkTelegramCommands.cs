/*
 * Error enums for link-code use and photo submission, implicitly numbered, so their defaults are
 * InvalidCode and AccountNotLinked.
 */
namespace NorraTia.Application.Commands.Telegram;

public enum UseLinkCodeError
{
    InvalidCode,
    ExpiredCode,
    AlreadyUsed,
    EmailNotVerified,
    TelegramAlreadyLinked,
    UserAlreadyLinked
}

public enum SubmitPhotoError
{
    AccountNotLinked,
    QuotaExceeded,
    InvalidFile,
    SessionNotFound,
    StorageError,
    ProcessingError
}
