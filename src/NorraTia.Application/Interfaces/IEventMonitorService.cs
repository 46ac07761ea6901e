/*
 * Plain data types for a monitoring and logging feature: monitor settings, snapshots made of keyed
 * entries that carry a current and a previous value, feedback sensor state, and records of
 * commands, operations and condition checks. The file also holds a small model of a Telegram
 * inline keyboard with one factory for approval prompts. The only behaviour is property defaults,
 * a computed entry count, the keyboard factory and the button constructor. Each timestamp that has
 * a default takes the UTC time at which the object was built.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

public class MonitorDefinition
{
    /// <summary>
    /// Each new definition gets a fresh Guid unless an initializer sets one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    public MonitorType Type { get; init; }
    public string Filter { get; init; }
    /// <summary>
    /// IsEnabled is the only settable property here, so a monitor can be switched on or off after
    /// creation while every other setting stays fixed.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// This has no initializer, so it is 0 unless the creator sets it.
    /// </summary>
    public int RefreshIntervalMs { get; init; }
    public int MaxHistory { get; init; } = 500;
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
}

public class MonitorSnapshot
{
    public Guid MonitorId { get; init; }
    public MonitorType Type { get; init; }
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    public List<MonitorDataEntry> Entries { get; init; } = new();
    /// <summary>
    /// The count is read from Entries on every access, so entries added to the list later are
    /// included; a list of three entries gives 3.
    /// </summary>
    public int TotalEntries => Entries.Count;
}

public class MonitorDataEntry
{
    public string Key { get; init; } = string.Empty;
    public string Label { get; init; }
    public object Value { get; init; }
    public object PreviousValue { get; init; }
    /// <summary>
    /// HasChanged is a stored flag and is not worked out from Value and PreviousValue.
    /// </summary>
    public bool HasChanged { get; init; }
    public DateTime? LastChangedUtc { get; init; }
    public string Category { get; init; }
}

public class FeedbackEntry
{
    public int Address { get; init; }
    public string SensorName { get; init; }
    public bool IsActive { get; init; }
    public DateTime? LastActiveUtc { get; init; }
    public int ActivationCount { get; init; }
    public string AssociatedBlockId { get; init; }
}

public class KeyboardCommandEntry
{
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    public string CommandType { get; init; } = string.Empty;
    public int Address { get; init; }
    public object Value { get; init; }
    /// <summary>
    /// Success defaults to true here, while OperationLogEntry.Success has no initializer and so
    /// defaults to false.
    /// </summary>
    public bool Success { get; init; } = true;
    public string Description { get; init; }
}

public class OperationLogEntry
{
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    public OperationType OperationType { get; init; }
    public string OperationName { get; init; } = string.Empty;
    public Guid? TrainId { get; init; }
    public string TargetId { get; init; }
    public bool Success { get; init; }
    public string ResultMessage { get; init; }
    public TimeSpan Duration { get; init; }
}

public class ConditionLogEntry
{
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    public string Description { get; init; } = string.Empty;
    public ConditionType ConditionType { get; init; }
    public bool Result { get; init; }
    public TimeSpan EvaluationTime { get; init; }
    public string Context { get; init; }
}

public class ConditionTestResult
{
    public bool Result { get; init; }
    public TimeSpan EvaluationTime { get; init; }
    public string Description { get; init; } = string.Empty;
    public List<ConditionLogEntry> SubConditions { get; init; } = new();
}

public class TelegramInlineKeyboard
{
    public List<List<TelegramInlineButton>> Rows { get; set; } = new();

    /// <summary>
    /// Two rows result: the first holds Approve and Reject buttons whose callback data is
    /// "approve:" or "reject:" followed by the item Guid, and the second holds one button that
    /// opens the item's edit page. The base URL is joined directly to
    /// "/app/inventory/{itemId}/edit".
    /// </summary>
    public static TelegramInlineKeyboard CreateApprovalKeyboard(Guid itemId, string webAppBaseUrl) => new()
    {
        Rows = new()
        {
            new() { new("✅ Approve", $"approve:{itemId}"), new("❌ Reject", $"reject:{itemId}") },
            new() { new("✏️ Edit in App", url: $"{webAppBaseUrl}/app/inventory/{itemId}/edit") }
        }
    };
}

public class TelegramInlineButton
{
    public string Text { get; set; }
    public string CallbackData { get; set; }
    public string Url { get; set; }

    /// <summary>
    /// Callback data and URL are both optional. The factory passes only url by name for the edit
    /// button, so that button's CallbackData stays null.
    /// </summary>
    public TelegramInlineButton(string text, string callbackData = null, string url = null)
    {
        Text = text;
        CallbackData = callbackData;
        Url = url;
    }
}
