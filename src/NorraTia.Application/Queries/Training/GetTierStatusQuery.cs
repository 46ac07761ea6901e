/*
 * Defines a query asking for the tier status of the certificate given by CertificateId, answered
 * with a GetTierStatusResult.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;

public class GetTierStatusQuery : IQuery<GetTierStatusResult>
{
    public Guid CertificateId { get; set; }
}
