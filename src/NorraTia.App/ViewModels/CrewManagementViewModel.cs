using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Era-toggleable crew management workbench end to end: members on the panel, active
/// assignments of members to trains, and the flows to add a member and to assign one
/// to a train. The panel title and labels branch on <see cref="Era"/>.
/// </summary>
public sealed partial class CrewManagementViewModel : ViewModelBase
{
    private readonly ICrewCatalog? _catalog;

    /// <summary>
    /// The era the panel currently renders under.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(PanelTitle), nameof(Subtitle), nameof(CrewSectionTitle),
        nameof(AssignmentsSectionTitle), nameof(AssignedLabel))]
    private CrewPanelEra _era;

    /// <summary>The selectable eras.</summary>
    public IReadOnlyList<CrewPanelEra> Eras { get; } = Enum.GetValues<CrewPanelEra>();

    /// <summary>Crew members on the panel.</summary>
    public ObservableCollection<CrewMember> Members { get; } = new();

    /// <summary>Active member-to-train assignments.</summary>
    public ObservableCollection<CrewAssignment> Assignments { get; } = new();

    /// <summary>Selectable crew roles for the assign and add-member flows.</summary>
    public IReadOnlyList<CrewRole> Roles { get; } = Enum.GetValues<CrewRole>();

    /// <summary>Gets or sets the banner shown above the panel.</summary>
    [ObservableProperty]
    private string _status = "Loading crew…";

    /// <summary>Gets or sets the member being assigned to a train (inline assign panel).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAssigning))]
    private CrewMember? _selectedMember;

    /// <summary>Gets or sets the train id for the assignment in progress.</summary>
    [ObservableProperty]
    private string _assignTrainId = string.Empty;

    /// <summary>Gets or sets the DCC address for the assignment in progress.</summary>
    [ObservableProperty]
    private int _assignDccAddress = 3;

    /// <summary>Gets or sets the role for the assignment in progress.</summary>
    [ObservableProperty]
    private CrewRole _assignRole = CrewRole.Engineer;

    /// <summary>Gets or sets a value indicating whether the add-member inline form is open.</summary>
    [ObservableProperty]
    private bool _isAddingMember;

    /// <summary>Gets or sets the new member's name.</summary>
    [ObservableProperty]
    private string _newMemberName = string.Empty;

    /// <summary>Gets or sets the new member's callsign.</summary>
    [ObservableProperty]
    private string _newMemberCallsign = string.Empty;

    /// <summary>Gets or sets the new member's starting role.</summary>
    [ObservableProperty]
    private CrewRole _newMemberRole = CrewRole.Engineer;

    /// <summary>Gets or sets a value indicating whether create/assign/release is in flight.</summary>
    [ObservableProperty]
    private bool _isBusy;

    public CrewManagementViewModel()
        : this(null)
    {
    }

    public CrewManagementViewModel(ICrewCatalog? catalog)
    {
        _catalog = catalog;
        // The constructor can't await, so the first load is kept as a task; any exception from the
        // catalog surfaces only through Ready, not at construction.
        Ready = LoadAsync();
    }

    /// <summary>
    /// Completes after the first load — constructors can not await, and tests must be able to.
    /// </summary>
    public Task Ready { get; }

    /// <summary>The era-aware panel title shown at the window top.</summary>
    public string PanelTitle => CrewEraLabels.PanelTitle(Era);

    /// <summary>The era-aware subtitle under the panel title.</summary>
    public string Subtitle => CrewEraLabels.Subtitle(Era);

    /// <summary>The era-aware heading over the crew list.</summary>
    public string CrewSectionTitle => CrewEraLabels.CrewSectionTitle(Era);

    /// <summary>The era-aware heading over the assignments list.</summary>
    public string AssignmentsSectionTitle => CrewEraLabels.AssignmentsSectionTitle(Era);

    /// <summary>The era-aware "assigned where" header over the assignments list.</summary>
    public string AssignedLabel => CrewEraLabels.AssignedLabel(Era);

    /// <summary>Gets a value indicating whether the panel has any crew members.</summary>
    public bool HasMembers => Members.Count > 0;

    /// <summary>Gets a value indicating whether the panel has any active assignments.</summary>
    public bool HasAssignments => Assignments.Count > 0;

    /// <summary>Gets a value indicating whether an assignment panel is open for the selected member.</summary>
    public bool IsAssigning => SelectedMember is not null;

    private async Task LoadAsync()
    {
        // Without a catalog, as with the parameterless constructor, the lists stay empty and every
        // command below returns at once.
        if (_catalog is null)
        {
            Status = "Crew management is unavailable offline.";
            return;
        }

        // Both lists are fetched before either collection is touched, so a failing fetch leaves
        // the previous contents on screen instead of a half-cleared panel.
        var members = await _catalog.ListMembersAsync();
        var assignments = await _catalog.ListAssignmentsAsync();

        Members.Clear();
        foreach (var member in members)
        {
            Members.Add(member);
        }

        Assignments.Clear();
        foreach (var assignment in assignments)
        {
            Assignments.Add(assignment);
        }

        // HasMembers and HasAssignments are computed from the collections and raise no change of
        // their own, so they are announced by hand after every refill.
        OnPropertyChanged(nameof(HasMembers));
        OnPropertyChanged(nameof(HasAssignments));
        Status = $"{Members.Count} crew member(s), {Assignments.Count} active assignment(s).";
    }

    /// <summary>Reloads the panel from the catalog.</summary>
    [RelayCommand]
    private Task Refresh() => LoadAsync();

    /// <summary>Opens the inline assignment panel for an available member.</summary>
    [RelayCommand]
    private void SelectMember(CrewMember? member)
    {
        if (member is null)
        {
            return;
        }

        // Only available members open the assign panel; for anyone else the banner explains why,
        // and any panel already open stays as it was.
        if (!member.IsAvailable)
        {
            Status = $"{member.Name} is {member.Status} — only available crew can be assigned.";
            return;
        }

        // The form is reset every time a member is picked, so values typed for an earlier member
        // never carry over. Address 3 and Engineer match the field defaults.
        SelectedMember = member;
        AssignTrainId = string.Empty;
        AssignDccAddress = 3;
        AssignRole = CrewRole.Engineer;
    }

    /// <summary>Closes the inline assignment panel.</summary>
    [RelayCommand]
    private void CancelAssign() => SelectedMember = null;

    /// <summary>Creates an active assignment for the selected member.</summary>
    [RelayCommand]
    private async Task Assign()
    {
        if (_catalog is null || SelectedMember is null)
        {
            return;
        }

        // Blank, malformed and all-zero ids are all rejected here. Trim lets a pasted id with
        // surrounding spaces still parse, and the null check guards a binding that pushed null
        // into the text.
        if (!Guid.TryParse(AssignTrainId?.Trim(), out var trainId) || trainId == Guid.Empty)
        {
            Status = "Enter a valid train id to assign.";
            return;
        }

        // The range is inclusive at both ends: 1 and 9999 pass, 0 and 10000 stop the assign with a
        // banner and no catalog call.
        if (AssignDccAddress is < 1 or > 9999)
        {
            Status = "DCC address must be 1–9999.";
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _catalog.AssignAsync(new CrewAssignRequest(
                SelectedMember.Id, trainId, AssignDccAddress, AssignRole));
            // On a rejected assign the panel stays open with its inputs kept, so the user can
            // correct them and try again.
            if (!result.Success)
            {
                Status = result.Error ?? "Couldn't assign the crew member.";
                return;
            }

            // The panel closes before reloading so the form is gone while the lists refresh;
            // LoadAsync then overwrites Status with the fresh counts.
            SelectedMember = null;
            await LoadAsync();
        }
        finally
        {
            // Clearing in finally means a throwing catalog call or reload can't leave the panel
            // stuck busy.
            IsBusy = false;
        }
    }

    /// <summary>Releases an active assignment.</summary>
    [RelayCommand]
    private async Task Release(CrewAssignment? assignment)
    {
        if (_catalog is null || assignment is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Removal comes from the reload that follows, not from a local removal, so the list
            // always mirrors the catalog.
            var result = await _catalog.ReleaseAsync(assignment.Id, null);
            if (!result.Success)
            {
                Status = result.Error ?? "Couldn't release the assignment.";
                return;
            }

            await LoadAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Opens the add-member form with a fresh slate.</summary>
    [RelayCommand]
    private void AddMember()
    {
        NewMemberName = string.Empty;
        NewMemberCallsign = string.Empty;
        NewMemberRole = CrewRole.Engineer;
        IsAddingMember = true;
    }

    /// <summary>Closes the add-member form.</summary>
    [RelayCommand]
    private void CancelAddMember() => IsAddingMember = false;

    /// <summary>Creates the new crew member from the add-member form.</summary>
    [RelayCommand]
    private async Task SaveMember()
    {
        if (_catalog is null)
        {
            return;
        }

        // Whitespace-only input counts as empty; the values are trimmed before being sent.
        if (string.IsNullOrWhiteSpace(NewMemberName) || string.IsNullOrWhiteSpace(NewMemberCallsign))
        {
            Status = "Give the crew member a name and a callsign.";
            return;
        }

        IsBusy = true;
        try
        {
            // A new member starts with exactly one role, the one chosen in the form.
            var result = await _catalog.CreateMemberAsync(new CrewMemberCreate(
                NewMemberName.Trim(), NewMemberCallsign.Trim(), [NewMemberRole]));
            if (!result.Success)
            {
                Status = result.Error ?? "Couldn't add the crew member.";
                return;
            }

            // The form closes only on success; on failure it stays open with the typed values
            // intact.
            IsAddingMember = false;
            await LoadAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }
}
