/*
 * Defines the request and result for creating a subscription. The plan, billing interval and trial
 * length go in. The new subscription's ID, whether a payment method is still needed, an optional
 * checkout URL and a message come out.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Commands.Subscriptions;

public class CreateSubscriptionCommand : ICommand<CreateSubscriptionResult>
{
    public Guid PlanId { get; set; }
    public BillingInterval BillingInterval { get; set; }
    public int TrialDays { get; set; }
}

public class CreateSubscriptionResult
{
    public Guid SubscriptionId { get; set; }
    public bool RequiresPaymentMethod { get; set; }
    public string? CheckoutUrl { get; set; }
    public string? Message { get; set; }
}
