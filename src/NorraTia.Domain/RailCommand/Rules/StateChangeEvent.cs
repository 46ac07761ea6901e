/*
 * Holds one element property change with its old and new values, stamped in UTC.
 */
namespace NorraTia.Domain.RailCommand.Rules;

public sealed record StateChangeEvent(
    string ElementId,
    ElementType ElementType,
    string PropertyName,
    object? OldValue,
    object? NewValue,
    DateTime TimestampUtc);

/// <summary>
/// Record-struct equality compares all three fields, so a key with a null ElementId differs from
/// one with an id set.
/// </summary>
public readonly record struct TriggerKey(ElementType ElementType, string PropertyName, string? ElementId = null);
