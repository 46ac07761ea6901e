/*
 * Keeps per-layout switchboard editor state in memory: custom symbols, track color rules, hidden
 * block ids, connector pairs and grid sizes, each in a concurrent dictionary keyed by layout id. A
 * static catalog of built-in symbols is built once and shared by every instance. Grid methods
 * create a 20x40 default the first time a layout is touched and afterwards store a whole new
 * tuple. Color resolution filters a layout's rules by element and returns the color of the first
 * match in a fixed state priority, falling back to a grey hex value.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using System.Collections.Concurrent;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Implementation of the switchboard editor for panel design:
/// symbol catalog, track colors, connectors, hidden blocks, and grid dimensions.
/// </summary>
public class SwitchboardEditorService : ISwitchboardEditorService
{
    private readonly ILogger<SwitchboardEditorService> _logger;
    /// <summary>
    /// The outer key is the layout id and the inner key is the symbol id, so registering a symbol
    /// whose Id already exists on that layout replaces it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, CustomSymbolDefinition>> _customSymbols = new();
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, TrackColorRule>> _colorRules = new();
    /// <summary>
    /// A bag allows the same id more than once, which is why reads pass it through Distinct.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentBag<string>> _hiddenBlocks = new();
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, ConnectorPair>> _connectors = new();
    /// <summary>
    /// A layout has no entry here until a grid method first runs for it, and GetGridDimensions also
    /// creates the entry.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (int Rows, int Columns)> _gridDimensions = new();
    
    public SwitchboardEditorService(ILogger<SwitchboardEditorService> logger)
    {
        _logger = logger;
    }
    
    /// <summary>
    /// Built once when the type is initialized, and GetAvailableSymbolTypes hands every caller this
    /// same list instance.
    /// </summary>
    private static readonly List<SwitchboardSymbolType> BuiltInSymbols = BuildSymbolCatalog();
    
    public IReadOnlyList<SwitchboardSymbolType> GetAvailableSymbolTypes()
        => BuiltInSymbols;
    
    public void RegisterCustomSymbol(Guid layoutId, CustomSymbolDefinition symbol)
    {
        // The inner dictionary is created on the first registration for a layout, and the indexer
        // overwrites any symbol with the same Id.
        var layout = _customSymbols.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, CustomSymbolDefinition>());
        layout[symbol.Id] = symbol;
        _logger.LogInformation("Registered custom symbol '{Name}' on layout {LayoutId}", symbol.Name, layoutId);
    }
    
    public IReadOnlyList<CustomSymbolDefinition> GetCustomSymbols(Guid layoutId)
    {
        // Returns a snapshot copy of the values, and an unknown layout yields an empty array
        // rather than null.
        return _customSymbols.TryGetValue(layoutId, out var symbols)
            ? symbols.Values.ToList()
            : Array.Empty<CustomSymbolDefinition>();
    }
    
    public void RemoveCustomSymbol(Guid layoutId, Guid symbolId)
    {
        // Does nothing if either the layout or the symbol is missing.
        if (_customSymbols.TryGetValue(layoutId, out var symbols))
            symbols.TryRemove(symbolId, out _);
    }
    
    public void InsertRow(Guid layoutId, int atRow)
    {
        // The size grows by one whatever atRow is (for example the default 20x40 becomes 21x40),
        // and atRow appears only in the log message.
        var dims = _gridDimensions.GetOrAdd(layoutId, _ => (Rows: 20, Columns: 40));
        _gridDimensions[layoutId] = (Rows: dims.Rows + 1, Columns: dims.Columns);
        _logger.LogDebug("Inserted row at {Row} on layout {LayoutId}, new size: {Rows}x{Cols}", atRow, layoutId, dims.Rows + 1, dims.Columns);
    }
    
    public void DeleteRow(Guid layoutId, int row)
    {
        var dims = _gridDimensions.GetOrAdd(layoutId, _ => (Rows: 20, Columns: 40));
        // Rows never goes below 1, so deleting from a one-row grid leaves it at one row.
        if (dims.Rows > 1)
            _gridDimensions[layoutId] = (Rows: dims.Rows - 1, Columns: dims.Columns);
    }
    
    public void InsertColumn(Guid layoutId, int atColumn)
    {
        var dims = _gridDimensions.GetOrAdd(layoutId, _ => (Rows: 20, Columns: 40));
        _gridDimensions[layoutId] = (Rows: dims.Rows, Columns: dims.Columns + 1);
    }
    
    public void DeleteColumn(Guid layoutId, int column)
    {
        var dims = _gridDimensions.GetOrAdd(layoutId, _ => (Rows: 20, Columns: 40));
        // Same floor as rows: at one column the delete has no effect.
        if (dims.Columns > 1)
            _gridDimensions[layoutId] = (Rows: dims.Rows, Columns: dims.Columns - 1);
    }
    
    public (int Rows, int Columns) GetGridDimensions(Guid layoutId)
        => _gridDimensions.GetOrAdd(layoutId, _ => (Rows: 20, Columns: 40));
    
    public void ResizeGrid(Guid layoutId, int rows, int columns)
        => _gridDimensions[layoutId] = (Math.Max(1, rows), Math.Max(1, columns));
    
    public void SetTrackColor(Guid layoutId, string elementId, TrackColorRule rule)
    {
        var rules = _colorRules.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, TrackColorRule>());
        // Rules are keyed by their own Id, and ResolveTrackColor later matches them by
        // rule.ElementId, not by the elementId argument.
        rules[rule.Id] = rule;
    }
    
    public IReadOnlyList<TrackColorRule> GetTrackColorRules(Guid layoutId)
        => _colorRules.TryGetValue(layoutId, out var rules) ? rules.Values.ToList() : Array.Empty<TrackColorRule>();
    
    public void RemoveTrackColor(Guid layoutId, Guid ruleId)
    {
        if (_colorRules.TryGetValue(layoutId, out var rules))
            rules.TryRemove(ruleId, out _);
    }
    
    public string ResolveTrackColor(Guid layoutId, string elementId)
    {
        // A layout with no rules at all resolves to the same grey as an element without rules.
        if (!_colorRules.TryGetValue(layoutId, out var rules))
            return "#808080";
        
        // Matching is an exact, case-sensitive string comparison on ElementId.
        var rulesForElement = rules.Values.Where(r => r.ElementId == elementId).ToList();
        if (rulesForElement.Count == 0)
            return "#808080";
        
        // Earlier states win: an element with both an Occupied and a Fault rule resolves to the
        // Fault color.
        var priorityOrder = new[]
        {
            TrackColorState.Fault,
            TrackColorState.SignalAspect,
            TrackColorState.SwitchThrown,
            TrackColorState.Reserved,
            TrackColorState.Occupied,
            TrackColorState.TrainPresent,
            TrackColorState.BlockAssigned,
            TrackColorState.Default
        };
        
        foreach (var state in priorityOrder)
        {
            // If several rules for the element share one state, the one returned depends on the
            // dictionary's enumeration order.
            var rule = rulesForElement.FirstOrDefault(r => r.State == state);
            if (rule != null)
                return rule.Color;
        }
        
        // Reached only when the element's rules all use states outside the priority list.
        return "#808080";
    }
    
    public void SetBlockHidden(Guid layoutId, string blockId, bool hidden)
    {
        var bag = _hiddenBlocks.GetOrAdd(layoutId, _ => new ConcurrentBag<string>());
        if (hidden)
        {
            // The check and the add are separate steps, so concurrent calls can still add an id
            // twice, and GetHiddenBlocks removes such duplicates.
            if (!bag.Contains(blockId)) bag.Add(blockId);
        }
        else
        {
            // A ConcurrentBag cannot remove a chosen item, so unhiding builds a new bag without
            // every copy of the id and swaps it in for the layout.
            _hiddenBlocks[layoutId] = new ConcurrentBag<string>(bag.Where(b => b != blockId));
        }
    }
    
    public IReadOnlyList<string> GetHiddenBlocks(Guid layoutId)
        => _hiddenBlocks.TryGetValue(layoutId, out var bag) ? bag.Distinct().ToList() : Array.Empty<string>();
    
    public bool IsBlockHidden(Guid layoutId, string blockId)
        => _hiddenBlocks.TryGetValue(layoutId, out var bag) && bag.Contains(blockId);
    
    public ConnectorPair CreateConnector(Guid layoutId, ConnectorRequest request)
    {
        // The request's fields are copied into a new pair, and the pair is stored under whatever
        // Id it carries.
        var pair = new ConnectorPair
        {
            Label = request.Label,
            SourceRow = request.SourceRow,
            SourceColumn = request.SourceColumn,
            TargetRow = request.TargetRow,
            TargetColumn = request.TargetColumn,
            ConnectedBlockId = request.ConnectedBlockId
        };
        
        var layout = _connectors.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, ConnectorPair>());
        layout[pair.Id] = pair;
        
        // Returns the stored instance itself, so callers and later GetConnectors results share the
        // same object.
        return pair;
    }
    
    public IReadOnlyList<ConnectorPair> GetConnectors(Guid layoutId)
        => _connectors.TryGetValue(layoutId, out var conns) ? conns.Values.ToList() : Array.Empty<ConnectorPair>();
    
    public void RemoveConnector(Guid layoutId, Guid connectorId)
    {
        // Missing layouts or connector ids are ignored.
        if (_connectors.TryGetValue(layoutId, out var conns))
            conns.TryRemove(connectorId, out _);
    }
    
    private static List<SwitchboardSymbolType> BuildSymbolCatalog()
    {
        // Entries are grouped by category, and only the label, image and clock entries set
        // SupportsRotation to false; the rest keep the property's default.
        return new List<SwitchboardSymbolType>
        {
            new() { TypeId = "track-straight", Name = "Straight Track", Category = "Track" },
            new() { TypeId = "track-curve", Name = "Curved Track", Category = "Track" },
            new() { TypeId = "track-curve-rounded", Name = "Rounded Curve (v11)", Category = "Track" },
            new() { TypeId = "track-diagonal", Name = "Diagonal Track", Category = "Track" },
            new() { TypeId = "track-bumper", Name = "Bumper/Buffer Stop", Category = "Track" },
            new() { TypeId = "turnout-left", Name = "Left Turnout", Category = "Turnout" },
            new() { TypeId = "turnout-right", Name = "Right Turnout", Category = "Turnout" },
            new() { TypeId = "turnout-wye", Name = "Wye Turnout", Category = "Turnout" },
            new() { TypeId = "turnout-3way", Name = "3-Way Turnout", Category = "Turnout" },
            new() { TypeId = "turnout-slip-single", Name = "Single Slip", Category = "Turnout" },
            new() { TypeId = "turnout-slip-double", Name = "Double Slip", Category = "Turnout" },
            new() { TypeId = "crossing-90", Name = "90° Crossing", Category = "Crossing" },
            new() { TypeId = "crossing-diagonal", Name = "Diagonal Crossing", Category = "Crossing" },
            new() { TypeId = "crossover", Name = "Crossover", Category = "Crossing" },
            new() { TypeId = "signal-2aspect", Name = "2-Aspect Signal", Category = "Signal" },
            new() { TypeId = "signal-3aspect", Name = "3-Aspect Signal", Category = "Signal" },
            new() { TypeId = "signal-4aspect", Name = "4-Aspect Signal", Category = "Signal" },
            new() { TypeId = "signal-shunting", Name = "Shunting Signal", Category = "Signal" },
            new() { TypeId = "crossing-gate", Name = "Crossing Gate", Category = "Accessory" },
            new() { TypeId = "decoupler", Name = "Decoupler", Category = "Accessory" },
            new() { TypeId = "turntable", Name = "Turntable", Category = "Accessory" },
            new() { TypeId = "transfer-table", Name = "Transfer Table", Category = "Accessory" },
            new() { TypeId = "label", Name = "Text Label", Category = "Decoration", SupportsRotation = false },
            new() { TypeId = "image", Name = "Image", Category = "Decoration", SupportsRotation = false },
            new() { TypeId = "connector", Name = "Connector", Category = "Decoration" },
            new() { TypeId = "block-indicator", Name = "Block Indicator", Category = "Indicator" },
            new() { TypeId = "clock", Name = "Fast Clock", Category = "Indicator", SupportsRotation = false }
        };
    }
}
