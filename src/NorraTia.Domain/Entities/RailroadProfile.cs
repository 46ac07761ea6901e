using System;
using System.Text.Json.Serialization;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Entity representing a tenant's railroad profile and settings.
/// Extends Organization with model railroad-specific information.
/// </summary>
public class RailroadProfile : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Actual name of the railroad (e.g. "Example Valley Railroad")
    /// </summary>
    public string RailroadName { get; private set; } = string.Empty;

    /// <summary>
    /// Marketing slogan (e.g. "Gateway to the Hills")
    /// </summary>
    public string? Tagline { get; private set; }

    /// <summary>
    /// Detailed layout description for OpSIG display
    /// </summary>
    public string? Description { get; private set; }

    /// <summary>
    /// Primary scale (e.g. "N", "HO", "O", "G")
    /// </summary>
    public string PrimaryScale { get; private set; } = null!;

    /// <summary>
    /// Time period the layout represents (e.g. "1866 through mid-1880s")
    /// </summary>
    public string? Era { get; private set; }

    /// <summary>
    /// Geographic region modeled (e.g. "Colorado & Northern New Mexico")
    /// </summary>
    public string? Region { get; private set; }

    /// <summary>
    /// Prototype description (e.g. "Santa Fe, Colorado & Southern", "North Western Pacific")
    /// </summary>
    public string? Prototype { get; private set; }

    /// <summary>
    /// Modeling theme (e.g. "Scenic", "Urban", "Industrial", "Mountain Railroad")
    /// </summary>
    public string? Theme { get; private set; }

    /// <summary>
    /// Layout size description (e.g. "5000 sq ft", "Backyard", "Club layout")
    /// </summary>
    public string? LayoutSize { get; private set; }

    /// <summary>
    /// Layout style/type (e.g. "Walk-in", "Stand-up", "Basement", "Multi-level")
    /// </summary>
    public string? LayoutStyle { get; private set; }

    /// <summary>
    /// Construction completion status or year (e.g. "Opened in 1992", "Completed 2020")
    /// </summary>
    public string? ConstructionStatus { get; private set; }

    /// <summary>
    /// Operational control method (e.g. "CTC", "TMCC", "DCC", "Conventional")
    /// </summary>
    public string? ControlSystem { get; private set; }

    /// <summary>
    /// Special features (e.g. "Covered bridge", "Tunnel lift", "Aerial tram", "Ocean boardwalk")
    /// </summary>
    public string? SpecialFeatures { get; private set; }

    /// <summary>
    /// Whether this profile is visible in public directory
    /// </summary>
    public bool IsPublic { get; private set; }

    /// <summary>
    /// Whether accepting visitors
    /// </summary>
    public bool AcceptVisitors { get; private set; }

    /// <summary>
    /// Whether listed in public railroad directory
    /// </summary>
    public bool ShowInDirectory { get; private set; }

    /// <summary>
    /// Website URL
    /// </summary>
    public string? Website { get; private set; }

    /// <summary>
    /// YouTube channel URL
    /// </summary>
    public string? YouTubeChannel { get; private set; }

    /// <summary>
    /// Also marked as the JSON constructor so System.Text.Json can build a profile through the
    /// private constructor.
    /// </summary>
    [JsonConstructor]
    private RailroadProfile() { } // For EF Core

    /// <summary>
    /// The organization ID is not checked here, unlike the other entities, and the name is stored
    /// untrimmed.
    /// </summary>
    public static RailroadProfile Create(Guid organizationId, string railroadName)
    {
        if (string.IsNullOrWhiteSpace(railroadName))
            throw new ArgumentException("Railroad name is required", nameof(railroadName));

        // PrimaryScale is left unset here even though it is declared non-nullable; it is first
        // assigned in Update.
        return new RailroadProfile
        {
            OrganizationId = organizationId,
            RailroadName = railroadName,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// A full replace: every optional field takes the passed value, so passing null clears whatever
    /// was there before.
    /// </summary>
    public void Update(
        string railroadName,
        string? tagline,
        string? description,
        string primaryScale,
        string? era,
        string? region,
        string? prototype,
        string? theme,
        string? layoutSize,
        string? layoutStyle,
        string? constructionStatus,
        string? controlSystem,
        string? specialFeatures,
        bool isPublic,
        bool acceptVisitors,
        bool showInDirectory,
        string? website,
        string? youTubeChannel)
    {
        // Only the railroad name is validated; primaryScale and the URLs are stored exactly as
        // given.
        if (string.IsNullOrWhiteSpace(railroadName))
            throw new ArgumentException("Railroad name is required", nameof(railroadName));

        RailroadName = railroadName;
        Tagline = tagline;
        Description = description;
        PrimaryScale = primaryScale;
        Era = era;
        Region = region;
        Prototype = prototype;
        Theme = theme;
        LayoutSize = layoutSize;
        LayoutStyle = layoutStyle;
        ConstructionStatus = constructionStatus;
        ControlSystem = controlSystem;
        SpecialFeatures = specialFeatures;
        // The three visibility flags are independent and are set separately; none of them implies
        // another.
        IsPublic = isPublic;
        AcceptVisitors = acceptVisitors;
        ShowInDirectory = showInDirectory;
        Website = website;
        YouTubeChannel = youTubeChannel;
        UpdatedAt = DateTime.UtcNow;
    }
}
