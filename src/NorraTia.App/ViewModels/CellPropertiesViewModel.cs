/*
 * Mirrors one selected editor cell into bindable fields, lets the operator edit them, and on Apply
 * builds both an update request and a modified copy of the cell, raising them together through
 * Committed. Load resets all panel state and copies the cell's values. When SchemaResolver yields
 * a schema for the cell's element type, Load also builds one field view model per schema field,
 * seeded from the parsed ConfigJson. Apply validates those typed fields, merges them back into the
 * JSON text, normalizes the remaining inputs and replaces the held cell with the updated copy.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RailCommand;
using System.Text.Json.Nodes;


namespace NorraTia.App.ViewModels;

/// <summary>
/// Data-bound editor for the cell currently selected in the Track Editor.
/// The operator changes fields and presses <b>Apply</b>; the resulting
/// <see cref="CellPropertyCommit"/> is raised for the host to persist.
/// </summary>
public sealed partial class CellPropertiesViewModel : ViewModelBase {
    /// <summary>
    /// The cell last loaded or applied; while it is null, Apply returns without doing anything.
    /// </summary>
    private EditorCell? _cell;

    [ObservableProperty] private bool _hasCell;
    [ObservableProperty] private string _summary = "No cell selected.";
    [ObservableProperty] private string? _name;
    [ObservableProperty] private string? _dccAddress;
    [ObservableProperty] private OperationalTrackClass? _trackClass;
    [ObservableProperty] private bool _isBlockSegment;
    [ObservableProperty] private int _spanWidth = 1;
    [ObservableProperty] private int _spanHeight = 1;
    [ObservableProperty] private short _elevation;
    [ObservableProperty] private short _zIndex;
    [ObservableProperty] private byte _orientation;
    [ObservableProperty] private string? _configJson;
    [ObservableProperty] private bool _hasTypedConfig;
    /// <summary>
    /// Setting this also raises change notification for HasValidationSummary, which is derived from
    /// it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasValidationSummary))] private string? _validationSummary;

    public CellPropertiesViewModel() { }

    /// <summary>TrackClass choices.</summary>
    public IReadOnlyList<OperationalTrackClass> TrackClasses { get; } = System.Enum.GetValues<OperationalTrackClass>();

    public bool HasValidationSummary => !string.IsNullOrEmpty(ValidationSummary);

    /// <summary>Raised with the validated update and the resulting cell.</summary>
    public event System.EventHandler<CellPropertyCommit>? Committed;

    public ObservableCollection<ConfigFieldViewModel> ConfigFields { get; } = [];

    /// <summary>Resolves an element type id to its config schema (set by the host).</summary>
    public System.Func<int, string?>? SchemaResolver { get; set; }

    /// <summary>The parsed ConfigJson object — the merge base for unknown/extra keys.</summary>
    private JsonObject? _configObject;

    /// <summary>Populates the panel from the selected cell, or clears it.</summary>
    public void Load(EditorCell? cell) {
        _cell = cell;
        HasCell = cell is not null;
        // Clears leftovers from the previous cell before anything else, so loading null leaves no
        // stale typed fields, validation message or parsed config behind.
        ConfigFields.Clear();
        HasTypedConfig = false;
        ValidationSummary = null;
        _configObject = null;
        if (cell is { } c) {
            Summary = $"{c.Band} · {c.Code} · ({c.Row},{c.Col})";
            Name = c.Name;
            DccAddress = c.DccAddress?.ToString(CultureInfo.InvariantCulture);
            TrackClass = c.TrackClass;
            IsBlockSegment = c.IsBlockSegment;
            SpanWidth = c.SpanWidth;
            SpanHeight = c.SpanHeight;
            Elevation = c.Elevation;
            ZIndex = c.ZIndex;
            Orientation = c.Orientation;
            ConfigJson = c.ConfigJson;
            LoadTypedConfig(c);
        } else {
            Summary = "No cell selected.";
        }
    }

    private void LoadTypedConfig(EditorCell c) {
        // When Parse returns null, the panel stays in raw-JSON mode with ConfigFields empty and
        // HasTypedConfig false.
        var schema = ConfigSchemaParser.Parse(SchemaResolver?.Invoke(c.ElementTypeId));
        if (schema is null) {
            return;
        }

        _configObject = ParseObject(c.ConfigJson);
        foreach (var spec in schema.Fields) {
            var vm = new ConfigFieldViewModel(spec);
            // A key absent from the stored config leaves node null, and SetFrom receives that
            // null.
            _configObject.TryGetPropertyValue(spec.Key, out var node);
            vm.SetFrom(node);
            ConfigFields.Add(vm);
        }

        // A schema with zero fields still leaves the panel in raw-JSON mode.
        HasTypedConfig = ConfigFields.Count > 0;
    }

    private static JsonObject ParseObject(string? json) {
        // Blank text, malformed JSON and a non-object root such as "[1]" all yield an empty
        // object, so callers never receive null.
        if (string.IsNullOrWhiteSpace(json)) {
            return [];
        }

        try {
            return JsonNode.Parse(json) as JsonObject ?? [];
        } catch (System.Text.Json.JsonException) {
            return [];
        }
    }

    [RelayCommand]
    private void Apply() {
        if (_cell is not EditorCell cell) {
            return;
        }

        if (HasTypedConfig) {
            bool valid = true;
            // Every field is validated, with no early exit, so each one gets its own Validate call
            // rather than only the first failing one.
            foreach (var field in ConfigFields) {
                if (!field.Validate()) valid = false;
            }

            if (!valid) {
                ValidationSummary = "Fix the highlighted fields before applying.";
                return;
            }

            ValidationSummary = null;
            // The merged text replaces the bound ConfigJson, so the request below and the raw
            // editor both see the typed values.
            ConfigJson = MergeTypedConfig();
        }

        // Blank input clears the address, "12" becomes 12, and "abc" keeps the cell's existing
        // address.
        int? dcc = string.IsNullOrWhiteSpace(DccAddress)
            ? null
            : int.TryParse(DccAddress, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : cell.DccAddress;   // unparseable input falls back to the current value
        // Spans below 1, for example 0 or -3, become 1 in both the request and the updated cell.
        var spanW = System.Math.Max(1, SpanWidth);
        var spanH = System.Math.Max(1, SpanHeight);

        var req = new UpdateCellRequest(cell.CellId) {
            Name = string.IsNullOrWhiteSpace(Name) ? null : Name,
            DccAddress = dcc,
            TrackClass = TrackClass,
            ConfigJson = string.IsNullOrWhiteSpace(ConfigJson) ? null : ConfigJson,
            Orientation = Orientation,
            SpanWidth = spanW,
            SpanHeight = spanH,
            IsBlockSegment = IsBlockSegment,
            Elevation = Elevation,
            ZIndex = ZIndex,
        };
        // Name and ConfigJson come from req, so blank text becomes null in the updated cell just
        // as in the request.
        var updated = cell with {
            Name = req.Name,
            DccAddress = dcc,
            TrackClass = TrackClass,
            ConfigJson = req.ConfigJson,
            Orientation = Orientation,
            SpanWidth = spanW,
            SpanHeight = spanH,
            IsBlockSegment = IsBlockSegment,
            Elevation = Elevation,
            ZIndex = ZIndex,
        };
        _cell = updated;
        // The commit carries the request, the new cell and the cell as it was before this Apply.
        Committed?.Invoke(this, new CellPropertyCommit(req, updated, cell));
    }

    private string? MergeTypedConfig() {
        JsonObject merged;
        try {
            // Parsing the current ConfigJson text keeps keys that no schema field covers;
            // WriteInto then sets each typed field's own key on top.
            merged = JsonNode.Parse(string.IsNullOrWhiteSpace(ConfigJson) ? "{}" : ConfigJson) as JsonObject
                ?? [];
        } catch (System.Text.Json.JsonException) {
            // Malformed advanced JSON: merge onto the original object the controls were seeded from.
            merged = (_configObject?.DeepClone() as JsonObject) ?? [];
        }

        foreach (var field in ConfigFields) {
            field.WriteInto(merged);
        }

        // An object left with no keys returns null, which Apply then sends as a null ConfigJson.
        return merged.Count == 0 ? null : merged.ToJsonString();
    }
}
