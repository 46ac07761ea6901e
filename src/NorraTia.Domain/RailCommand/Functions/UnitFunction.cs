/*
 * Models one numbered function of a unit as a small state counter, where CurrentState 0 means off
 * and any higher state counts as active. Create is the only way to build one, and every new
 * function starts at state 0. Activate and Deactivate then move the state according to Behavior.
 * SetState jumps straight to a state, clamped into the range 0 to MaxStates-1. Customize can
 * change only the label and category; the function number, behavior and state count stay fixed.
 */
namespace NorraTia.Domain.RailCommand.Functions;

public sealed class UnitFunction
{
    public int FunctionNumber { get; }
    public string Label { get; private set; }
    public string Category { get; private set; }
    public NorraTia.Domain.Enums.RailCommand.FunctionBehavior Behavior { get; }
    public int MaxStates { get; }
    public int CurrentState { get; private set; }
    public bool IsActive => CurrentState > 0;

    private UnitFunction(int functionNumber, string label, string category,
        NorraTia.Domain.Enums.RailCommand.FunctionBehavior behavior, int maxStates)
    {
        FunctionNumber = functionNumber;
        Label = label;
        Category = category;
        Behavior = behavior;
        // Toggle ignores the maxStates argument and always gets two states, so SetState(5) on a
        // toggle yields 1.
        MaxStates = behavior == NorraTia.Domain.Enums.RailCommand.FunctionBehavior.Toggle ? 2 : maxStates;
        CurrentState = 0;
    }

    public static UnitFunction Create(int functionNumber, string label, string category,
        NorraTia.Domain.Enums.RailCommand.FunctionBehavior behavior, int maxStates = 2)
        => new(functionNumber, label, category, behavior, maxStates);

    public void Activate()
    {
        switch (Behavior)
        {
            case NorraTia.Domain.Enums.RailCommand.FunctionBehavior.Toggle:
                CurrentState = CurrentState == 0 ? 1 : 0;
                break;
            case NorraTia.Domain.Enums.RailCommand.FunctionBehavior.Momentary:
                CurrentState = 1;
                break;
            case NorraTia.Domain.Enums.RailCommand.FunctionBehavior.Cycle:
                // Cycle wraps with the remainder: with MaxStates 3, the states run 0, 1, 2, 0.
                CurrentState = (CurrentState + 1) % MaxStates;
                break;
            case NorraTia.Domain.Enums.RailCommand.FunctionBehavior.Sequence:
                // Advance to the next state, wrapping back to 0 after the last one.
                var nextState = CurrentState + 1;
                CurrentState = nextState >= MaxStates ? 0 : nextState;
                break;
            case NorraTia.Domain.Enums.RailCommand.FunctionBehavior.Automatic:
                // Automatic functions are not stepped by Activate; only SetState changes them.
                break;
        }
    }

    public void Deactivate()
    {
        switch (Behavior)
        {
            case NorraTia.Domain.Enums.RailCommand.FunctionBehavior.Toggle:
                CurrentState = 0;
                break;
            case NorraTia.Domain.Enums.RailCommand.FunctionBehavior.Momentary:
                CurrentState = 0;
                break;
            case NorraTia.Domain.Enums.RailCommand.FunctionBehavior.Cycle:
            case NorraTia.Domain.Enums.RailCommand.FunctionBehavior.Sequence:
            case NorraTia.Domain.Enums.RailCommand.FunctionBehavior.Automatic:
                // Leave state alone for these behaviors.
                break;
        }
    }

    /// <summary>
    /// Out-of-range input is clamped rather than rejected: with MaxStates 4, SetState(7) gives 3
    /// and SetState(-1) gives 0.
    /// </summary>
    public void SetState(int state) => CurrentState = Math.Clamp(state, 0, MaxStates - 1);

    internal void Customize(string label, string category)
    {
        Label = label;
        Category = category;
    }
}
