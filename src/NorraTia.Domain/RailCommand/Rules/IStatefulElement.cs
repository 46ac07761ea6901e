namespace NorraTia.Domain.RailCommand.Rules;

/// <summary>
/// A layout element (block, signal, train, …) as the rule engine sees it: an id, a kind and named
/// properties read by name.
/// </summary>
public interface IStatefulElement
{
    string ElementId { get; }
    ElementType ElementType { get; }
    IReadOnlyList<string> PropertyNames { get; }

    /// <summary>Null for a name the element does not know.</summary>
    object? GetProperty(string propertyName);
}
