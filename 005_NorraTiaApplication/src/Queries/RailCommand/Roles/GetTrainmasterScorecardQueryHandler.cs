using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

public partial class GetTrainmasterScorecardQueryHandler : IQueryHandler<GetTrainmasterScorecardQuery, Result<TrainmasterScorecardDto>>
{
    /// <summary>
    /// Incident statuses treated as still open for the scorecard; any status not listed here,
    /// including ones added to the enum later, counts as closed.
    /// </summary>
    private static readonly TrainmasterIncidentStatus[] OpenStatuses =
    {
        TrainmasterIncidentStatus.Open,
        TrainmasterIncidentStatus.Acknowledged,
        TrainmasterIncidentStatus.InProgress,
    };

    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    /// <summary>
    /// Tenant service supplies the current organization the scorecard is built for.
    /// </summary>
    public GetTrainmasterScorecardQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }
}
