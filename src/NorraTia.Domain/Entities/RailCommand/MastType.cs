/*
 * Describes a kind of signal mast for an organization: its name, head count, optional description
 * and source file name, plus its collection of MastAppearance records. Create checks the inputs,
 * and SetDetails edits the two free-text fields.
 */
using System;
using System.Collections.Generic;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class MastType : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public string Name { get; private set; } = string.Empty;
    /// <summary>
    /// Defaults to 1, which is also the lowest count Create accepts.
    /// </summary>
    public int HeadCount { get; private set; } = 1;
    public string? Description { get; private set; }
    public string? SourceFileName { get; private set; }

    /// <summary>
    /// Starts as an empty list so a new mast type never has a null collection.
    /// </summary>
    public virtual ICollection<MastAppearance> Appearances { get; private set; } = new List<MastAppearance>();

    private MastType() { }

    public static MastType Create(Guid organizationId, string name, int headCount)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required.", nameof(name));
        if (headCount < 1) throw new ArgumentException("HeadCount must be >= 1.", nameof(headCount));

        return new MastType
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            HeadCount = headCount,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Both fields are replaced together without checks, so passing null for one clears it.
    /// </summary>
    public void SetDetails(string? description, string? sourceFileName)
    {
        Description = description;
        SourceFileName = sourceFileName;
        UpdatedAt = DateTime.UtcNow;
    }
}
