using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class UpdateSignalConfigurationCommand : ICommand<bool>
{
    public Guid CellId { get; set; }

    /// <summary>Display name for the signal.</summary>
    public string? SignalName { get; set; }

    /// <summary>Visual style of the signal.</summary>
    public string? SignalStyle { get; set; }

    /// <summary>Signaling system type.</summary>
    public string? SignalType { get; set; }

    /// <summary>Primary DCC address.</summary>
    public int? DccAddress { get; set; }

    /// <summary>Secondary DCC address (<see langword="null"/> = unchanged).</summary>
    public int? DccAddress2 { get; set; }

    /// <summary>Stop/restricted mode flag stored in the signal config.</summary>
    public bool? StopRestrictedMode { get; set; }

    /// <summary>Code of the signaling system catalog entry.</summary>
    public string? SignalingSystemCode { get; set; }

    /// <summary>Aspect overrides — written to config.aspects.</summary>
    public List<SignalAspectDto>? Aspects { get; set; }
}

public class UpdateSignalConfigurationCommandHandler : ICommandHandler<UpdateSignalConfigurationCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public UpdateSignalConfigurationCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<bool> HandleAsync(UpdateSignalConfigurationCommand command, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();

        var cell = await _context.SwitchboardCells
            .FirstOrDefaultAsync(c =>
                c.Id == command.CellId &&
                c.OrganizationId == organizationId &&
                c.Band == SwitchboardBand.Signals &&
                c.DeletedAt == null, cancellationToken);

        if (cell is null) return false;

        // Update DCC address on cell if provided
        if (command.DccAddress.HasValue)
            cell.SetDccAddress(command.DccAddress.Value);

        // Update name if provided
        if (command.SignalName is not null)
            cell.SetName(command.SignalName);

        // Merge config overrides
        JsonObject config;
        if (!string.IsNullOrWhiteSpace(cell.ConfigJson))
        {
            try
            {
                config = JsonNode.Parse(cell.ConfigJson)?.AsObject() ?? new JsonObject();
            }
            catch (JsonException)
            {
                config = new JsonObject();
            }
        }
        else
        {
            config = new JsonObject();
        }

        if (command.SignalName is not null)
            config["name"] = command.SignalName;

        if (command.SignalStyle is not null)
            config["signalStyle"] = command.SignalStyle;

        if (command.SignalType is not null)
            config["signalType"] = command.SignalType;

        if (command.StopRestrictedMode.HasValue)
            config["stopRestrictedMode"] = command.StopRestrictedMode.Value;

        if (command.SignalingSystemCode is not null)
            config["signalingSystemCode"] = command.SignalingSystemCode;

        // Build connection block
        JsonObject connection;
        if (config.ContainsKey("connection") && config["connection"] is JsonObject existing)
        {
            connection = existing;
        }
        else
        {
            connection = new JsonObject();
            config["connection"] = connection;
        }

        if (command.DccAddress.HasValue)
            connection["address1"] = command.DccAddress.Value;
        if (command.DccAddress2.HasValue)
            connection["address2"] = command.DccAddress2.Value;

        // Replace aspects if provided
        if (command.Aspects is { Count: > 0 })
        {
            var aspectsArray = new JsonArray();
            foreach (var a in command.Aspects)
            {
                aspectsArray.Add(new JsonObject
                {
                    ["stateIndex"] = a.StateIndex,
                    ["name"] = a.Name,
                    ["aspectCode"] = a.AspectCode,
                    ["color"] = a.Color,
                });
            }
            config["aspects"] = aspectsArray;
        }

        cell.SetConfig(config.ToJsonString(JsonOptions));

        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };
}
