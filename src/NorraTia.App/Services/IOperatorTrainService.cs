namespace NorraTia.App.Services;

/// <summary>
/// One saved yard track layout the operator can pick.
/// </summary>
public sealed record OperatorLayout(Guid Id, string Name);

/// <summary>
/// One train an operator can pick, shown by its symbol when it has one, else by its name.
/// </summary>
public sealed record OperatorTrain(Guid Id, string Name, string Symbol)
{
    /// <summary>
    /// A blank or whitespace-only symbol counts as missing, so Name is shown instead.
    /// </summary>
    public string Display => !string.IsNullOrWhiteSpace(Symbol) ? Symbol : Name;
}
