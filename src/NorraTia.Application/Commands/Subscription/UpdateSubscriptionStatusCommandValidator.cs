/*
 * Declares the command, result and validation rules for updating a subscription's status from
 * Stripe data. The command includes an optional webhook event ID intended for idempotency.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Enums;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Subscription;

public class UpdateSubscriptionStatusCommand : ICommand<UpdateSubscriptionStatusResult>
{
    public string StripeSubscriptionId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty; // e.g., "active", "past_due", "cancelled", "unpaid"
    public DateTime? CurrentPeriodEnd { get; set; }
    public bool CancelAtPeriodEnd { get; set; }

    /// <summary>
    /// Webhook event ID for idempotency - prevents duplicate processing of the same webhook.
    /// </summary>
    public string? WebhookEventId { get; set; }
}

public class UpdateSubscriptionStatusResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public bool IsIdempotentReplay { get; set; }
}

public class UpdateSubscriptionStatusCommandValidator : AbstractValidator<UpdateSubscriptionStatusCommand>
{
    public UpdateSubscriptionStatusCommandValidator()
    {
        // NotEmpty rejects null, empty and whitespace-only IDs.
        RuleFor(x => x.StripeSubscriptionId)
            .NotEmpty().WithMessage("Subscription ID is required");

        // Status is only checked for presence, so any non-empty text passes; CurrentPeriodEnd,
        // CancelAtPeriodEnd and WebhookEventId are not validated at all.
        RuleFor(x => x.Status)
            .NotEmpty().WithMessage("Status is required");
    }
}
