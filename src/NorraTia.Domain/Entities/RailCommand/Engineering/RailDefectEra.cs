using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand.Engineering;

/// <summary>
/// A named era of rail-defect limits, measured in feet and miles. Its limits per band are the
/// <see cref="RailDefectThreshold"/> rows that carry its id.
/// </summary>
public class RailDefectEra : BaseEntity
{
    public string Name { get; private set; } = string.Empty;

    private RailDefectEra() { }

    /// <summary>Name is trimmed and must be non-blank.</summary>
    public static RailDefectEra Create(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required", nameof(name));
        return new RailDefectEra { Name = name.Trim(), CreatedAt = DateTime.UtcNow };
    }

    /// <summary>The era every feet-based layout is measured against.</summary>
    public static string DefaultEraNameForFeet() => nameof(RailroadEra.Modern);
}
