using System.Text.Json;
using System.Text.Json.Nodes;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using Microsoft.EntityFrameworkCore;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Updates the editable Block-level properties on a block-segment switchboard
/// cell (BlockName, TrackClass, Direction, LengthUnit, TotalLength, FoulLengthEndA/B,
/// MaxSpeedMph, RestrictedSpeedMph and the electrified/terminal/critical flags).
/// Values are merged into the cell's StructuredConfig JSON blob.
/// </summary>
public class UpdateBlockConfigurationCommand : ICommand<bool>
{
    public Guid CellId { get; set; }
    public string? BlockName { get; set; }
    public OperationalTrackClass? TrackClass { get; set; }
    public string? Direction { get; set; }
    public string? LengthUnit { get; set; }
    public double? TotalLength { get; set; }
    public double? FoulLengthEndA { get; set; }
    public double? FoulLengthEndB { get; set; }
    public int? MaxSpeedMph { get; set; }
    public int? RestrictedSpeedMph { get; set; }
    public bool? IsElectrified { get; set; }
    public bool? IsTerminalStation { get; set; }
    public bool? IsCriticalSection { get; set; }
}

public class UpdateBlockConfigurationCommandHandler : ICommandHandler<UpdateBlockConfigurationCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public UpdateBlockConfigurationCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<bool> HandleAsync(UpdateBlockConfigurationCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();

        var cell = await _context.SwitchboardCells
            .FirstOrDefaultAsync(c => c.Id == command.CellId
                                      && c.OrganizationId == tenantId
                                      && c.IsBlockSegment
                                      && c.DeletedAt == null, cancellationToken);

        if (cell == null)
        {
            return false;
        }

        if (command.TrackClass.HasValue)
        {
            cell.SetTrackClass(command.TrackClass);
        }
        if (command.BlockName != null)
        {
            cell.SetName(command.BlockName);
        }

        // Merge into existing config so unrelated keys survive.
        JsonObject cfg;
        if (!string.IsNullOrWhiteSpace(cell.ConfigJson))
        {
            try
            {
                cfg = JsonNode.Parse(cell.ConfigJson)?.AsObject() ?? new JsonObject();
            }
            catch (JsonException)
            {
                cfg = new JsonObject();
            }
        }
        else
        {
            cfg = new JsonObject();
        }

        if (command.BlockName != null)
        {
            cfg["name"] = command.BlockName;
        }

        if (command.Direction != null)
        {
            cfg["direction"] = command.Direction;
        }

        if (command.LengthUnit != null)
        {
            cfg["lengthUnit"] = command.LengthUnit;
        }

        if (command.TotalLength.HasValue)
        {
            cfg["totalLength"] = command.TotalLength.Value;
        }

        if (command.FoulLengthEndA.HasValue)
        {
            cfg["foulLengthEndA"] = command.FoulLengthEndA.Value;
        }

        if (command.FoulLengthEndB.HasValue)
        {
            cfg["foulLengthEndB"] = command.FoulLengthEndB.Value;
        }

        if (command.IsElectrified.HasValue)
        {
            cfg["isElectrified"] = command.IsElectrified.Value;
        }

        if (command.IsTerminalStation.HasValue)
        {
            cfg["isTerminalStation"] = command.IsTerminalStation.Value;
        }

        if (command.IsCriticalSection.HasValue)
        {
            cfg["isCriticalSection"] = command.IsCriticalSection.Value;
        }

        if (command.MaxSpeedMph.HasValue || command.RestrictedSpeedMph.HasValue)
        {
            JsonObject speedLimits;
            if (cfg.ContainsKey("speedLimits") && cfg["speedLimits"] is JsonObject s)
            {
                speedLimits = s;
            }
            else
            {
                speedLimits = new JsonObject();
                cfg["speedLimits"] = speedLimits;
            }

            if (command.MaxSpeedMph.HasValue)
            {
                speedLimits["maxSpeedMph"] = command.MaxSpeedMph.Value;
            }

            if (command.RestrictedSpeedMph.HasValue)
            {
                speedLimits["restrictedSpeedMph"] = command.RestrictedSpeedMph.Value;
            }
        }

        cell.SetConfig(cfg.ToJsonString(JsonOptions));
        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };
}
