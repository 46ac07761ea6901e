namespace NorraTia.Application.Interfaces;

/// <summary>Car card visual style.</summary>
public enum CarCardStyle
{
    /// <summary>Traditional car cards with monochrome header + paid column.</summary>
    Classic,
    /// <summary>Bold colored header bar + bodies per car-type; gold logo separator.</summary>
    Modern,
    /// <summary>Pure white card, black RSP-RC-OR graphic logo, minimal text.</summary>
    Minimalist,
}
