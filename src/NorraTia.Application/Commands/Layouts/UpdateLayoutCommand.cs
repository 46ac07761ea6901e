/*
 * Carries a partial update for one layout. Id selects the layout, and each nullable property left
 * null keeps the stored value. The handler applies properties in groups, so some fields take
 * effect only together with others.
 */
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Layouts;

/// <summary>
/// Command to update an existing model railroad layout.
/// Only non-null properties are applied (partial update semantics).
/// </summary>
public class UpdateLayoutCommand : ICommand<UpdateLayoutResult>
{
    /// <summary>
    /// Must match a layout of the caller's organization.
    /// </summary>
    public Guid Id { get; set; }

    // Core
    public string? Name { get; set; }
    /// <summary>
    /// Description, Theme and Location are applied only when Name or Scale is also non-blank in the
    /// same request.
    /// </summary>
    public string? Description { get; set; }
    public string? Scale { get; set; }
    public LayoutStatus? Status { get; set; }

    // Dimensions
    public decimal? LengthFeet { get; set; }
    public decimal? WidthFeet { get; set; }
    public decimal? HeightFeet { get; set; }
    public string? Shape { get; set; }
    public int? Levels { get; set; }

    // Details
    public string? Theme { get; set; }
    public string? Location { get; set; }
    /// <summary>
    /// Only null is treated as "not supplied". An empty string is passed to UpdateTrackPlan, unlike
    /// in the create handler, which skips blank plans.
    /// </summary>
    public string? TrackPlan { get; set; }
    /// <summary>
    /// Null leaves visibility as it is; true calls MakePublic and false calls MakePrivate.
    /// </summary>
    public bool? IsPublic { get; set; }

    // Operations
    public bool? SupportsOperations { get; set; }
    public int? MaxTrains { get; set; }
    public int? MaxOperators { get; set; }
    public int? SessionDuration { get; set; }
    public int? ComplexityLevel { get; set; }

    // Technology
    public bool? HasDCC { get; set; }
    public bool? HasJMRI { get; set; }
    public bool? HasRFIDReaders { get; set; }
    public bool? HasCameras { get; set; }
    public bool? HasSignalSystem { get; set; }
    /// <summary>
    /// Only true has an effect. False does not turn virtual operations off.
    /// </summary>
    public bool? AllowVirtualOperations { get; set; }
    public bool? AllowRemoteControl { get; set; }

    // Streaming
    public bool? StreamingEnabled { get; set; }
    public string? StreamUrl { get; set; }

    // Dispatcher
    public string? DispatcherLayout { get; set; }

    // Canvas Settings
    public int? CanvasWidth { get; set; }
    public int? CanvasHeight { get; set; }
    public int? GridSize { get; set; }
    public bool? SnapToGrid { get; set; }
}
