namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Variations of marketing copy produced by the AI copy generator, with the provider and its usage.
/// </summary>
public class GeneratedCopy
{
    public List<string> Variations { get; set; } = new();
    public string Provider { get; set; } = string.Empty;
    public int TokensUsed { get; set; }
    public decimal EstimatedCost { get; set; }
}
