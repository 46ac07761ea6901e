/*
 * Names one email campaign by its identifier, as a query whose result type is EmailCampaignDetail.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.Services;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using DomainEmailCampaignStatus = NorraTia.Domain.Enums.EmailCampaignStatus;
using DomainEmailDeliveryStatus = NorraTia.Domain.Enums.EmailRecipientStatus;

namespace NorraTia.Application.Queries.EmailCampaigns;

public class GetEmailCampaignByIdQuery : IQuery<EmailCampaignDetail>
{
    /// <summary>
    /// Must be set when the query is created and cannot change afterward.
    /// </summary>
    public required Guid CampaignId { get; init; }
}
