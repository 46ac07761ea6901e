namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// One item a webhook delivery touched, e.g. a received message or an updated feed.
/// </summary>
public class WebhookProcessedItem
{
    public string ItemType { get; set; } = string.Empty;
    public string ItemId { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
}
