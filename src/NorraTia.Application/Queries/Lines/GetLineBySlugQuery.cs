/*
 * Asks for one line's details by its slug for an optional viewer, with moderators included by
 * default.
 */
using NorraTia.Application.DTOs.Lines;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Lines;

public class GetLineBySlugQuery : IQuery<LineDetailDto?>
{
    public string Slug { get; set; } = string.Empty;
    public Guid? CurrentUserId { get; set; }
    public bool IncludeModerators { get; set; } = true;
}
