/*
 * Declares creating museum organizations and looking them up by id or slug; only the id lookup
 * returns a Result.
 */
using NorraTia.Domain.Entities;
using NorraTia.Application.Common;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for managing heritage railroad museums and organizations
/// </summary>
public interface IMuseumService
{
    /// <summary>
    /// Description and website may be omitted and default to null.
    /// </summary>
    Task<Organization> CreateMuseumAsync(
        string name, 
        string slug, 
        Guid creatorId, 
        string city, 
        string country, 
        string? description = null,
        string? website = null);
        
    Task<Result<Organization>> GetMuseumAsync(Guid organizationId);
    
    Task<Organization> GetMuseumBySlugAsync(string slug);
}
