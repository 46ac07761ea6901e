/*
 * Carries a list of layout graph node ids to delete in one batch; the result is a bool.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class BatchDeleteGraphNodesCommand : ICommand<bool>
{
    public List<Guid> NodeIds { get; set; } = new();
}
