/*
 * Data classes describe a templated email send and its outcome, the checks run on an address, and
 * aggregate sending statistics whose two rates are derived from their stored counts.
 */
using NorraTia.Application.DTOs.Dpp;

namespace NorraTia.Application.Interfaces.Dpp;

public class SendGridSendResult
{
    public bool Success { get; set; }
    public string? MessageId { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Nullable, so a result can carry no status code alongside Success and ErrorMessage.
    /// </summary>
    public int? StatusCode { get; set; }
}

public class SendGridTemplateRequest
{
    public string FromEmail { get; set; } = string.Empty;
    public string? FromName { get; set; }
    public string ToEmail { get; set; } = string.Empty;
    public string? ToName { get; set; }
    public Dictionary<string, object>? DynamicTemplateData { get; set; }
    public string? ReplyTo { get; set; }
    public List<SendGridAttachment>? Attachments { get; set; }
    public Dictionary<string, string>? CustomArgs { get; set; }
    public DateTime? SendAt { get; set; }
}

public class EmailValidationChecks
{
    public bool DomainExists { get; set; }
    public bool HasMxRecords { get; set; }
    public bool IsDisposable { get; set; }
    public bool IsFreeEmail { get; set; }
    public bool HasValidSyntax { get; set; }
}

public class SendGridStatsResponse
{
    public int Requests { get; set; }
    public int Delivered { get; set; }
    public int Opens { get; set; }
    public int UniqueOpens { get; set; }
    public int Clicks { get; set; }
    public int UniqueClicks { get; set; }
    public int Bounces { get; set; }
    public int SpamReports { get; set; }
    public int Unsubscribes { get; set; }
    /// <summary>
    /// This is the percentage of delivered messages opened, e.g. 40 opens over 200 delivered gives
    /// 20; it is 0 when nothing was delivered.
    /// </summary>
    public decimal OpenRate => Delivered > 0 ? (decimal)Opens / Delivered * 100 : 0;
    /// <summary>
    /// This divides by Opens rather than Delivered: 6 clicks over 40 opens gives 15, and it is 0
    /// when there are no opens.
    /// </summary>
    public decimal ClickRate => Opens > 0 ? (decimal)Clicks / Opens * 100 : 0;
}
