using System.Collections.Generic;

namespace NorraTia.Application.Interfaces;

#region Options Types

/// <summary>
/// Car card PDF layout options
/// </summary>
public record CarCardPdfOptions
{
    /// <summary>
    /// Card size preference
    /// </summary>
    public CarCardSize Size { get; init; } = CarCardSize.Standard;

    /// <summary>
    /// Number of cards per page (for letter-size grid layout)
    /// </summary>
    public int? CardsPerPage { get; init; } = null; // null = auto-calculate

    /// <summary>
    /// Include QR code for scanning
    /// </summary>
    public bool IncludeQrCode { get; init; } = true;

    /// <summary>
    /// Include railroad logo/header
    /// </summary>
    public bool IncludeRailroadLogo { get; init; } = true;

    /// <summary>
    /// Style preset for era-appropriate rendering
    /// </summary>
    public CarCardStyle Style { get; init; }

    /// <summary>
    /// Era used for rendering
    /// </summary>
    public string? Era { get; init; }
}

/// <summary>
/// Waybill PDF options
/// </summary>
public record WaybillPdfOptions
{
    /// <summary>
    /// Number of waybills per page
    /// </summary>
    public int WaybillsPerPage { get; init; } = 6;

    /// <summary>
    /// Include full cycle timeline
    /// </summary>
    public bool ShowAllCycles { get; init; } = true;

    /// <summary>
    /// Include commodity icons
    /// </summary>
    public bool IncludeCommodityIcons { get; init; } = true;
}

/// <summary>
/// Switch list PDF options
/// </summary>
public record SwitchlistPdfOptions
{
    /// <summary>
    /// Format type
    /// </summary>
    public SwitchlistFormat Format { get; init; }

    /// <summary>
    /// Include track diagram
    /// </summary>
    public bool IncludeTrackDiagram { get; init; } = false;

    /// <summary>
    /// Include timing estimates
    /// </summary>
    public bool IncludeTimingEstimates { get; init; } = true;

    /// <summary>
    /// Include checkbox column for completion tracking
    /// </summary>
    public bool IncludeCheckboxes { get; init; } = true;
}

#endregion

#region Result Types

/// <summary>
/// Result of sync status determination
/// </summary>
public record SyncStatusReport
{
    public int TotalCarCards { get; init; }
    public int LinkedCount { get; init; }
    public int UnlinkedCount { get; init; }
    public int OutOfSyncCount { get; init; }
    /// <summary>
    /// Null when no sync time is recorded.
    /// </summary>
    public DateTime? LastSyncedAt { get; init; }
}

/// <summary>
/// Result of building a switch list
/// </summary>
public record BuildSwitchListResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// Null on failure; only a successful build can carry an id.
    /// </summary>
    public Guid? SwitchListId { get; init; }
    public int MovesGenerated { get; init; }
    /// <summary>
    /// Null whenever the build fails, since Error leaves it unset.
    /// </summary>
    public Queries.Operations.GetTrainManifestResult? Manifest { get; init; }
    /// <summary>
    /// Initialized to an empty list so callers can append or enumerate without a null check,
    /// including on the error path.
    /// </summary>
    public List<string> Diagnostics { get; init; } = new();

    /// <summary>
    /// Builds a failed result with MovesGenerated at zero, no Manifest and an empty Diagnostics
    /// list.
    /// </summary>
    public static BuildSwitchListResult Error(string message) => new()
    {
        Success = false,
        ErrorMessage = message
    };
}

/// <summary>
/// Result of forwarding a car card to its next step; the nullable fields mean "not reported" rather
/// than false or zero.
/// </summary>
public record CarForwardingResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }

    // On success
    public Guid? CarCardId { get; init; }
    public string? ReportingMarks { get; init; }
    public Domain.Enums.CarCardStatus? NewStatus { get; init; }
    public int? CurrentStepNumber { get; init; }
    /// <summary>
    /// Null means the load state is unknown, which differs from false (empty).
    /// </summary>
    public bool? IsLoaded { get; init; }
    public string? CurrentLocation { get; init; }

    /// <summary>
    /// Only the failure fields are set; every success field stays null, so callers must check
    /// Success before reading them.
    /// </summary>
    public static CarForwardingResult Error(string message) => new()
    {
        Success = false,
        ErrorMessage = message
    };

    /// <summary>
    /// Copies the card's own fields unconditionally; CurrentStepNumber and IsLoaded stay null when
    /// no waybill is passed, and IsLoaded is also null when the waybill has no current step.
    /// </summary>
    public static CarForwardingResult Ok(Domain.Entities.CarCard carCard, Domain.Entities.Waybill? waybill = null) => new()
    {
        Success = true,
        CarCardId = carCard.Id,
        ReportingMarks = carCard.ReportingMarks,
        NewStatus = carCard.Status,
        CurrentStepNumber = waybill?.CurrentStepNumber,
        IsLoaded = waybill?.CurrentStep?.IsLoaded,
        CurrentLocation = carCard.CurrentLocationDescription
    };
}
#endregion
