using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// One function button on an Ops row. Toggleable only — momentary vs. latching behavior
/// and user labels arrive with the inspector.
/// </summary>
public sealed partial class OpsFunctionButton : ObservableObject
{
    public OpsFunctionButton(Guid trainId, int number, string label)
    {
        TrainId = trainId;
        Number = number;
        Label = label;
    }

    public Guid TrainId { get; }
    public int Number { get; }
    public string Label { get; }

    [ObservableProperty] private bool _isOn;
}

/// <summary>
/// One selectable train row: the five common controls from <see cref="OpsTrainState"/> plus a
/// 0..28 button grid — the NCE full-support ceiling, matching the protocol's extended path,
/// so nothing the protocol can address is hidden. Direction stays a plain string (not an
/// enum): <see cref="OpsTrainState.Direction"/> is an open string and the panic scan only
/// enforces its declared values — unknown strings are ignored, never guessed.
/// </summary>
public sealed partial class OpsTrainRow : ObservableObject
{
    public const int MaxFunction = 28;

    private static readonly IReadOnlyDictionary<int, string> CommonFunctionLabels =
        new Dictionary<int, string>
        {
            [0] = "Light", [1] = "Bell", [2] = "Horn", [3] = "Coupler", [4] = "Dyno",
            [5] = "Brake", [6] = "Notch+", [7] = "Notch-", [8] = "Mute",
        };

    public OpsTrainRow(OpsTrainState state)
    {
        TrainId = state.TrainId;
        Name = state.Name;
        // Writes the backing fields directly, so building a row raises no change notifications.
        _speed = state.Speed;
        _direction = state.Direction;
        BlockId = state.BlockId;
        // The bound is inclusive, so every row gets exactly 29 buttons, F0 through F28, in number
        // order.
        for (var i = 0; i <= MaxFunction; i++)
        {
            // Numbers 0 to 8 get fixed names; any other number falls back to its index, so 12
            // becomes "F12".
            var label = CommonFunctionLabels.TryGetValue(i, out var known) ? known : $"F{i}";
            // Each button carries the train id, so a button press can be traced to its row without
            // a back-reference.
            Functions.Add(new OpsFunctionButton(TrainId, i, label));
        }
    }

    public Guid TrainId { get; }
    public string Name { get; }
    public Guid? BlockId { get; }

    /// <summary>0..28; the control card's own max is the single clamp authority.</summary>
    [ObservableProperty] private int _speed;

    /// <summary>Lower-cased wire direction string: forward / reverse / unknown.</summary>
    [ObservableProperty] private string _direction;

    public ObservableCollection<OpsFunctionButton> Functions { get; } = new();
}
