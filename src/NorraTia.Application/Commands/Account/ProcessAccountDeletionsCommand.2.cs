using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Account;

/// <summary>
/// Command to process expired account deletions. Finds organizations with
/// AccountStatus = PendingDeletion whose grace period has ended and deletes
/// their data + cancels their Stripe subscription.
/// </summary>
public class ProcessAccountDeletionsCommand : ICommand<ProcessAccountDeletionsResult>
{
}
