namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for users to contribute reference data (notes, not their pricing).
/// </summary>
public interface IContributionService
{
    /// <summary>
    /// Submits a community product we don't have in our reference data.
    /// </summary>
    Task<ContributionResult> SubmitProductAsync(
        SubmitProductContributionRequest request,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Confirms existing reference data is accurate or reports issues.
    /// </summary>
    Task<ContributionResult> ConfirmProductInfoAsync(
        Guid communityProductCatalogId,
        ProductConfirmation confirmation,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Outcome of a submission or confirmation; Success is required, so it is always set explicitly.
/// </summary>
public record ContributionResult
{
    public required bool Success { get; init; }
    /// <summary>
    /// Set only when an entry was touched; WasNewEntry and WasUpdate tell which, and both may be
    /// false on failure.
    /// </summary>
    public Guid? CommunityProductCatalogId { get; init; }
    public bool WasNewEntry { get; init; }
    public bool WasUpdate { get; init; }
    public string? Message { get; init; }
}

/// <summary>
/// A product a user contributes to the community catalog.
/// </summary>
public record SubmitProductContributionRequest
{
    public required string Manufacturer { get; init; }
    public required string Sku { get; init; }
    public required string ProductName { get; init; }
    public required string Scale { get; init; }
    public string? UpcBarcode { get; init; }
    public string? ProductLine { get; init; }
    public string? RoadName { get; init; }
    public string? RoadNumber { get; init; }
    public string? Era { get; init; }
}

/// <summary>
/// A user's confirmation of a catalog entry, with a correction when it is wrong.
/// </summary>
public record ProductConfirmation
{
    public required bool IsCorrect { get; init; }
    public string? Correction { get; init; }
}
