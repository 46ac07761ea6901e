/*
 * Declares only the request and result shapes for revoking an admin invitation: the invitation id,
 * who revokes it, and a success flag with an optional error message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Admin;

public class RevokeAdminInvitationCommand : ICommand<RevokeAdminInvitationResult>
{
    public Guid InvitationId { get; set; }
    public Guid RevokedBy { get; set; }
}

public class RevokeAdminInvitationResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
}
