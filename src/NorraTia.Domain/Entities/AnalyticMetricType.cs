namespace NorraTia.Domain.Entities;

/// <summary>
/// Period of a public page analytic metric.
/// </summary>
public enum AnalyticMetricType
{
    Daily = 0
}
