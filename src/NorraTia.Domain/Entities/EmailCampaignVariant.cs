/*
 * Holds one A/B variant of a campaign with its own subject, body, sample share and delivery
 * counters. OpenRate and ClickRate are stored values that change only when RecalculateRates runs,
 * so call it after updating the counters.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class EmailCampaignVariant : BaseEntity
{
    public Guid CampaignId { get; set; }
    public char VariantLetter { get; set; }
    public string VariantName { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string HtmlBody { get; set; } = string.Empty;
    public string? PreheaderText { get; set; }
    public string? PlainTextBody { get; set; }
    /// <summary>
    /// Defaults to 25 on every new variant.
    /// </summary>
    public int SamplePercentage { get; set; } = 25;
    public bool IsControl { get; set; }
    public bool IsWinner { get; set; }

    // Stats
    public int TotalSent { get; set; }
    public int TotalDelivered { get; set; }
    public int TotalOpened { get; set; }
    public int TotalClicked { get; set; }
    public decimal? OpenRate { get; set; }
    public decimal? ClickRate { get; set; }

    // Navigation Properties
    public virtual EmailCampaign Campaign { get; set; } = null!;
    public virtual ICollection<EmailRecipient> Recipients { get; set; } = new List<EmailRecipient>();

    public void RecalculateRates()
    {
        // With no deliveries the rates become null rather than 0. Otherwise 40 opened out of 160
        // delivered, for example, gives 25.
        OpenRate = TotalDelivered > 0 ? (decimal)TotalOpened / TotalDelivered * 100 : null;
        ClickRate = TotalDelivered > 0 ? (decimal)TotalClicked / TotalDelivered * 100 : null;
    }

    public static EmailCampaignVariant Create(Guid campaignId, char variantLetter, string subject, string htmlBody, bool isControl = false)
    {
        // The display name is built from the letter, so 'B' yields "Variant B".
        return new EmailCampaignVariant
        {
            CampaignId = campaignId,
            VariantLetter = variantLetter,
            VariantName = $"Variant {variantLetter}",
            Subject = subject,
            HtmlBody = htmlBody,
            IsControl = isControl,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }
}
