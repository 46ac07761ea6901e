/*
 * Formats chat notifications about photo processing, batch results and account linking, and posts
 * each one as JSON to a configured HTTP notification endpoint. Each public Notify method builds
 * Markdown text, sometimes with an inline keyboard of buttons, and passes both to
 * SendMessageAsync. SendMessageAsync adds a bearer token only when a key is configured. It logs a
 * non-success status or a thrown exception instead of passing it back to the caller.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.BatchCatalog;
using NorraTia.Application.Interfaces;
using System.Net.Http.Json;

namespace NorraTia.Infrastructure.Services;

public class TelegramNotificationService : ITelegramNotificationService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<TelegramNotificationService> _logger;
    /// <summary>
    /// Endpoint that receives every message; a built-in address is used when configuration has no
    /// value.
    /// </summary>
    private readonly string _caseyApiUrl;
    private readonly string _caseyApiKey;
    private readonly string _webAppBaseUrl;

    public TelegramNotificationService(
        HttpClient httpClient,
        IConfiguration configuration,
        ILogger<TelegramNotificationService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        _caseyApiUrl = configuration["Casey:NotificationUrl"] ?? "http://10.1.10.246:3000/api/notify";
        // An empty key means requests go out without an Authorization header.
        _caseyApiKey = configuration["Casey:InternalApiKey"] ?? "";
        // Prefix for the web links placed in keyboard buttons.
        _webAppBaseUrl = configuration["App:BaseUrl"] ?? "https://www.modelcollect.example";
    }

    public async Task NotifyPhotoReceivedAsync(long telegramChatId, Guid itemId, CancellationToken cancellationToken = default)
    {
        var message = $"📤 Photo received! Processing with AI... (usually 10-30 seconds)";
        // Sends a fixed acknowledgement with no keyboard.
        await SendMessageAsync(telegramChatId, message, null, cancellationToken);
    }

    public async Task NotifyItemProcessedAsync(long telegramChatId, BatchCatalogItemDto item, Guid draftAssetId, CancellationToken cancellationToken = default)
    {
        // P0 shows the fraction as a whole percent, e.g. 0.87 becomes 87% under en-US culture; a
        // missing value shows as N/A.
        var confidenceText = item.AiConfidence.HasValue
            ? $"{item.AiConfidence:P0}"
            : "N/A";

        var itemName = BuildItemName(item);

        var replyText = $@"🚂 **{itemName}**

📊 AI Confidence: {confidenceText}
 Scale: {item.DetectedScale ?? "Unknown"}
🏭 Manufacturer: {item.DetectedManufacturer ?? "Unknown"}
🚃 Road Name: {item.DetectedRoadName ?? "Unknown"}
🔢 Road Number: {item.DetectedRoadNumber ?? "N/A"}

_Draft created in your inventory. Use the buttons below to approve, edit, or reject._";

        // Create inline keyboard with approval buttons
        var keyboard = TelegramInlineKeyboard.CreateApprovalKeyboard(draftAssetId, _webAppBaseUrl);

        await SendMessageAsync(telegramChatId, replyText, keyboard, cancellationToken);
    }

    /// <summary>
    /// Joins the non-empty detected fields in a fixed order and prefixes the road number with '#'.
    /// For example, manufacturer "Atlas", model "1234", no road name and number "5501" give "Atlas
    /// 1234 #5501". If all four are empty, the result is "Unknown Item".
    /// </summary>
    private static string BuildItemName(BatchCatalogItemDto item)
    {
        var parts = new List<string>();

        if (!string.IsNullOrEmpty(item.DetectedManufacturer))
            parts.Add(item.DetectedManufacturer);

        if (!string.IsNullOrEmpty(item.DetectedModelNumber))
            parts.Add(item.DetectedModelNumber);

        if (!string.IsNullOrEmpty(item.DetectedRoadName))
            parts.Add(item.DetectedRoadName);

        if (!string.IsNullOrEmpty(item.DetectedRoadNumber))
            parts.Add($"#{item.DetectedRoadNumber}");

        return parts.Count > 0 ? string.Join(" ", parts) : "Unknown Item";
    }

    public async Task NotifyItemFailedAsync(long telegramChatId, Guid itemId, string errorMessage, CancellationToken cancellationToken = default)
    {
        var replyText = $@"❌ **Photo Processing Failed**

Sorry, I couldn't identify this item.

**Reason:** {errorMessage}

_Try taking another photo with better lighting or a different angle._";

        await SendMessageAsync(telegramChatId, replyText, null, cancellationToken);
    }

    public async Task NotifyBatchCompletedAsync(long telegramChatId, BatchCatalogJobDto job, CancellationToken cancellationToken = default)
    {
        // The decimal cast avoids integer division, so 2 of 3 gives 66.67, which F0 prints as 67.
        // A zero total yields 0 rather than dividing by zero.
        var successRate = job.TotalItems > 0
            ? (decimal)job.ProcessedItems / job.TotalItems * 100
            : 0;

        var replyText = $@"✅ **Batch Complete!**

📊 **Results:**
- Total photos: {job.TotalItems}
- Successfully identified: {job.ProcessedItems}
- Failed: {job.FailedItems}
- Success rate: {successRate:F0}%

_All items have been added as drafts to your inventory._";

        // A single row with one button that links to this batch's page in the web app.
        var keyboard = new TelegramInlineKeyboard
        {
            Rows = new List<List<TelegramInlineButton>>
            {
                new()
                {
                    new TelegramInlineButton("📋 View All in App", null, $"{_webAppBaseUrl}/app/rapid-catalog/batch/{job.Id}")
                }
            }
        };

        await SendMessageAsync(telegramChatId, replyText, keyboard, cancellationToken);
    }

    public async Task NotifyAccountLinkedAsync(long telegramChatId, string userName, CancellationToken cancellationToken = default)
    {
        var replyText = $@"✅ **Account Linked Successfully!**

Welcome, {userName}! Your Telegram account is now connected to NorraTia.

**What you can do now:**
- 📷 Send photos of your trains for AI identification
- 🚂 Items will be added to your inventory automatically
- ✏️ Approve, edit, or reject identified items right here

_Send /help to see all available commands._";

        await SendMessageAsync(telegramChatId, replyText, null, cancellationToken);
    }

    public async Task SendMessageAsync(long telegramChatId, string message, TelegramInlineKeyboard? inlineKeyboard = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // The anonymous object's property names become the JSON field names the endpoint
            // reads. parseMode tells the receiver to render the ** and _ markers used in the
            // message texts.
            var payload = new
            {
                chatId = telegramChatId,
                message = message,
                parseMode = "Markdown",
                inlineKeyboard = inlineKeyboard != null ? SerializeKeyboard(inlineKeyboard) : null
            };

            var request = new HttpRequestMessage(HttpMethod.Post, _caseyApiUrl)
            {
                Content = JsonContent.Create(payload)
            };

            // The header is added only when a key is configured.
            if (!string.IsNullOrEmpty(_caseyApiKey))
            {
                request.Headers.Add("Authorization", $"Bearer {_caseyApiKey}");
            }

            var response = await _httpClient.SendAsync(request, cancellationToken);

            // A rejected request is logged together with its response body, and the method returns
            // normally.
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("Failed to send Telegram notification to chat {ChatId}. Status: {Status}, Error: {Error}",
                    telegramChatId, response.StatusCode, error);
                return;
            }

            _logger.LogDebug("Successfully sent Telegram notification to chat {ChatId}", telegramChatId);
        }
        catch (Exception ex)
        {
            // Any failure in building or sending the request, including cancellation, is logged
            // and not rethrown.
            _logger.LogError(ex, "Error sending Telegram notification to chat {ChatId}", telegramChatId);
        }
    }

    /// <summary>
    /// Projects the keyboard into nested lists, one list per row, keeping the order of rows and
    /// buttons. Each button becomes an object with text, callbackData and url fields.
    /// </summary>
    private static object SerializeKeyboard(TelegramInlineKeyboard keyboard)
    {
        return keyboard.Rows.Select(row => row.Select(button => new
        {
            text = button.Text,
            callbackData = button.CallbackData,
            url = button.Url
        }).ToList()).ToList();
    }
}
