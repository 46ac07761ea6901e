/*
 * Carries the request for a volunteer maintenance summary, and TopCount defaults to 10 when the
 * caller sets none.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Maintenance
{
    public class GetVolunteerMaintenanceSummaryQuery : IQuery<VolunteerMaintenanceSummaryDto>
    {
        public int TopCount { get; set; } = 10;
    }
}
