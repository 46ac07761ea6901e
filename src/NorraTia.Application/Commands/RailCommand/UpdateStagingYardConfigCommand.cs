using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Carries a staging-yard config change; its handler must return an UpdateStagingYardConfigResult.
/// </summary>
public class UpdateStagingYardConfigCommand : ICommand<UpdateStagingYardConfigResult>
{
    public Guid NodeId { get; set; }
    public bool IsAutomated { get; set; }
    public string? AutomationMode { get; set; }
    /// <summary>
    /// Nullable, so handlers must cope with capacity being absent.
    /// </summary>
    public int? Capacity { get; set; }
}

public class UpdateStagingYardConfigResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
