using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.CellConnections;
using NorraTia.Domain.Topology;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// Thread-safe, immutable snapshot of switchboard element types.
/// </summary>
public sealed class ElementTypeCatalog : IElementTypeCatalog
{
    private readonly ImmutableDictionary<int, ElementTypeDto> _byId;
    private readonly ImmutableDictionary<string, ElementTypeDto> _byCode;
    private readonly ImmutableDictionary<SwitchboardBand, IReadOnlyList<ElementTypeDto>> _byBand;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private ElementTypeCatalog(IEnumerable<ElementTypeDto> types)
    {
        var list = types.ToList();
        _byId = list.ToImmutableDictionary(t => t.Id);
        _byCode = list.ToImmutableDictionary(t => t.Code, StringComparer.OrdinalIgnoreCase);
        _byBand = list
            .GroupBy(t => t.Band)
            .ToImmutableDictionary(g => g.Key, g => (IReadOnlyList<ElementTypeDto>)g.ToList().AsReadOnly());
    }

    /// <summary>Creates a new catalog snapshot from the given element types.</summary>
    public static ElementTypeCatalog CreateFromSnapshot(IEnumerable<ElementTypeDto> types) => new(types);

    // ── IElementTypeCatalog ──────────────────────────────────────────────────

    /// <inheritdoc/>
    public ElementTypeDto GetById(int id) =>
        _byId.TryGetValue(id, out var dto) ? dto : throw new KeyNotFoundException($"ElementType ID {id} not found");

    /// <inheritdoc/>
    public ElementTypeDto GetByCode(string code) =>
        _byCode.TryGetValue(code, out var dto) ? dto : throw new KeyNotFoundException($"ElementType code '{code}' not found");

    /// <inheritdoc/>
    public IReadOnlyList<ElementTypeDto> GetByBand(SwitchboardBand band) =>
        _byBand.TryGetValue(band, out var list) ? list : Array.Empty<ElementTypeDto>();

    /// <inheritdoc/>
    public IReadOnlyList<ElementTypeDto> GetAll() => _byId.Values.ToList().AsReadOnly();

    /// <inheritdoc/>
    public IReadOnlyList<CellDirection> GetConnections(int elementTypeId, int orientation)
    {
        var ports = GetPorts(elementTypeId, orientation);
        if (ports.Count == 0) return Array.Empty<CellDirection>();
        var result = new CellDirection[ports.Count];
        for (var i = 0; i < ports.Count; i++)
            result[i] = ports[i].Direction;
        return result;
    }

    /// <inheritdoc/>
    public IReadOnlyList<RSPPort> GetPorts(int elementTypeId, int orientation)
    {
        var dto = GetById(elementTypeId);
        if (string.IsNullOrEmpty(dto.ConnectionsJson)) return Array.Empty<RSPPort>();

        var schema = JsonSerializer.Deserialize<ConnectionsSchema>(dto.ConnectionsJson, JsonOptions);
        if (schema?.Ports is null || schema.Ports.Count == 0) return Array.Empty<RSPPort>();

        return schema.Ports
            .Select(p => p with { Direction = ConnectionTable.Rotate(p.Direction, orientation) })
            .ToList();
    }

    /// <inheritdoc/>
    public IReadOnlyList<RSPInternalRoute> GetInternalRoutes(int elementTypeId)
    {
        var dto = GetById(elementTypeId);
        if (string.IsNullOrEmpty(dto.ConnectionsJson)) return Array.Empty<RSPInternalRoute>();

        var schema = JsonSerializer.Deserialize<ConnectionsSchema>(dto.ConnectionsJson, JsonOptions);
        return schema?.Routes ?? (IReadOnlyList<RSPInternalRoute>)Array.Empty<RSPInternalRoute>();
    }

    // ── ConnectionsJson schema ────────────────────────────────────────────────

    private sealed record ConnectionsSchema
    {
        public List<RSPPort>? Ports { get; init; }
        public List<RSPInternalRoute>? Routes { get; init; }
    }
}
