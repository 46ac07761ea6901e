namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Traction (power) type of a locomotive.
/// </summary>
public enum TractionType
{
    None = 0,
    Other = 1,
    Steam = 2,
    Diesel = 3,
    Electric = 4
}
