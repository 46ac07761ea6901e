/*
 * Records that describe a planned import of layout cells. Each planned cell carries its source
 * identity, grid position and span, element type, an optional hardware binding plan, and the
 * existing cells it replaces. Most properties are init-only. Conflict, supersession and hardware
 * binding can be set after construction, so later steps can mark up a plan in place. A superseded
 * cell refers to its replacement through that replacement's PlanCellId.
 */
using System;
using System.Collections.Generic;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.SpatialGraph;

#region Public planned cell DTO

/// <summary>
/// Planned layout cell.
/// </summary>
public sealed record TrainControllerImportApplyCellPlanDto
{
    /// <summary>
    /// Each new instance gets a fresh id unless an initializer sets one. A with-expression copies
    /// the field, so the copy keeps the same PlanCellId.
    /// </summary>
    private readonly Guid _planCellId = Guid.NewGuid();
    private readonly string _sourceKey;
    private readonly string? _sourceId;
    private readonly string _sourceKind;
    /// <summary>
    /// Defaults to a new command object. Record copies are shallow, so with-expression copies share
    /// this same instance.
    /// </summary>
    private readonly TrainControllerImportApplyCreateCommandDto _createCommand = new();

    public TrainControllerImportApplyCellPlanDto()
    {
    }

    public Guid PlanCellId
    {
        get => _planCellId;
        init => _planCellId = value;
    }

    public required string SourceKey
    {
        get => _sourceKey;
        init => _sourceKey = value;
    }

    public string? SourceId
    {
        get => _sourceId;
        init => _sourceId = value;
    }

    public required string SourceKind
    {
        get => _sourceKind;
        init => _sourceKind = value;
    }

    public int Col { get; init; }
    public int Row { get; init; }
    public SwitchboardBand Band { get; init; }
    public int ElementTypeId { get; init; }
    public string? ElementTypeCode { get; init; }
    public byte Orientation { get; init; }
    public string? Name { get; init; }
    public int? DccAddress { get; init; }
    /// <summary>
    /// Span values default to 1, so a cell with no span set covers a single grid position.
    /// </summary>
    public int SpanWidth { get; init; } = 1;
    public int SpanHeight { get; init; } = 1;
    public string? ConfigJson { get; init; }

    public bool ReplacesExisting { get; init; }

    public bool HasConflict { get; set; }
    public string? Conflict { get; set; }
    public bool IsSuperseded { get; set; }
    public Guid? SupersededByPlanCellId { get; set; }

    public List<TrainControllerImportApplyReplacementDto> Replacements { get; init; } = [];
    public TrainControllerImportApplyHardwareBindingPlanDto? HardwareBinding { get; set; }

    public TrainControllerImportApplyCreateCommandDto CreateCommand
    {
        get => _createCommand;
        init => _createCommand = value;
    }
}
#endregion

#region Hardware binding plan

/// <summary>
/// Hardware binding plan for a planned cell.
/// </summary>
public sealed record TrainControllerImportApplyHardwareBindingPlanDto
{
    public int? ConnectionIndex { get; init; }
    public string? ConnectionName { get; init; }
    public int ProtocolAddress { get; init; }
    public HardwareBindingTarget TargetType { get; init; }
    public string? Source { get; init; }

    public Guid? ResolvedConnectionId { get; init; }
    public string? ResolvedConnectionName { get; init; }
    /// <summary>
    /// Defaults to the text "unresolved" and is never updated from ResolvedConnectionId.
    /// </summary>
    public string ResolutionStatus { get; init; } = "unresolved";
    public string? ResolutionMessage { get; init; }

    public string? Description { get; init; }

    /// <summary>
    /// Derived only from ResolvedConnectionId having a value, not from ResolutionStatus.
    /// </summary>
    public bool IsResolved => ResolvedConnectionId.HasValue;
}
#endregion

#region Required replacement plan

/// <summary>
/// Existing cell replaced by a planned cell.
/// </summary>
public sealed record TrainControllerImportApplyReplacementDto
{
    public Guid CellId { get; init; }
    public string? ElementTypeCode { get; init; }
    public SwitchboardBand Band { get; init; }
    public bool IsTargetCell { get; init; }
}
#endregion
