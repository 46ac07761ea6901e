using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailroadHistory;

/// <summary>
/// Command to generate AI content for a RailroadHistoryWire based on a historical railroad event.
/// </summary>
public class GenerateRailroadHistoryWireCommand : ICommand<GenerateRailroadHistoryWireResult>, ITrackedCommand
{
    /// <summary>
    /// The ID of the RailroadHistoricalEvent to generate content for.
    /// </summary>
    public Guid HistoricalEventId { get; set; }

    /// <summary>
    /// System organization ID used for wire creation.
    /// </summary>
    public Guid SystemOrganizationId { get; set; }

    /// <summary>
    /// System user ID used for wire creation.
    /// </summary>
    public Guid SystemUserId { get; set; }

    // ITrackedCommand implementation
    public string OperationCode => "HIST_WIRE";
}

/// <summary>
/// Result of the railroad history wire generation.
/// </summary>
public class GenerateRailroadHistoryWireResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? GeneratedContent { get; set; }
    public Guid? WireId { get; set; }
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    /// <summary>
    /// Cost is an estimate worked out from the token counts above, in USD.
    /// </summary>
    public decimal Cost { get; set; }
}
