/*
 * Defines the account-deletion request, which carries the typed confirmation and an optional
 * family confirmation. It also defines the result: success or an error message, the scheduled
 * deletion time with its grace period, any blocking organizations, and flags for a needed family
 * confirmation or an already pending request.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Account;

public class RequestAccountDeletionCommand : ICommand<RequestAccountDeletionResult>
{
    public string ConfirmationText { get; set; } = string.Empty; // Must be "DELETE"
    public string? FamilyConfirmationText { get; set; }
}

public class RequestAccountDeletionResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime? DeletionScheduledFor { get; set; }
    public int GracePeriodDays { get; set; }
    public List<BlockedOrganizationInfo>? BlockedOrganizations { get; set; }
    public bool RequiresFamilyConfirmation { get; set; }
    public bool AlreadyPending { get; set; }

    /// <summary>
    /// Each entry gives an organization's Id, name, type and a text Reason.
    /// </summary>
    public class BlockedOrganizationInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
    }
}
