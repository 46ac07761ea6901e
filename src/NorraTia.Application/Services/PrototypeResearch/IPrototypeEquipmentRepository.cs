using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services.PrototypeResearch;

/// <summary>
/// Repository interface for PrototypeEquipment - allows for testing without EF Core dependency.
/// </summary>
public interface IPrototypeEquipmentRepository
{
    /// <summary>
    /// Gets a PrototypeEquipment by ID.
    /// </summary>
    Task<PrototypeEquipment?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Finds an equipment by reporting mark and road number.
    /// </summary>
    Task<PrototypeEquipment?> FindByMarkAndNumberAsync(string reportingMark, string roadNumber, CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds a new equipment record.
    /// </summary>
    Task AddAsync(PrototypeEquipment equipment, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing equipment record.
    /// </summary>
    Task UpdateAsync(PrototypeEquipment equipment, CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves changes to the database.
    /// </summary>
    Task SaveChangesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the count of equipment with a specific reporting mark.
    /// </summary>
    Task<int> GetCountByMarkAsync(string reportingMark, CancellationToken cancellationToken = default);

    /// <summary>
    /// Finds an equipment row by any of its alias fields.
    /// </summary>
    Task<PrototypeEquipment?> FindByAliasAsync(string? identificationSystem, string? reportingMark, string? roadNumber, string? globalIdentifier, CancellationToken cancellationToken = default);

    /// <summary>
    /// Finds an equipment row by builder + works number.
    /// </summary>
    Task<PrototypeEquipment?> FindByBuilderWorksAsync(string? builder, string? worksNumber, CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds an alias-bridge row.
    /// </summary>
    Task AddAliasAsync(PrototypeEquipmentAlias alias, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all alias-bridge rows for a given equipment row.
    /// </summary>
    Task<List<PrototypeEquipmentAlias>> GetAliasesAsync(Guid prototypeEquipmentId, CancellationToken cancellationToken = default);
}
