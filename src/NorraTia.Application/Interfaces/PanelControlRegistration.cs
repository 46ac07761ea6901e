/*
 * Input shape for registering a panel control. Only Name is required. Most kind-specific settings
 * are nullable, so a caller can leave them unset, while Actions, the spans, TextMaxLength and
 * AccessoryType carry the same concrete defaults as PanelControlDefinition.
 */
namespace NorraTia.Application.Interfaces;

public class PanelControlRegistration
{
    /// <summary>
    /// The required modifier forces every object initializer to set this.
    /// </summary>
    public required string Name { get; init; }
    public PanelControlType Type { get; init; }

    public string? PageId { get; init; }
    public string? GroupId { get; init; }
    public int GridRow { get; init; }
    public int GridColumn { get; init; }
    public int GridSpanColumns { get; init; } = 1;
    public int GridSpanRows { get; init; } = 1;

    public string? Color { get; init; }
    public string? Icon { get; init; }
    public string? Label { get; init; }
    public string? Tooltip { get; init; }

    public bool IsLocked { get; init; }

    public bool DefaultState { get; init; }

    /// <summary>
    /// Null here means not given, unlike the definition's fixed defaults of 0 positions and a
    /// slider range of 0 to 100 with step 1.
    /// </summary>
    public int? RotaryPositions { get; init; }
    public List<string>? RotaryLabels { get; init; }

    public decimal? SliderMin { get; init; }
    public decimal? SliderMax { get; init; }
    public decimal? SliderStep { get; init; }

    public List<PanelBoundAction> Actions { get; init; } = [];
    /// <summary>
    /// Actions defaults to an empty list, but ReleaseActions, OffActions and ThresholdActions stay
    /// null when omitted.
    /// </summary>
    public List<PanelBoundAction>? ReleaseActions { get; init; }

    public List<PanelBoundAction>? OffActions { get; init; }

    public IndicatorBinding? IndicatorBinding { get; init; }

    public int? CounterInitialValue { get; init; }
    public int? CounterThreshold { get; init; }
    /// <summary>
    /// It has no initializer here, so it takes the enum's default value instead of the definition's
    /// Up.
    /// </summary>
    public CounterDirection CounterDirection { get; init; }
    public List<PanelBoundAction>? ThresholdActions { get; init; }
    public bool CounterAutoReset { get; init; }

    public string? TextFormat { get; init; }
    public string? TextBindingVariable { get; init; }
    public int TextMaxLength { get; init; } = 32;

    public AccessoryType AccessoryType { get; init; } = AccessoryType.Turnout;
    public int? DccAddress { get; init; }
    public int? DccSubAddress { get; init; }
}
