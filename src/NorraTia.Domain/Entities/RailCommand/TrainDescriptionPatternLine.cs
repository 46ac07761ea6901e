/*
 * Represents one numbered pattern line of a description in one of two forms, each with its own
 * factory. CreateWithSlots requires a non-empty slot list and serializes it into SlotsJson through
 * PatternSlotsJson.Write. CreateWithReference stores another description's id instead. Each
 * factory sets only its own field, leaving the other null, and both run ValidateCommon before
 * their own check. Slots() reverses the serialization through PatternSlotsJson.Read.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// An ordered pattern line of a TrainDescription: a line is either direct slots or a reference
/// to another description. LineNumber is 1-based.
/// </summary>
public class TrainDescriptionPatternLine : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid TrainDescriptionId { get; private set; }
    public int LineNumber { get; private set; }
    /// <summary>Exactly one of SlotsJson (a direct slot line) or ReferencedDescriptionId (a
    /// reference to another description) is set.</summary>
    public string? SlotsJson { get; private set; }
    public Guid? ReferencedDescriptionId { get; private set; }

    private TrainDescriptionPatternLine() { }

    public static TrainDescriptionPatternLine CreateWithSlots(
        Guid organizationId,
        Guid trainDescriptionId,
        int lineNumber,
        IReadOnlyList<PatternSlot> slots)
    {
        ValidateCommon(organizationId, trainDescriptionId, lineNumber);
        // Rejects null and empty lists with the same ArgumentException, so a list with zero slots
        // never reaches serialization.
        if (slots == null || slots.Count == 0)
            throw new ArgumentException("A slot line needs at least one slot.", nameof(slots));

        return new TrainDescriptionPatternLine
        {
            OrganizationId = organizationId,
            TrainDescriptionId = trainDescriptionId,
            LineNumber = lineNumber,
            SlotsJson = PatternSlotsJson.Write(slots),
            CreatedAt = System.DateTime.UtcNow,
        };
    }

    public static TrainDescriptionPatternLine CreateWithReference(
        Guid organizationId,
        Guid trainDescriptionId,
        int lineNumber,
        Guid referencedDescriptionId)
    {
        ValidateCommon(organizationId, trainDescriptionId, lineNumber);
        // Only Guid.Empty is rejected here; whether the referenced description exists, or is this
        // same description, is not checked.
        if (referencedDescriptionId == Guid.Empty)
            throw new ArgumentException("ReferencedDescriptionId is required.", nameof(referencedDescriptionId));

        return new TrainDescriptionPatternLine
        {
            OrganizationId = organizationId,
            TrainDescriptionId = trainDescriptionId,
            LineNumber = lineNumber,
            ReferencedDescriptionId = referencedDescriptionId,
            CreatedAt = System.DateTime.UtcNow,
        };
    }

    /// <summary>Reads SlotsJson back into typed slots.</summary>
    public IReadOnlyList<PatternSlot> Slots() => PatternSlotsJson.Read(SlotsJson);

    /// <summary>
    /// Runs before each factory's own argument check, so an empty organization id is reported
    /// before any problem with slots or the reference.
    /// </summary>
    private static void ValidateCommon(Guid organizationId, Guid trainDescriptionId, int lineNumber)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        if (trainDescriptionId == Guid.Empty) throw new ArgumentException("TrainDescriptionId is required.", nameof(trainDescriptionId));
        // A line number of 0 or below throws ArgumentOutOfRangeException; uniqueness of line
        // numbers is not checked here.
        if (lineNumber < 1) throw new ArgumentOutOfRangeException(nameof(lineNumber), lineNumber, "LineNumber is 1-based.");
    }
}
