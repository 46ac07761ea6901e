namespace NorraTia.Domain.Enums;

/// <summary>
/// Photo intake mode of a Telegram bot session.
/// </summary>
public enum TelegramSessionMode
{
    RapidFire = 0,
    Batch = 1,
    Single = 2
}
