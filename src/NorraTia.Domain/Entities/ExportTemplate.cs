/*
 * Stores a saved export setup for an organisation, optionally tied to one user: entity type,
 * ordered columns, filters, sort, default format, default and shared flags, and usage counts.
 * Columns are kept as a JSON array string, written by Create and UpdateColumns and read back by
 * GetColumns. The other setters store their values as given and stamp UpdatedAt. SoftDelete marks
 * the record through DeletedAt instead of removing it.
 */
using System.Text.Json;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class ExportTemplate : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;
    
    public Guid? UserId { get; private set; } // Optional: template is for specific user
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public string EntityType { get; private set; } = "RollingStock";
    public string ColumnsJson { get; private set; } = "[]"; // JSON array of column field names
    public string? FiltersJson { get; private set; }
    public string? SortColumn { get; private set; }
    public string SortDirection { get; private set; } = "Asc"; // Asc or Desc
    public string DefaultFormat { get; private set; } = "Excel"; // CSV, Excel
    public bool IsDefault { get; private set; }
    public bool IsShared { get; private set; } // Shared with organization
    public int UseCount { get; private set; }
    public DateTime? LastUsedAt { get; private set; }
    
    private ExportTemplate() { }
    
    public static ExportTemplate Create(
        Guid organizationId,
        Guid? userId,
        string name,
        string entityType,
        List<string> columns)
    {
        // Uses default serializer options, so ["Road","Number"] is stored as the text
        // ["Road","Number"]. A null list is stored as "null", which GetColumns reads back as an
        // empty list.
        return new ExportTemplate
        {
            OrganizationId = organizationId,
            UserId = userId,
            Name = name,
            EntityType = entityType,
            ColumnsJson = JsonSerializer.Serialize(columns),
            CreatedAt = DateTime.UtcNow
        };
    }
    
    /// <summary>
    /// The description defaults to null, so omitting it clears any existing description.
    /// </summary>
    public void UpdateName(string name, string? description = null)
    {
        Name = name;
        Description = description;
        UpdatedAt = DateTime.UtcNow;
    }
    
    public void UpdateColumns(List<string> columns)
    {
        ColumnsJson = JsonSerializer.Serialize(columns);
        UpdatedAt = DateTime.UtcNow;
    }
    
    public void SetFilters(string filtersJson)
    {
        FiltersJson = filtersJson;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// The direction is not checked against "Asc" or "Desc"; any string is stored.
    /// </summary>
    public void SetSorting(string sortColumn, string sortDirection = "Asc")
    {
        SortColumn = sortColumn;
        SortDirection = sortDirection;
        UpdatedAt = DateTime.UtcNow;
    }
    
    public void SetDefaultFormat(string format)
    {
        DefaultFormat = format;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Only this template's flag changes; other templates marked as default are not touched here.
    /// </summary>
    public void SetAsDefault(bool isDefault)
    {
        IsDefault = isDefault;
        UpdatedAt = DateTime.UtcNow;
    }
    
    public void SetShared(bool isShared)
    {
        IsShared = isShared;
        UpdatedAt = DateTime.UtcNow;
    }
    
    public void RecordUsage()
    {
        // The count and LastUsedAt change together on each recorded use.
        UseCount++;
        LastUsedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
    
    public List<string> GetColumns()
    {
        // The ?? turns a stored "null" into an empty list, while text that is not valid JSON makes
        // Deserialize throw JsonException.
        return JsonSerializer.Deserialize<List<string>>(ColumnsJson) ?? new List<string>();
    }
    
    public void SoftDelete()
    {
        // The record stays in place with only DeletedAt set, so any filtering of deleted templates
        // happens where they are queried.
        DeletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
