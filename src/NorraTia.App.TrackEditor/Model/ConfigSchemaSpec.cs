namespace NorraTia.App.TrackEditor.Model;

/// <summary>
/// Field layout of a schema-driven per-type config editor (T02 §3.19). The config inspector
/// consumes ONLY this shape — never the <c>CellConfig</c> sealed hierarchy — so the concrete
/// Domain config types can be added with zero change to the shell (agent-layout.md).
/// </summary>
public sealed record ConfigSchemaSpec(IReadOnlyList<ConfigFieldSpec> Fields);

/// <summary>One field of a <see cref="ConfigSchemaSpec"/> (T02 §3.19).</summary>
public sealed record ConfigFieldSpec(
    string Key,
    string Label,
    ConfigFieldKind Kind,
    bool Required = false,
    double? Min = null,
    double? Max = null,
    IReadOnlyList<ConfigEnumOption>? Options = null,
    string? Description = null);

/// <summary>Control shape of a <see cref="ConfigFieldSpec"/> (T02 §3.19): a stringly-typed value slot, never boxed/dynamic.</summary>
public enum ConfigFieldKind
{
    /// <summary>Single-line text; stored as the raw string.</summary>
    String,

    /// <summary>Numeric; stored as the invariant-culture number string.</summary>
    Number,

    /// <summary>Boolean; stored as <c>bool.TrueString</c> / <c>bool.FalseString</c>.</summary>
    Bool,

    /// <summary>One of <see cref="ConfigFieldSpec.Options"/>; stored as the option's <see cref="ConfigEnumOption.Value"/>.</summary>
    Enum,

    /// <summary>A free-text value.</summary>
    Text,

    /// <summary>A whole-number value.</summary>
    Integer,

    /// <summary>A time span.</summary>
    Duration,
}

/// <summary>One selectable value of an enum-kind <see cref="ConfigFieldSpec"/> (T02 §3.19).</summary>
public sealed record ConfigEnumOption(string Value, string Label);
