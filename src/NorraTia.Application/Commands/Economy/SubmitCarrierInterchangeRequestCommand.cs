/*
 * Defines the input, output and validation for a request by one organization to interchange with a
 * published carrier at a given node, optionally naming its own carrier. The result can describe an
 * interchange established at once, with its interchange and agreement ids, or a submitted request
 * identified by RequestId, each with a status string.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Economy;
using NorraTia.Application.Common;
using NorraTia.Application.Services.Economy;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Economy;

public record SubmitCarrierInterchangeRequestCommand : ICommand<Result<SubmitCarrierInterchangeRequestResult>>
{
    public Guid PublishedCarrierId { get; init; }
    public Guid RequestedNodeId { get; init; }
    public Guid RequesterOrganizationId { get; init; }

    /// <summary>
    /// Not checked by the validator, so null is accepted.
    /// </summary>
    public Guid? RequesterCarrierId { get; init; }

    public Guid ActingUserId { get; init; }
}

public record SubmitCarrierInterchangeRequestResult
{
    /// <summary>
    /// True when the interchange was auto-established.
    /// </summary>
    public bool AutoEstablished { get; init; }

    public Guid? CarrierInterchangeId { get; init; }
    public Guid? InterchangeAgreementId { get; init; }
    public Guid? RequestId { get; init; }

    public string Status { get; init; } = string.Empty;
}

public class SubmitCarrierInterchangeRequestCommandValidator : AbstractValidator<SubmitCarrierInterchangeRequestCommand>
{
    public SubmitCarrierInterchangeRequestCommandValidator()
    {
        RuleFor(x => x.PublishedCarrierId).NotEmpty();
        RuleFor(x => x.RequestedNodeId).NotEmpty();
        RuleFor(x => x.RequesterOrganizationId).NotEmpty();
        // NotEmpty on a Guid rejects Guid.Empty, so all four required ids must be set. The
        // optional RequesterCarrierId has no rule.
        RuleFor(x => x.ActingUserId).NotEmpty();
    }
}
