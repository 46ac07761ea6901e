/*
 * Returns every hardware driver letter row as a HardwareDriverLetterDto, ordered by SortOrder and
 * then DriverType. The projection is part of the database query, so no entities are loaded. The
 * query applies no tenant or deletion filter of its own, and the handler needs only the database
 * context.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetHardwareDriverLettersQuery : IQuery<List<HardwareDriverLetterDto>>
{
}

public class HardwareDriverLetterDto
{
    public string DriverType { get; set; } = string.Empty;
    public char DriverLetter { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public bool IsFeedbackBus { get; set; }
    public int SortOrder { get; set; }
}

public class GetHardwareDriverLettersQueryHandler : IQueryHandler<GetHardwareDriverLettersQuery, List<HardwareDriverLetterDto>>
{
    private readonly IApplicationDbContext _context;

    public GetHardwareDriverLettersQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<HardwareDriverLetterDto>> HandleAsync(
        GetHardwareDriverLettersQuery query, CancellationToken cancellationToken = default)
    {
        // Because Select comes before ToListAsync, only the five mapped columns are read; rows
        // with equal SortOrder are ordered by DriverType.
        return await _context.HardwareDriverLetters
            .OrderBy(d => d.SortOrder).ThenBy(d => d.DriverType)
            .Select(d => new HardwareDriverLetterDto
            {
                DriverType = d.DriverType,
                DriverLetter = d.DriverLetter,
                DisplayName = d.DisplayName,
                IsFeedbackBus = d.IsFeedbackBus,
                SortOrder = d.SortOrder,
            })
            .ToListAsync(cancellationToken);
    }
}
