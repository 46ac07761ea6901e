namespace NorraTia.SharedKernel.RailCommand;

/// <summary>
/// Era codes that RailCommand requests carry as strings.
/// </summary>
public static class EraCodes
{
    public const string Modern = "Modern";
}
