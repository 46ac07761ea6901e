namespace NorraTia.App.ViewModels;
// A single KPI card.
public sealed record TrainmasterKpi(string Label, string Value, string Tone, string? Trend = null);
