namespace NorraTia.App.Services;

/// <summary>Layout row for lists.</summary>
public sealed record LayoutListItem(Guid Id, string Name, string? Scale = null);
