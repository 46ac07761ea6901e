/*
 * Defines the request and result shape for listing export templates. The query names an
 * organization and a user, can narrow by entity type, and includes shared templates unless
 * IncludeShared is set to false. Each ExportTemplateDto holds one template's columns, sort
 * settings, default format, flags and usage figures.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Export;

public class GetExportTemplatesQuery : IQuery<Result<List<ExportTemplateDto>>>
{
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; set; }
    public string? EntityType { get; set; }
    public bool IncludeShared { get; set; } = true;
}

public class ExportTemplateDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public List<string> Columns { get; set; } = new();
    public string? SortColumn { get; set; }
    /// <summary>
    /// When these are not set, they fall back to "Asc" and "Excel".
    /// </summary>
    public string SortDirection { get; set; } = "Asc";
    public string DefaultFormat { get; set; } = "Excel";
    public bool IsDefault { get; set; }
    public bool IsShared { get; set; }
    public bool IsOwner { get; set; }
    public int UseCount { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
