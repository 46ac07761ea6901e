using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Simulation;

public class ClaimJobCommand : ICommand<ClaimJobResult>
{
    public int JobId { get; set; }
}

public class ClaimJobResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
