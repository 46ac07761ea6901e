/*
 * Holds the input for creating a social post for an organization, and the shape of its outcome.
 * Because the command implements ICommand typed with the result class, handling it yields a
 * CreateDppSocialPostResult. Neither class holds any logic, and all defaults are set inline.
 */
namespace NorraTia.Application.Commands.Dpp.SocialPost;

using System;
using System.Collections.Generic;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using NorraTia.Application.Common;

/// <summary>
/// Command to create a new DPP social post.
/// </summary>
public class CreateDppSocialPostCommand : ICommand<CreateDppSocialPostResult>
{
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// Title is initialised to null! so the compiler treats it as non-nullable, but nothing here
    /// assigns it, so a caller that never sets it leaves it null.
    /// </summary>
    public string Title { get; set; } = null!;
    public string Content { get; set; } = string.Empty;
    /// <summary>
    /// A post is Educational unless the caller picks another type.
    /// </summary>
    public DppPostType PostType { get; set; } = DppPostType.Educational;

    // Media
    public List<Guid> AssetIds { get; set; } = new();

    // Per-post platform selection
    public List<DppPlatform> Platforms { get; set; } = new();

    // Scheduling
    public DateTime? ScheduledAt { get; set; } = null;
    public bool PublishImmediately { get; set; } = false;
    public Guid? CampaignId { get; set; }

    // Metadata
    public string? Hashtags { get; set; }
    public string? Mentions { get; set; }
    public string? Location { get; set; }
    public string? MediaAltText { get; set; }
    public string? LinkUrl { get; set; }
    public string? UtmParameters { get; set; }
    public string? PlatformCustomizations { get; set; }
}

/// <summary>
/// Result of create post operation.
/// </summary>
public class CreateDppSocialPostResult
{
    public bool Success { get; set; }
    public Guid PostId { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime? ScheduledAt { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// QuotaExceeded and SuggestedUpgradeTier are separate from Success and ErrorMessage, and
    /// nothing here ties their values together.
    /// </summary>
    public bool QuotaExceeded { get; set; }
    public string? SuggestedUpgradeTier { get; set; }
}
