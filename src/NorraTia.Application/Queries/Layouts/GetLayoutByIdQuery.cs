using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Layouts;

/// <summary>
/// Query to get a layout by its ID.
/// </summary>
public class GetLayoutByIdQuery : IQuery<LayoutDto?>
{
    /// <summary>
    /// The layout's unique identifier.
    /// </summary>
    public Guid LayoutId { get; set; }
}
