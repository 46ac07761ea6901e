/*
 * Declares a command with no inputs and its result, which reports overall success, how many
 * accounts were processed and how many failed, plus a list of error strings.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Account;

public class ProcessAccountDeletionsCommand : ICommand<ProcessAccountDeletionsResult>
{
}

public class ProcessAccountDeletionsResult
{
    public bool Success { get; set; }
    public int AccountsProcessed { get; set; }
    public int AccountsFailed { get; set; }
    public List<string> Errors { get; set; } = new();
}
