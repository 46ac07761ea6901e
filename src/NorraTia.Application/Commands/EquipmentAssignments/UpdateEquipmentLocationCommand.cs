using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.EquipmentAssignments;

/// <summary>
/// Updates the current location of an equipment assignment in a layout
/// </summary>
public class UpdateEquipmentLocationCommand : ICommand<UpdateEquipmentLocationResult>
{
    public Guid AssignmentId { get; set; }
    /// <summary>
    /// Matched without regard to case, so "Block" and "BLOCK" are both accepted.
    /// </summary>
    public string LocationType { get; set; } = "block"; // block, industry, train, staging, storage
    public Guid? IndustryId { get; set; }
    public string? BlockId { get; set; }
    public string? TrainSymbol { get; set; }
    /// <summary>
    /// Required together with TrainSymbol when the type is "train". It is ignored for every other
    /// type.
    /// </summary>
    public int? PositionInTrain { get; set; }
    public string? TrackName { get; set; }
}

public class UpdateEquipmentLocationResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
