/*
 * Plain data shapes for email work through SendGrid: an outgoing message, a template with its
 * versions, filters for searching message activity, one message's latest delivery event, and the
 * verdict on one address. The classes hold no logic. Only the template nests another of the types
 * defined here, carrying its versions as a list of SendGridTemplateVersion.
 */
using NorraTia.Application.Interfaces.Dpp;

namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// An email to send through SendGrid.
/// </summary>
public class SendGridEmailRequest
{
    /// <summary>
    /// FromEmail, ToEmail and Subject start as empty strings rather than null, so a request built
    /// without setting them carries blanks that this class does not reject.
    /// </summary>
    public string FromEmail { get; set; } = string.Empty;
    public string? FromName { get; set; }
    public string ToEmail { get; set; } = string.Empty;
    public string? ToName { get; set; }
    public string Subject { get; set; } = string.Empty;
    /// <summary>
    /// Both bodies are nullable, and nothing in this class requires either one to be set.
    /// </summary>
    public string? PlainTextContent { get; set; }
    public string? HtmlContent { get; set; }
    public string? ReplyTo { get; set; }
    public List<SendGridAttachment>? Attachments { get; set; }
    public Dictionary<string, string>? CustomArgs { get; set; }
    public List<string>? Categories { get; set; }
    public DateTime? SendAt { get; set; }
    /// <summary>
    /// Both tracking flags default to false, so tracking stays off unless a caller turns it on.
    /// </summary>
    public bool TrackOpens { get; set; }
    public bool TrackClicks { get; set; }
}

/// <summary>
/// A SendGrid email template and its versions.
/// </summary>
public class SendGridTemplateResponse
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Generation { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Versions may be null rather than empty, so a caller must check it before iterating.
    /// </summary>
    public List<SendGridTemplateVersion>? Versions { get; set; }
}

/// <summary>
/// One version of a SendGrid template.
/// </summary>
public class SendGridTemplateVersion
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Active { get; set; }
    public string? Subject { get; set; }
}

/// <summary>
/// Filters for SendGrid's message activity search.
/// </summary>
public class SendGridEventQuery
{
    /// <summary>
    /// Limit is 0 unless it is set.
    /// </summary>
    public int Limit { get; set; }
    public string? MessageId { get; set; }
    public string? Email { get; set; }
    public List<string>? Events { get; set; }
    /// <summary>
    /// StartDate and EndDate are each optional, so a query can be open at either end.
    /// </summary>
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}

/// <summary>
/// The latest delivery event of one sent message.
/// </summary>
public class SendGridEventResponse
{
    public string MessageId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Event { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public string? Url { get; set; }
    public string? Reason { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
}

/// <summary>
/// SendGrid's verdict on one email address.
/// </summary>
public class EmailValidationResponse
{
    /// <summary>
    /// IsValid and Verdict are separate fields, and nothing here keeps them in agreement.
    /// </summary>
    public bool IsValid { get; set; }
    public string? Verdict { get; set; }
    public decimal? Score { get; set; }
    public string? Email { get; set; }
    public string? LocalPart { get; set; }
    public string? Domain { get; set; }
    public string? Suggestion { get; set; }
    public EmailValidationChecks? Checks { get; set; }
}
