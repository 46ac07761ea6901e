using System;

namespace NorraTia.App.Services;

/// <summary>
/// A layout available for a briefcase: its id, name and scale.
/// </summary>
public sealed record BriefcaseLayout(Guid Id, string Name, string Scale);
