using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to bootstrap an operating session from inventory.
/// Calls the CarCardInventoryService to auto-create car cards and WaybillInstances.
/// </summary>
public class BootstrapSessionCommand : ICommand<BootstrapSessionResult>
{
    /// <summary>
    /// The layout ID to bootstrap from.
    /// </summary>
    public Guid LayoutId { get; set; }

    /// <summary>
    /// The organization ID.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// The operating session ID (used as Waybill.SessionId so waybills appear in the session).
    /// </summary>
    public Guid? SessionId { get; set; }

    /// <summary>
    /// Whether to generate initial waybills (standard pattern or empty waybills).
    /// </summary>
    public bool GenerateInitialWaybills { get; set; } = true;

    /// <summary>
    /// Whether to skip non-freight equipment (cabooses, locomotives, MOW).
    /// </summary>
    public bool FreightCarsOnly { get; set; } = true;

    /// <summary>
    /// Whether to distribute car cards across tracks instead of piling them all on the first one.
    /// Useful for heavily populated layouts (100+ cars).
    /// </summary>
    public bool RandomizeCarLocations { get; set; }
}

/// <summary>
/// Result of bootstrapping an operating session from inventory.
/// </summary>
public class BootstrapSessionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int CarCardsCreated { get; set; }
    public int CarCardsSkipped { get; set; }
    public int WaybillsGenerated { get; set; }
    public int CarsDistributed { get; set; }
    public List<string> Warnings { get; set; } = new();
}
