namespace NorraTia.SharedKernel;

/// <summary>
/// A value compared by its components rather than by reference.
/// </summary>
public abstract class ValueObject
{
    /// <summary>
    /// The values that make up this object's identity, in a fixed order.
    /// </summary>
    protected abstract IEnumerable<object?> GetEqualityComponents();

    public override bool Equals(object? obj)
    {
        if (obj is null || obj.GetType() != GetType())
        {
            return false;
        }
        return GetEqualityComponents().SequenceEqual(((ValueObject)obj).GetEqualityComponents());
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var component in GetEqualityComponents())
        {
            hash.Add(component);
        }
        return hash.ToHashCode();
    }
}
