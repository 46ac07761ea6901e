/*
 * Carries the inputs for an inventory PDF request: organization, user, optional location, scale
 * and type filters, and a column list. Photos and valuations are included unless their flags are
 * set to false, and OperationCode gives the command's fixed code.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Export;

/// <summary>
/// Command to generate inventory PDF report
/// </summary>
public class GenerateInventoryPdfCommand : ICommand<Result<byte[]>>, ITrackedCommand
{
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; set; }
    public string? LocationFilter { get; set; }
    public string? ScaleFilter { get; set; }
    public string? TypeFilter { get; set; }
    public List<string>? IncludedColumns { get; set; }
    public bool IncludePhotos { get; set; } = true;
    public bool IncludeValuations { get; set; } = true;

    public string OperationCode => "DOC_INV_PDF";
}
