/*
 * Carries the input for creating one layout in the caller's organization. Every property is read
 * by the create handler below, but several only take effect in combination: dimensions need both
 * length and width, and the operations, technology and virtual-operation values need
 * SupportsOperations.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Layouts;

/// <summary>
/// Command to create a new model railroad layout for the current organization
/// Automatically sets OrganizationId from JWT token
/// Checks subscription limits before allowing creation
/// </summary>
public class CreateLayoutCommand : ICommand<CreateLayoutResult>
{
    /// <summary>
    /// Must be non-blank. The handler tests this only after the plan-limit check, so an
    /// organization at its limit gets the upgrade message even when the name is blank.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Scale { get; set; }
    public LayoutStatus? Status { get; set; }
    public RailroadEra? PrimaryEra { get; set; }
    public bool IsFreelanced { get; set; }

    // Dimensions
    public decimal? LengthFeet { get; set; }
    /// <summary>
    /// Ignored unless LengthFeet is also set. HeightFeet, Shape and Levels sent without both length
    /// and width are dropped.
    /// </summary>
    public decimal? WidthFeet { get; set; }
    public decimal? HeightFeet { get; set; }
    public string? Shape { get; set; }
    public int? Levels { get; set; }

    // Details
    public string? Theme { get; set; }
    public string? Location { get; set; }
    public string? TrackPlan { get; set; }
    /// <summary>
    /// Only true has an effect (MakePublic). False leaves whatever visibility Layout.Create gives.
    /// </summary>
    public bool IsPublic { get; set; }

    // Features
    public List<string>? Features { get; set; }

    // Operations
    public bool SupportsOperations { get; set; }
    /// <summary>
    /// MaxTrains and the other operations and technology values here are applied only when
    /// SupportsOperations is true.
    /// </summary>
    public int? MaxTrains { get; set; }
    public int? MaxOperators { get; set; }
    public int? SessionDuration { get; set; } // minutes
    public int? ComplexityLevel { get; set; } // 1-5

    // Technology
    public bool? HasDCC { get; set; }
    public bool? HasJMRI { get; set; }
    public bool? HasRFIDReaders { get; set; }
    public bool? HasCameras { get; set; }
    public bool? HasSignalSystem { get; set; }
    /// <summary>
    /// Applied only inside the SupportsOperations branch. AllowRemoteControl is passed along only
    /// when this is true.
    /// </summary>
    public bool AllowVirtualOperations { get; set; }
    public bool AllowRemoteControl { get; set; }
}
