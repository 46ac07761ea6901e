using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class ListSignalConfigurationsQuery : IQuery<List<SignalConfigurationDto>>
{
    public Guid LayoutId { get; set; }
}

public class ListSignalConfigurationsQueryHandler : IQueryHandler<ListSignalConfigurationsQuery, List<SignalConfigurationDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ListSignalConfigurationsQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<SignalConfigurationDto>> HandleAsync(ListSignalConfigurationsQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (!tenantId.HasValue)
        {
            return new List<SignalConfigurationDto>();
        }

        var panels = await _context.SwitchboardPanels
            .Where(p => p.LayoutId == query.LayoutId &&
                       p.OrganizationId == tenantId.Value &&
                       p.DeletedAt == null)
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);

        if (panels.Count == 0)
        {
            return new List<SignalConfigurationDto>();
        }

        var signalCells = await _context.SwitchboardCells
            .Where(c => panels.Contains(c.PanelId) && 
                       c.OrganizationId == tenantId.Value)
            .Where(c => c.Band == NorraTia.Domain.Enums.RailCommand.SwitchboardBand.Signals)
            .Where(c => c.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var elementTypeIds = signalCells
            .Select(c => c.ElementTypeId)
            .Distinct()
            .ToList();

        var elementTypes = await _context.ElementTypes
            .Where(et => elementTypeIds.Contains(et.Id))
            .ToDictionaryAsync(et => et.Id, et => et, cancellationToken);

        var configs = new List<SignalConfigurationDto>();

        foreach (var cell in signalCells)
        {
            var elementType = elementTypes.GetValueOrDefault(cell.ElementTypeId);
            var elementTypeCode = elementType?.Code ?? string.Empty;

            var dto = new SignalConfigurationDto
            {
                CellId = cell.Id,
                GraphNodeId = cell.GraphNodeId,
                SignalName = cell.Name ?? $"Signal ({cell.Col},{cell.Row})",
                DccAddress = cell.DccAddress,
                ElementTypeCode = elementTypeCode,
                Col = cell.Col,
                Row = cell.Row,
                ConfigJson = cell.ConfigJson
            };

            dto.AspectCount = GetAspectCount(elementTypeCode);
            dto.SignalType = dto.AspectCount switch
            {
                3 => "3-Aspect",
                4 => "4-Aspect",
                _ => "2-Aspect"
            };

            if (!string.IsNullOrWhiteSpace(cell.ConfigJson))
            {
                try
                {
                    var cellConfig = JsonSerializer.Deserialize<SignalConfigJson>(cell.ConfigJson, JsonOptions);
                    if (cellConfig != null)
                    {
                        if (!string.IsNullOrEmpty(cellConfig.SignalStyle))
                        {
                            dto.SignalStyle = cellConfig.SignalStyle;
                        }
                        if (!string.IsNullOrEmpty(cellConfig.Name))
                        {
                            dto.SignalName = cellConfig.Name;
                        }
                        if (!string.IsNullOrEmpty(cellConfig.SignalType))
                        {
                            dto.SignalType = cellConfig.SignalType;
                        }
                        
                        dto.StopRestrictedMode = cellConfig.StopRestrictedMode;
                        dto.SignalingSystemCode = cellConfig.SignalingSystemCode;
                        
                        if (cellConfig.Connection != null)
                        {
                            dto.DccAddress ??= cellConfig.Connection.Address1;
                            dto.DccAddress2 = cellConfig.Connection.Address2;
                        }
                        
                        if (cellConfig.Aspects != null && cellConfig.Aspects.Count > 0)
                        {
                            dto.Aspects = cellConfig.Aspects.Select(a => new SignalAspectDto
                            {
                                StateIndex = a.StateIndex,
                                Name = a.Name ?? "Unknown",
                                AspectCode = a.AspectCode ?? "R",
                                Color = a.Color ?? "#ef4444"
                            }).ToList();
                            dto.AspectCount = dto.Aspects.Count;
                        }
                    }
                }
                catch (JsonException)
                {
                    // Invalid JSON - use defaults
                }
            }

            if (dto.Aspects.Count == 0)
            {
                dto.Aspects = GetDefaultAspects(dto.AspectCount);
            }

            dto.IsConfigured = dto.DccAddress.HasValue && dto.Aspects.Count > 0;
            dto.ConfigCompleteness = CalculateCompleteness(dto);

            configs.Add(dto);
        }

        return configs.OrderBy(s => s.SignalName).ToList();
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private sealed class SignalConfigJson
    {
        public string? Name { get; set; }
        public string? SignalType { get; set; }
        public string? SignalStyle { get; set; }
        public bool StopRestrictedMode { get; set; }
        public string? SignalingSystemCode { get; set; }
        public SignalConnectionJson? Connection { get; set; }
        public List<SignalAspectJson>? Aspects { get; set; }
    }

    private sealed class SignalConnectionJson
    {
        public int? Address1 { get; set; }
        public int? Address2 { get; set; }
    }

    private sealed class SignalAspectJson
    {
        public int StateIndex { get; set; }
        public string? Name { get; set; }
        public string? AspectCode { get; set; }
        public string? Color { get; set; }
    }

    private static int GetAspectCount(string? elementTypeCode)
    {
        if (elementTypeCode == null) return 2;

        if (elementTypeCode.Contains("4-aspect") ||
            elementTypeCode.Contains("hp0-hp1-hp2") ||
            elementTypeCode.Contains("ks-combined"))
        {
            return 4;
        }

        if (elementTypeCode.Contains("3-aspect"))
        {
            return 3;
        }

        return 2;
    }

    private static List<SignalAspectDto> GetDefaultAspects(int count)
    {
        return count switch
        {
            3 => new List<SignalAspectDto>
            {
                new() { StateIndex = 0, Name = "Stop", AspectCode = "R", Color = "#ef4444" },
                new() { StateIndex = 1, Name = "Approach", AspectCode = "Y", Color = "#f59e0b" },
                new() { StateIndex = 2, Name = "Clear", AspectCode = "G", Color = "#22c55e" }
            },
            4 => new List<SignalAspectDto>
            {
                new() { StateIndex = 0, Name = "Stop", AspectCode = "R", Color = "#ef4444" },
                new() { StateIndex = 1, Name = "Restricted", AspectCode = "Y", Color = "#f59e0b" },
                new() { StateIndex = 2, Name = "Approach", AspectCode = "YG", Color = "#84cc16" },
                new() { StateIndex = 3, Name = "Clear", AspectCode = "G", Color = "#22c55e" }
            },
            _ => new List<SignalAspectDto>
            {
                new() { StateIndex = 0, Name = "Stop", AspectCode = "R", Color = "#ef4444" },
                new() { StateIndex = 1, Name = "Clear", AspectCode = "G", Color = "#22c55e" }
            }
        };
    }

    private static int CalculateCompleteness(SignalConfigurationDto dto)
    {
        var total = 5;
        var complete = 0;

        if (!string.IsNullOrWhiteSpace(dto.SignalName) && !dto.SignalName.StartsWith("Signal ("))
            complete++;
        if (dto.DccAddress.HasValue)
            complete++;
        if (dto.Aspects.Count > 0)
            complete++;
        if (dto.SignalStyle != "ColorLight")
            complete++;
        else
            complete++;
        if (!string.IsNullOrEmpty(dto.SignalingSystemCode))
            complete++;

        return (int)Math.Round(complete * 100.0 / total);
    }
}
