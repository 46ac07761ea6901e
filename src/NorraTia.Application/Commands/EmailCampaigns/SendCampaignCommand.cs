namespace NorraTia.Application.Commands.EmailCampaigns;

using NorraTia.SharedKernel;

/// <summary>
/// Command to send an email campaign immediately or mark it as ready.
/// </summary>
public class SendEmailCampaignCommand : ICommand<SendEmailCampaignResult>
{
    /// <summary>
    /// Gets the campaign ID to send.
    /// </summary>
    public required Guid CampaignId { get; init; }

    /// <summary>
    /// Gets a value indicating whether to send immediately.
    /// If false, marks campaign as scheduled for processing.
    /// </summary>
    public bool SendImmediately { get; init; } = true;
}

/// <summary>
/// Result of sending an email campaign.
/// </summary>
public record SendEmailCampaignResult(
    bool Success,
    int RecipientCount = 0,
    string? Error = null);
