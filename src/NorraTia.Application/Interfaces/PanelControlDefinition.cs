/*
 * Full description of one panel control: its grid position and span, its look, and settings for
 * the rotary, slider, counter, text and accessory kinds. It also holds action lists kept apart as
 * main, release, off and threshold. Unlike PanelControlRegistration, each optional setting here
 * has a concrete default rather than null, so readers need no null checks on these fields.
 */
namespace NorraTia.Application.Interfaces;

public class PanelControlDefinition
{
    /// <summary>
    /// Each new instance gets a fresh Guid unless the initializer supplies one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public PanelControlType Type { get; init; }
    public string? PageId { get; init; }
    public string? GroupId { get; init; }
    public int GridRow { get; init; }
    public int GridColumn { get; init; }
    /// <summary>
    /// Both spans default to 1, so a control fills one grid cell unless told otherwise.
    /// </summary>
    public int GridSpanColumns { get; init; } = 1;
    public int GridSpanRows { get; init; } = 1;
    public string? Color { get; init; }
    public string? Icon { get; init; }
    public string? Label { get; init; }
    public string? Tooltip { get; init; }
    public bool IsLocked { get; init; }
    public bool DefaultState { get; init; }
    /// <summary>
    /// Zero positions by default, with RotaryLabels starting as an empty list.
    /// </summary>
    public int RotaryPositions { get; init; } = 0;
    public List<string> RotaryLabels { get; init; } = [];
    /// <summary>
    /// The defaults give a range from 0 to 100 in steps of 1, which is 101 selectable values.
    /// </summary>
    public decimal SliderMin { get; init; } = 0m;
    public decimal SliderMax { get; init; } = 100m;
    public decimal SliderStep { get; init; } = 1m;
    public List<PanelBoundAction> Actions { get; init; } = [];
    public List<PanelBoundAction> ReleaseActions { get; init; } = [];
    public List<PanelBoundAction> OffActions { get; init; } = [];
    public IndicatorBinding? IndicatorBinding { get; init; }
    public int CounterInitialValue { get; init; } = 0;
    public int CounterThreshold { get; init; } = 0;
    public CounterDirection CounterDirection { get; init; } = CounterDirection.Up;
    public List<PanelBoundAction> ThresholdActions { get; init; } = [];
    public bool CounterAutoReset { get; init; } = false;
    public string? TextFormat { get; init; }
    public string? TextBindingVariable { get; init; }
    public int TextMaxLength { get; init; } = 32;
    public AccessoryType AccessoryType { get; init; } = AccessoryType.Turnout;
    public int? DccAddress { get; init; }
    public int? DccSubAddress { get; init; }
}
