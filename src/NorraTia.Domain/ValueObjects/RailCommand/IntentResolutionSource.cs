namespace NorraTia.Domain.ValueObjects.RailCommand;

/// <summary>
/// Where a resolved movement intent came from.
/// </summary>
public enum IntentResolutionSource
{
    Manual = 0,
    Derived = 1,
    BlockShuffle = 2,
    OperatorDeclared = 3,
    Waybill = 4,
    HintedByOperator = 5,
    TrainSchedule = 6,
    WaybillDirection = 7
}
