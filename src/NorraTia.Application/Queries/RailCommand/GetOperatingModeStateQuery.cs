using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Current operating-mode state for a single train.
/// </summary>
public sealed class GetOperatingModeStateQuery : IQuery<OperatingModeStateDto>
{
    public Guid TrainId { get; set; }
}
