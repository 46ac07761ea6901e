/*
 * Offers crew role and era choices for starting a session and reports the operator's decision
 * through events. The two choice types each carry an IsSelected flag, which the view model keeps
 * in step with SelectedRole and SelectedEra by clearing every other item whenever one is picked.
 * The constructor builds fixed lists of six roles and five eras and preselects Engineer and
 * Modern, so both selections are set before any command runs. BeginSession raises Begin with the
 * chosen role and era only when both are non-null, and Cancel raises Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
using NorraTia.Domain.Enums;

namespace NorraTia.App.ViewModels;

/// <summary>A selectable crew role with a one-line description.</summary>
public sealed partial class RoleChoice : ObservableObject
{
    public RoleChoice(ParticipantRole role, string name, string blurb)
    {
        Role = role;
        Name = name;
        Blurb = blurb;
    }

    public ParticipantRole Role { get; }
    public string Name { get; }
    public string Blurb { get; }

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>A railroading era with its year range and character.</summary>
public sealed partial class EraChoice : ObservableObject
{
    public EraChoice(RailroadEra era, string name, string blurb)
    {
        Era = era;
        Name = name;
        Blurb = blurb;
        // Years is computed once here from the era's year range, joined with an en dash, and does
        // not change afterward.
        Years = era.GetYearRangeLabel("–");
    }

    public RailroadEra Era { get; }
    public string Name { get; }
    public string Years { get; }
    public string Blurb { get; }

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// Step 02 of the session sequence: choose the operating role and the era the
/// session simulates. Once both are set, Begin Session lights up — the step's rule.
/// </summary>
public sealed partial class RoleEraStartViewModel : ViewModelBase
{
    public RoleEraStartViewModel() : this(null) { }

    public RoleEraStartViewModel(string? layoutName)
    {
        // Blank or whitespace-only names become null, so a view has only one "no layout" case to
        // handle.
        LayoutName = string.IsNullOrWhiteSpace(layoutName) ? null : layoutName;

        Roles = new List<RoleChoice>
        {
            new(ParticipantRole.Dispatcher, "Dispatcher", "Route trains and authorize movements across the railroad."),
            new(ParticipantRole.Engineer, "Engineer", "Run a locomotive — throttle, brakes, and reading signals."),
            new(ParticipantRole.Yardmaster, "Yardmaster", "Build and break down trains; classify cars in the yard."),
            new(ParticipantRole.Conductor, "Conductor", "Manage the consist, waybills, and switching moves."),
            new(ParticipantRole.TowerOperator, "Tower Operator", "Control signals and interlocking at a tower."),
            new(ParticipantRole.Observer, "Observer", "Watch the session without operating."),
        };

        Eras = new List<EraChoice>
        {
            new(RailroadEra.EarlySteam, "Early Steam", "Hand brakes and link-and-pin couplers; brakeman-era operating."),
            new(RailroadEra.LateSteam, "Late Steam", "Air brakes, automatic couplers, ABS emerging."),
            new(RailroadEra.Transition, "Transition", "Dieselization; TT&TO giving way to CTC and radio."),
            new(RailroadEra.Modern, "Modern", "Full CTC, PTC, intermodal, Class I consolidation."),
            new(RailroadEra.Current, "Current", "Live-data era — real weather, traffic, and economic feeds."),
        };

        // First throws if the value is missing, but both defaults are in the lists built just
        // above. Going through the select methods rather than setting the properties directly also
        // sets the matching IsSelected flag.
        SelectRole(Roles.First(r => r.Role == ParticipantRole.Engineer));
        SelectEra(Eras.First(e => e.Era == RailroadEra.Modern));
    }

    /// <summary>The track-plan name, when launched from a selected map.</summary>
    public string? LayoutName { get; }

    public IReadOnlyList<RoleChoice> Roles { get; }
    public IReadOnlyList<EraChoice> Eras { get; }

    [ObservableProperty]
    private RoleChoice? _selectedRole;

    [ObservableProperty]
    private EraChoice? _selectedEra;

    [RelayCommand]
    private void SelectRole(RoleChoice choice)
    {
        // A null parameter returns early and leaves the current selection and flags untouched.
        if (choice is null)
        {
            return;
        }

        foreach (var r in Roles)
        {
            // Comparing by reference flags only the instance passed in. A choice that is not in
            // Roles clears every flag but still becomes SelectedRole.
            r.IsSelected = ReferenceEquals(r, choice);
        }

        SelectedRole = choice;
    }

    [RelayCommand]
    private void SelectEra(EraChoice choice)
    {
        if (choice is null)
        {
            return;
        }

        foreach (var e in Eras)
        {
            // Works the same way as the role loop, so exactly one era from Eras is flagged after a
            // pick from the list.
            e.IsSelected = ReferenceEquals(e, choice);
        }

        SelectedEra = choice;
    }

    /// <summary>Fired when the operator confirms role + era (Begin Session).</summary>
    public event EventHandler<SessionStartOptions>? Begin;

    /// <summary>Fired when the operator backs out without beginning.</summary>
    public event EventHandler? Cancelled;

    [RelayCommand]
    private void BeginSession()
    {
        // Both properties have public setters and can be set back to null; in that case no event
        // is raised.
        if (SelectedRole is null || SelectedEra is null)
        {
            return;
        }

        // Subscribers receive only the enum values, not the choice objects.
        Begin?.Invoke(this, new SessionStartOptions(SelectedRole.Role, SelectedEra.Era));
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke(this, EventArgs.Empty);
}
