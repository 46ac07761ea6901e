/*
 * Holds the form data for a creator-program application without the UserId and OrganizationId that
 * the authenticated command carries; PublicSlug is a non-nullable string defaulting to empty, and
 * platform links reuse PlatformLinkInput.
 */
namespace NorraTia.Application.Commands.Creators;

/// <summary>
/// Public, unauthenticated creator-program apply command.
/// </summary>
public class ApplyForCreatorProgramPublicCommand
{
    public string DisplayName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? Bio { get; set; }
    public string? ContentFocus { get; set; }
    public string? WhyJoin { get; set; }
    public string? HowHeardAboutUs { get; set; }
    public string? WebsiteUrl { get; set; }
    public int? EstimatedTotalAudience { get; set; }
    public string PublicSlug { get; set; } = string.Empty;
    public List<PlatformLinkInput> PlatformLinks { get; set; } = [];
}
