namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for switchboard layout editing with custom symbols, row/column management,
/// track color management, block visibility, and virtual connector creation.
/// </summary>
public interface ISwitchboardEditorService
{
    // Custom Symbol Registration

    /// <summary>Get all available symbol types (built-in + custom).</summary>
    IReadOnlyList<SwitchboardSymbolType> GetAvailableSymbolTypes();

    /// <summary>Register a custom symbol for a layout.</summary>
    void RegisterCustomSymbol(Guid layoutId, CustomSymbolDefinition symbol);

    /// <summary>Get custom symbols registered for a layout.</summary>
    IReadOnlyList<CustomSymbolDefinition> GetCustomSymbols(Guid layoutId);

    /// <summary>Remove a custom symbol from a layout.</summary>
    void RemoveCustomSymbol(Guid layoutId, Guid symbolId);

    // Row/Column Management

    /// <summary>Add a row at the specified position.</summary>
    void InsertRow(Guid layoutId, int atRow);

    /// <summary>Delete a row and its contents.</summary>
    void DeleteRow(Guid layoutId, int row);

    /// <summary>Add a column at the specified position.</summary>
    void InsertColumn(Guid layoutId, int atColumn);

    /// <summary>Delete a column and its contents.</summary>
    void DeleteColumn(Guid layoutId, int column);

    /// <summary>Get the current grid dimensions.</summary>
    (int Rows, int Columns) GetGridDimensions(Guid layoutId);

    /// <summary>Resize the grid.</summary>
    void ResizeGrid(Guid layoutId, int rows, int columns);

    // Track Color Management

    /// <summary>Set a custom color for a track element.</summary>
    void SetTrackColor(Guid layoutId, string elementId, TrackColorRule rule);

    /// <summary>Get track color rules for a layout.</summary>
    IReadOnlyList<TrackColorRule> GetTrackColorRules(Guid layoutId);

    /// <summary>Remove a track color rule.</summary>
    void RemoveTrackColor(Guid layoutId, Guid ruleId);

    /// <summary>Resolve the display color for a track element.</summary>
    string ResolveTrackColor(Guid layoutId, string elementId);

    // Block Visibility

    /// <summary>Hide or show a block on the switchboard.</summary>
    void SetBlockHidden(Guid layoutId, string blockId, bool hidden);

    /// <summary>Get the set of hidden blocks for a layout.</summary>
    IReadOnlyList<string> GetHiddenBlocks(Guid layoutId);

    /// <summary>Check if a block is hidden.</summary>
    bool IsBlockHidden(Guid layoutId, string blockId);

    // Virtual Connectors

    /// <summary>Create a virtual connector between two switchboard identifiers.</summary>
    ConnectorPair CreateConnector(Guid layoutId, ConnectorRequest request);

    /// <summary>Get all virtual connectors for a layout.</summary>
    IReadOnlyList<ConnectorPair> GetConnectors(Guid layoutId);

    /// <summary>Remove a virtual connector.</summary>
    void RemoveConnector(Guid layoutId, Guid connectorId);
}
