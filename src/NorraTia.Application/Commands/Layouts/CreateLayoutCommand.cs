/*
 * Defines the input for creating a layout, covering its description, size, era, operations,
 * equipment and streaming settings, and the result that reports the new layout's id and name.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Layouts;

/// <summary>
/// Command to create a new layout
/// </summary>
public class CreateLayoutCommand : ICommand<CreateLayoutResult>
{
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// Scale, Levels and LayoutType start as "HO", 1 and "Home" when the caller leaves them unset.
    /// </summary>
    public string Scale { get; set; } = "HO";
    /// <summary>
    /// Status has no initializer, so an omitted Status takes the enum's zero value.
    /// </summary>
    public Domain.Entities.LayoutStatus Status { get; set; }
    public decimal? LengthFeet { get; set; }
    public decimal? WidthFeet { get; set; }
    public int Levels { get; set; } = 1;
    public decimal? HeightFeet { get; set; }
    public string? Shape { get; set; }
    public string? Theme { get; set; }
    public string LayoutType { get; set; } = "Home";
    public string? Location { get; set; }
    public string? TrackPlan { get; set; }
    public bool IsPublic { get; set; }
    public RailroadEra? PrimaryEra { get; set; }
    public bool IsFreelanced { get; set; }
    public string? PrototypeRailroad { get; set; }
    public string? GeographicRegion { get; set; }
    public bool SupportsOperations { get; set; }
    public int? MaxTrains { get; set; }
    public int? MaxOperators { get; set; }
    public int? SessionDuration { get; set; }
    public int? ComplexityLevel { get; set; }
    public bool HasDCC { get; set; }
    public bool HasJMRI { get; set; }
    public bool HasRFIDReaders { get; set; }
    public bool HasCameras { get; set; }
    public bool HasSignalSystem { get; set; }
    public bool AllowVirtualOperations { get; set; }
    public bool AllowRemoteControl { get; set; }
    public bool StreamingEnabled { get; set; }
    public string? StreamUrl { get; set; }
    /// <summary>
    /// Features can be null or an empty list, and these are two different values.
    /// </summary>
    public List<string>? Features { get; set; }
}

/// <summary>
/// Result of creating a layout
/// </summary>
public class CreateLayoutResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? ErrorMessage { get; set; }
}
