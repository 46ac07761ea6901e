/*
 * Display models for a login window: plain records for environment and connection choices, plus
 * wrappers that derive a shown name and detail line from organization and layout data.
 */
namespace NorraTia.App.ViewModels;

using NorraTia.Domain;
using NorraTia.App.Services;

public sealed record EnvironmentOption(string Name, string Url);

public sealed record ConnectionOption(
    string Label,
    string Description,
    ConnectionMode Mode);

public sealed class OrganizationOption
{
    public OrganizationOption(OrganizationInfo info)
    {
        Info = info;
    }

    public OrganizationInfo Info { get; }

    /// <summary>
    /// A home organization gets " (Home)" appended, e.g. "Acme" becomes "Acme (Home)".
    /// </summary>
    public string Name => Info.IsHome
        ? Info.Name + " (Home)"
        : Info.Name;

    public string Detail => Info.RoleLabel + " • " + Info.PlanLabel;
}

public sealed class LayoutOption
{
    public LayoutOption(LayoutListItem item)
    {
        Item = item;
    }

    public LayoutListItem Item { get; }

    public string Name => Item.Name;

    /// <summary>
    /// Falls back to "Layout" when Scale is null, empty or only whitespace; the check above is what
    /// lets the null-forgiving operator be used.
    /// </summary>
    public string Detail =>
        !string.IsNullOrWhiteSpace(Item.Scale)
            ? Item.Scale!
            : "Layout";
}
