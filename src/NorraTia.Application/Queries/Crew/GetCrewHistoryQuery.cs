/*
 * Carries the parameters for one crew member's assignment history: an optional date window given
 * by FromDate and ToDate, and a Limit that defaults to 100.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Crew;
using NorraTia.Application.Mapping.Crew;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Crew;

public class GetCrewHistoryQuery : IQuery<Result<List<CrewAssignmentDto>>>
{
    public Guid CrewMemberId { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public int Limit { get; set; } = 100;
}
