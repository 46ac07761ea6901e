/*
 * Holds the names a rule expression can see: single elements and element collections, both keyed
 * case-insensitively, plus the element whose change triggered evaluation. ResolveProperty splits a
 * dotted path at its first dot and hands the remainder to that element's GetProperty. Registering
 * a name again replaces the earlier entry.
 */
using NorraTia.Domain.RailCommand.Rules;

namespace NorraTia.Application.Rules.Evaluation;

public sealed class RuleEvaluationContext
{
    /// <summary>
    /// Case-insensitive, so "Train.speed" and "train.speed" reach the same element.
    /// </summary>
    private readonly Dictionary<string, IStatefulElement> _namedElements = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IReadOnlyList<IStatefulElement>> _collections = new(StringComparer.OrdinalIgnoreCase);
    
    public IStatefulElement? TriggerElement { get; private set; }
    
    public void RegisterElement(string name, IStatefulElement element)
    {
        _namedElements[name] = element;
    }
    
    public void RegisterCollection(string name, IReadOnlyList<IStatefulElement> elements)
    {
        _collections[name] = elements;
    }
    
    public void SetTriggerElement(IStatefulElement element)
    {
        TriggerElement = element;
    }
    
    /// <summary>
    /// Resolve "train.speed" → looks up "train" element, calls GetProperty("speed")
    /// </summary>
    public object? ResolveProperty(string dotPath)
    {
        // The split limit of two keeps the remainder whole: "train.pos.x" asks "train" for
        // "pos.x". A path with no dot gives null.
        var parts = dotPath.Split('.', 2);
        if (parts.Length < 2) return null;
        
        var elementName = parts[0];
        var propName = parts[1];
        
        // An unknown element name yields null, which comparisons then treat as null.
        if (_namedElements.TryGetValue(elementName, out var element))
            return element.GetProperty(propName);
        
        return null;
    }
    
    /// <summary>
    /// A new context holding this one's elements, collections and trigger; what is registered on it
    /// stays out of this one.
    /// </summary>
    public RuleEvaluationContext CreateChild()
    {
        // The maps are new, but the element and list objects they hold are the same instances.
        var child = new RuleEvaluationContext { TriggerElement = TriggerElement };
        foreach (var (name, element) in _namedElements) child._namedElements[name] = element;
        foreach (var (name, elements) in _collections) child._collections[name] = elements;
        return child;
    }
    
    /// <summary>
    /// Returns null for an unregistered name.
    /// </summary>
    public IStatefulElement? ResolveElement(string name)
        => _namedElements.TryGetValue(name, out var e) ? e : null;
    
    public IReadOnlyList<IStatefulElement>? ResolveCollection(string name)
        => _collections.TryGetValue(name, out var c) ? c : null;
}
