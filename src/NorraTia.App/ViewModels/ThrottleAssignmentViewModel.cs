namespace NorraTia.App.ViewModels;
using NorraTia.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

// One row per assigned virtual address, plus the consists still available for
// an assignment. The board itself (and the free-address suggestion) is supplied
// by the sidecar; this view model only renders it.
public sealed partial class ThrottleAssignmentViewModel : PollingViewModelBase
{
    private readonly IThrottleService? _throttles;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOffline))]
    private bool _isLoading = true;

    // The full sidecar payload - renders offline honestly when null.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOffline))]
    [NotifyPropertyChangedFor(nameof(SuggestedVirtualAddress))]
    private ThrottleAssignmentBoardView? _board;

    [ObservableProperty] private string _statusText = "Loading throttle assignments…";

    public ObservableCollection<ThrottleAssignmentView> Assignments { get; } = new();
    public ObservableCollection<ConsistOptionView> Consists { get; } = new();

    // The free-address suggestion computed by the sidecar itself.
    public int SuggestedVirtualAddress => Board?.SuggestedVirtualAddress ?? -1;

    // The operator's pick from the consist combo box.
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AssignCommand))]
    private ConsistOptionView? _selectedConsist;

    // The selected assigned row, target of the release command.
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ReleaseCommand))]
    private ThrottleAssignmentView? _selectedAssignment;

    /// <summary>
    /// Only true after a load completes with no board, so the first load shows as loading rather
    /// than offline.
    /// </summary>
    public bool IsOffline => !IsLoading && Board is null;

    public ThrottleAssignmentViewModel(IThrottleService? throttles = null) : base()
    {
        // No sidecar wired = honest empty state instead of throwing.
        _throttles = throttles;
        // The base constructor has finished before this call, so the first load starts here; the
        // returned task is not awaited, so construction never waits for the sidecar.
        RefreshNow();
    }

    [RelayCommand(CanExecute = nameof(CanAssign))]
    private async Task Assign()
    {
        // Repeats the CanAssign checks because the suggested address can drop below zero between
        // the button enabling and the click; without a guard a negative address would be sent.
        if (_throttles is null || SelectedConsist is not { } consist || SuggestedVirtualAddress < 0) { return; }
        AssignThrottleResultView result = await _throttles.AssignAsync(
            new AssignThrottleRequest(SuggestedVirtualAddress, consist.ConsistId, consist.TrainName, consist.TrainName));
        // The status reports the address the sidecar returned, which can differ from the
        // suggestion that was sent.
        StatusText = result.Accepted
            ? $"Assigned {consist.TrainName} to address {result.VirtualAddress}."
            : $"Assign failed: {result.Reason}";
        // A refresh reconciles the board with the accepted state either way.
        await RefreshNow();
    }

    private bool CanAssign() => _throttles is not null && SelectedConsist is not null && SuggestedVirtualAddress >= 0;

    [RelayCommand(CanExecute = nameof(CanRelease))]
    private async Task Release()
    {
        if (_throttles is null || SelectedAssignment is not { } assignment) { return; }
        // The address is copied first because the refresh below clears Assignments and the
        // selected row may no longer be in the board.
        int address = assignment.VirtualAddress;
        bool accepted = await _throttles.ReleaseAsync(address);
        StatusText = accepted ? $"Released address {address}." : $"Release of address {address} was not accepted.";
        await RefreshNow();
    }

    private bool CanRelease() => _throttles is not null && SelectedAssignment is not null;

    protected override async Task RefreshCoreAsync()
    {
        IsLoading = true;
        // Clearing the lists clears the picks bound to them, so they are taken back after the fill.
        (ConsistOptionView? consist, ThrottleAssignmentView? assignment) = (SelectedConsist, SelectedAssignment);
        // Both lists are cleared before the fetch, so while loading, and after an offline result,
        // they stay empty instead of showing stale rows.
        Assignments.Clear();
        Consists.Clear();
        if (_throttles is null)
        {
            // A null board keeps IsOffline true and the suggested address at -1, which disables
            // assignment.
            Board = null;
            StatusText = "Sidecar not configured.";
            IsLoading = false;
            return;
        }
        ThrottleAssignmentBoardView? board = await _throttles.GetBoardAsync();
        // Cleared again after the fetch, so two overlapping refreshes fill them once.
        Assignments.Clear();
        Consists.Clear();
        Board = board;
        if (board is null) { StatusText = "Engine offline — throttle assignment unavailable."; }
        else
        {
            foreach (ThrottleAssignmentView row in board.Assignments) { Assignments.Add(row); }
            foreach (ConsistOptionView option in board.Consists) { Consists.Add(option); }
            SelectedConsist = Consists.FirstOrDefault(c => c == consist);
            SelectedAssignment = Assignments.FirstOrDefault(a => a == assignment);
            StatusText = board.SuggestedVirtualAddress >= 0
                ? $"{Assignments.Count} assigned · next free address {board.SuggestedVirtualAddress}"
                : $"{Assignments.Count} assigned · no free virtual addresses";
        }
        // Refresh the assign button's enabled state against the new board.
        AssignCommand.NotifyCanExecuteChanged();
        IsLoading = false;
    }
}
