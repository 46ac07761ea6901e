/*
 * Declares an empty command that requests a subscription renewal run, and the result it returns: a
 * success flag, an optional error message, and integer counters for each kind of outcome, all
 * defaulting to zero.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Subscriptions;

/// <summary>
/// Command to process subscription renewals.
/// </summary>
public class ProcessSubscriptionRenewalsCommand : ICommand<ProcessSubscriptionRenewalsResult>
{
}

public class ProcessSubscriptionRenewalsResult
{
    public bool Success { get; set; }
    public int SubscriptionsExpiring { get; set; }
    public int SubscriptionsRenewed { get; set; }
    public int SubscriptionsMarkedPastDue { get; set; }
    public int SubscriptionsPastDue { get; set; }
    public int PaymentsRetried { get; set; }
    public int SubscriptionsCancelled { get; set; }
    public int RemindersSent { get; set; }
    public int Errors { get; set; }
    public string? ErrorMessage { get; set; }
}
