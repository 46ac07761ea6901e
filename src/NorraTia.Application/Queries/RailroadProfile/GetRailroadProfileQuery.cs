/*
 * Defines a query with no parameters for the current organization's railroad profile, and the flat
 * DTO the handler fills from it. The organization comes from the database context, not from the
 * query.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailroadProfile;

/// <summary>
/// Query to get the current organization's railroad profile
/// </summary>
public class GetRailroadProfileQuery : IQuery<Common.Result<RailroadProfileDto>>
{
}

/// <summary>
/// DTO for railroad profile data
/// </summary>
public class RailroadProfileDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// RailroadName defaults to an empty string, while every other text field stays nullable and is
    /// null when unset.
    /// </summary>
    public string RailroadName { get; set; } = string.Empty;
    public string? Tagline { get; set; }
    public string? Description { get; set; }
    public string? PrimaryScale { get; set; }
    public string? Era { get; set; }
    public string? Region { get; set; }
    public string? Prototype { get; set; }
    public string? Theme { get; set; }
    public string? LayoutSize { get; set; }
    public string? LayoutStyle { get; set; }
    public string? ConstructionStatus { get; set; }
    public string? ControlSystem { get; set; }
    public string? SpecialFeatures { get; set; }
    public bool IsPublic { get; set; }
    public bool AcceptVisitors { get; set; }
    public bool ShowInDirectory { get; set; }
    public string? Website { get; set; }
    public string? YouTubeChannel { get; set; }
}
