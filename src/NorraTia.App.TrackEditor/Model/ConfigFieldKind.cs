namespace NorraTia.App.TrackEditor.Model;

/// <summary>
/// Classification of a configuration field's value kind.
/// </summary>
public enum ConfigFieldKind
{
    /// <summary>A free-text value.</summary>
    Text,
    /// <summary>A whole-number value.</summary>
    Integer,
    /// <summary>A fractional value.</summary>
    Number,
    /// <summary>A true/false value.</summary>
    Bool,
    /// <summary>A value drawn from a closed choice list.</summary>
    Enum
}
