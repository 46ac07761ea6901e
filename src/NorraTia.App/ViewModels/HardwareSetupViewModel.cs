/*
 * Loads one layout's hardware connections into an observable list and drives an add/edit form for
 * them. The constructor takes the layout from the current layout context and starts loading at
 * once, exposing that work as Ready. NewConnection and Edit fill the form fields and open the
 * form. Save turns those fields into an edit record and sends it to the catalog, as an update when
 * a connection id is being edited or as a create otherwise, then reloads the list. Delete also
 * reloads after success, and both mark IsBusy while the catalog call runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Backs the Hardware setup page: the layout's controller connections,
/// with add/edit/delete and an auto-connect toggle per connection.
/// </summary>
public sealed partial class HardwareSetupViewModel : ViewModelBase
{
    private readonly IHardwareConnectionCatalog? _catalog;
    private readonly Guid _layoutId;

    /// <summary>
    /// With no catalog and no layout, loading ends at once with the "select a layout" status, and
    /// HasLayout is false.
    /// </summary>
    public HardwareSetupViewModel()
        : this(null, null)
    {
    }

    public HardwareSetupViewModel(IHardwareConnectionCatalog? catalog, ICurrentLayoutContext? layoutContext)
    {
        _catalog = catalog;
        var selection = layoutContext?.Current;
        // A missing selection becomes Guid.Empty, which LoadAsync and Save both treat as having no
        // layout.
        _layoutId = selection?.LayoutId ?? Guid.Empty;
        LayoutName = selection?.LayoutName;
        // The first catalog driver is the form's default, so Drivers must hold at least one entry
        // or this indexing throws.
        _selectedDriver = HardwareDriverCatalog.Drivers[0];
        // LoadAsync runs synchronously up to its first await, so the no-layout status is already
        // set when the constructor returns. Any exception from ListAsync is held in this task
        // rather than thrown here.
        Ready = LoadAsync();
    }

    public string? LayoutName { get; }

    public Task Ready { get; }

    /// <summary>The packaged driver choices for the add/edit form's Driver field.</summary>
    public System.Collections.Generic.IReadOnlyList<HardwareDriver> Drivers => HardwareDriverCatalog.Drivers;

    public bool HasLayout => _layoutId != Guid.Empty;

    /// <summary>True when the layout has no connection rows yet.</summary>
    public bool IsEmpty => Connections.Count == 0;

    public string FormTitle => _editingId is null ? "Add connection" : "Edit connection";

    /// <summary>The selected driver row's own connection-string example.</summary>
    public string ConnectionPlaceholder => SelectedDriver?.Placeholder ?? "Connection address";

    /// <summary>The selected driver row's own helper text.</summary>
    public string ConnectionHint => SelectedDriver?.Hint ?? string.Empty;

    public ObservableCollection<HardwareConnection> Connections { get; } = new();

    [ObservableProperty] private string _status = "Loading hardware connections…";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormTitle))]
    private bool _isEditing;
    /// <summary>
    /// Null means the form is adding a new connection; otherwise it holds the id being edited. It
    /// isn't observable, so code that changes it raises FormTitle by hand.
    /// </summary>
    private Guid? _editingId;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionPlaceholder))]
    [NotifyPropertyChangedFor(nameof(ConnectionHint))]
    private HardwareDriver _selectedDriver;
    [ObservableProperty] private string _displayName = string.Empty;
    [ObservableProperty] private string _connectionString = string.Empty;
    [ObservableProperty] private bool _canTrackPower = true;
    [ObservableProperty] private bool _canLocoControl = true;
    [ObservableProperty] private bool _canTurnoutControl = true;
    [ObservableProperty] private bool _canDetection;
    [ObservableProperty] private bool _canSignalControl;
    [ObservableProperty] private bool _canRailCom;
    [ObservableProperty] private bool _canProgramming;
    [ObservableProperty] private bool _isPrimary;
    [ObservableProperty] private bool _isEnabled = true;
    [ObservableProperty] private bool _autoConnect = true;
    [ObservableProperty] private bool _isBusy;

    private async Task LoadAsync()
    {
        if (_catalog is null || _layoutId == Guid.Empty)
        {
            Status = "Select a layout to configure its hardware connections.";
            return;
        }

        var connections = await _catalog.ListAsync(_layoutId);
        Connections.Clear();
        foreach (var connection in connections)
        {
            Connections.Add(connection);
        }

        // Connections doesn't raise property change for IsEmpty, so it is raised here after the
        // list is refilled.
        OnPropertyChanged(nameof(IsEmpty));

        Status = Connections.Count > 0
            ? $"{Connections.Count} connection(s) configured."
            : "No hardware connections yet — add your command station below.";
    }

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    [RelayCommand]
    private void NewConnection()
    {
        _editingId = null;
        SelectedDriver = HardwareDriverCatalog.Drivers[0];
        DisplayName = string.Empty;
        ConnectionString = string.Empty;
        CanTrackPower = true;
        CanLocoControl = true;
        CanTurnoutControl = true;
        CanDetection = false;
        CanSignalControl = false;
        CanRailCom = false;
        CanProgramming = false;
        // A new connection defaults to primary only when none exist yet, so the first one added is
        // primary.
        IsPrimary = Connections.Count == 0;
        IsEnabled = true;
        AutoConnect = true;
        // IsEditing notifies FormTitle only when its value changes, so switching between Add and
        // Edit while the form is open needs this explicit raise.
        OnPropertyChanged(nameof(FormTitle));
        IsEditing = true;
    }

    [RelayCommand]
    private void Edit(HardwareConnection? connection)
    {
        if (connection is null)
        {
            return;
        }

        _editingId = connection.Id;
        // An unknown driver code falls back to the first driver, so SelectedDriver is never null.
        SelectedDriver = HardwareDriverCatalog.Find(connection.DriverType) ?? HardwareDriverCatalog.Drivers[0];
        DisplayName = connection.DisplayName;
        ConnectionString = connection.ConnectionString;
        CanTrackPower = connection.CanTrackPower;
        CanLocoControl = connection.CanLocoControl;
        CanTurnoutControl = connection.CanTurnoutControl;
        CanDetection = connection.CanDetection;
        CanSignalControl = connection.CanSignalControl;
        CanRailCom = connection.CanRailCom;
        CanProgramming = connection.CanProgramming;
        IsPrimary = connection.IsPrimary;
        IsEnabled = connection.IsEnabled;
        AutoConnect = connection.AutoConnect;
        OnPropertyChanged(nameof(FormTitle));
        IsEditing = true;
    }

    /// <summary>
    /// Only the form is hidden; its fields keep their values until the next NewConnection or Edit.
    /// </summary>
    [RelayCommand]
    private void Cancel() => IsEditing = false;

    [RelayCommand]
    private async Task Save()
    {
        if (_catalog is null || _layoutId == Guid.Empty)
        {
            Status = "Select a layout before saving a connection.";
            return;
        }

        // Whitespace-only values count as empty, and valid ones are trimmed before being sent.
        if (string.IsNullOrWhiteSpace(DisplayName) || string.IsNullOrWhiteSpace(ConnectionString))
        {
            Status = "Give the connection a name and a connection address.";
            return;
        }

        // A new row goes last, so with three rows it gets SortOrder 3. An edited row keeps its own
        // SortOrder, or gets the count if it is no longer in the list.
        var edit = new HardwareConnectionEdit(
            DriverType: SelectedDriver.Code,
            ConnectionString: ConnectionString.Trim(),
            DisplayName: DisplayName.Trim(),
            CanTrackPower: CanTrackPower,
            CanLocoControl: CanLocoControl,
            CanTurnoutControl: CanTurnoutControl,
            CanDetection: CanDetection,
            CanSignalControl: CanSignalControl,
            CanRailCom: CanRailCom,
            CanProgramming: CanProgramming,
            IsPrimary: IsPrimary,
            IsEnabled: IsEnabled,
            AutoConnect: AutoConnect,
            SortOrder: _editingId is null ? Connections.Count : Connections.FirstOrDefault(c => c.Id == _editingId)?.SortOrder ?? Connections.Count);

        IsBusy = true;
        try
        {
            // The pattern match picks update for an edited id and create for a new connection.
            var result = _editingId is { } id
                ? await _catalog.UpdateAsync(id, edit)
                : await _catalog.CreateAsync(_layoutId, edit);

            if (!result.Success)
            {
                Status = result.Error ?? "Couldn't save the connection.";
                // On failure the form stays open with the user's input, and the finally block
                // still clears IsBusy.
                return;
            }

            IsEditing = false;
            // Reloading replaces every row and resets Status with the new count.
            await LoadAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task Delete(HardwareConnection? connection)
    {
        // Unlike Save, no layout check is made here; only a catalog and a connection are needed.
        if (_catalog is null || connection is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _catalog.DeleteAsync(connection.Id);
            if (!result.Success)
            {
                Status = result.Error ?? "Couldn't delete the connection.";
                return;
            }

            // The reload refreshes the list, IsEmpty and the status message after the row is
            // removed.
            await LoadAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }
}
