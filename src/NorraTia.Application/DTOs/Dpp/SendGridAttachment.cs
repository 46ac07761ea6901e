namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// A file attached to a SendGrid email; Content is Base64.
/// </summary>
public class SendGridAttachment
{
    public string Content { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string? Type { get; set; }
    public string? Disposition { get; set; }
    public string? ContentId { get; set; }
}
