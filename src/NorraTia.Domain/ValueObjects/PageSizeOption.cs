namespace NorraTia.Domain.ValueObjects;

/// <summary>
/// Page size of an insurance report.
/// </summary>
public enum PageSizeOption
{
    A4 = 0,
    Legal = 1
}
