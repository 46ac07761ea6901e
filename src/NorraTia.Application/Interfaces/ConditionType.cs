/*
 * Discriminates condition kinds, numbered in bands of ten per category: constants at 0, logic at
 * 10, blocks at 20, and so on up to turnouts at 70.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Condition type discriminator.
/// </summary>
public enum ConditionType
{
    True = 0,
    False = 1,

    And = 10,
    Or = 11,
    Not = 12,

    BlockOccupied = 20,
    BlockEmpty = 21,
    BlockReserved = 22,

    TrainInBlock = 30,
    TrainSpeed = 31,
    TrainDirection = 32,
    TrainMatchesDescription = 33,
    TrainFunctionActive = 34,

    VariableEquals = 40,
    VariableGreaterThan = 41,
    VariableLessThan = 42,
    VariableInRange = 43,

    TimeAfter = 50,
    TimeBefore = 51,
    TimeBetween = 52,

    SignalAspect = 60,

    TurnoutNormal = 70,
    TurnoutDiverging = 71,

    /// <summary>
    /// Custom is 100, clear of every band.
    /// </summary>
    Custom = 100
}
