/*
 * Defines the request to delete one location, identified by its id and organization, and the
 * success-or-error result it returns.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

public class DeleteLocationCommand : ICommand<DeleteLocationCommandResult>
{
    public Guid LocationId { get; set; }
    public Guid OrganizationId { get; set; }
}

public class DeleteLocationCommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
