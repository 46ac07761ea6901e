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
