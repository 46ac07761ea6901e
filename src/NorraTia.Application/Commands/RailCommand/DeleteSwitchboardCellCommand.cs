/*
 * Carries the id of the switchboard cell to delete, with a bool result.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class DeleteSwitchboardCellCommand : ICommand<bool>
{
    public Guid CellId { get; set; }
}
