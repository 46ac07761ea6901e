/*
 * Defines a per-function default label, category, behavior and state count, linked by id to a
 * decoder profile. It is built only through Create, which checks the profile id and the label.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class FunctionTemplate : BaseEntity
{
    public Guid DecoderProfileId { get; private set; }

    public int FunctionNumber { get; private set; }

    public string DefaultLabel { get; private set; } = string.Empty;

    public string DefaultCategory { get; private set; } = string.Empty;

    public string Behavior { get; private set; } = string.Empty;

    /// <summary>
    /// Both this initializer and Create's optional parameter default to 2; Create stores any value
    /// passed, including zero or a negative.
    /// </summary>
    public int MaxStates { get; private set; } = 2;

    private FunctionTemplate() { }

    public static FunctionTemplate Create(
        Guid decoderProfileId,
        int functionNumber,
        string defaultLabel,
        string defaultCategory,
        string behavior,
        int maxStates = 2)
    {
        // Only the profile id and the label are checked. The function number, category and
        // behavior are stored as given, and the label is not trimmed.
        if (decoderProfileId == Guid.Empty)
            throw new ArgumentException("Decoder profile ID is required", nameof(decoderProfileId));
        if (string.IsNullOrWhiteSpace(defaultLabel))
            throw new ArgumentException("Default label is required", nameof(defaultLabel));

        return new FunctionTemplate
        {
            DecoderProfileId = decoderProfileId,
            FunctionNumber = functionNumber,
            DefaultLabel = defaultLabel,
            DefaultCategory = defaultCategory,
            Behavior = behavior,
            MaxStates = maxStates,
            CreatedAt = DateTime.UtcNow,
        };
    }
}
