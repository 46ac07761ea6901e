namespace NorraTia.Application.Jobs;

/// <summary>
/// Scheduled job that evaluates loan records and emits collection manager
/// notifications for returns that are due soon or overdue.
/// </summary>
public interface IProcessLoanRemindersJob
{
    /// <summary>
    /// Executes a single cross-tenant iteration of the loan reminder loop.
    /// </summary>
    /// <param name="cancellationToken">Token used to stop the job on host shutdown.</param>
    Task Execute(CancellationToken cancellationToken = default);
}
