using NorraTia.Application.DTOs.BatchCatalog;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Sends Telegram notifications and inline keyboard messages to linked users.
/// </summary>
public interface ITelegramNotificationService
{
    /// <summary>
    /// Notify the user that their photo was received and processing has started.
    /// </summary>
    Task NotifyPhotoReceivedAsync(long telegramChatId, Guid itemId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify the user that their item has been processed with a preview of its catalog info.
    /// </summary>
    Task NotifyItemProcessedAsync(long telegramChatId, BatchCatalogItemDto item, Guid draftAssetId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify the user that processing of their item failed.
    /// </summary>
    Task NotifyItemFailedAsync(long telegramChatId, Guid itemId, string errorMessage, CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify the user that all items in their batch have been processed.
    /// </summary>
    Task NotifyBatchCompletedAsync(long telegramChatId, BatchCatalogJobDto job, CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify the user that their Telegram account was successfully linked.
    /// </summary>
    Task NotifyAccountLinkedAsync(long telegramChatId, string userName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Send a plain text message to a Telegram chat.
    /// </summary>
    Task SendMessageAsync(long telegramChatId, string message, TelegramInlineKeyboard? inlineKeyboard = null, CancellationToken cancellationToken = default);
}
