/*
 * Defines the input and report for a batch run over ended auctions: the command carries a
 * per-batch size, and the result holds counts per outcome category plus one record per listing
 * with its title, outcome, price, winner and any error.
 */
namespace NorraTia.Application.Commands.Marketplace;

using NorraTia.Application.Common;
using NorraTia.SharedKernel;

/// <summary>
/// Command to process ended auctions.
/// </summary>
public class ProcessEndedAuctionsCommand : ICommand<Result<ProcessEndedAuctionsResult>>
{
    /// <summary>
    /// Batch size for processing (default 100)
    /// </summary>
    public int BatchSize { get; set; } = 100;
}

public class ProcessEndedAuctionsResult
{
    public int TotalProcessed { get; set; }
    public int SuccessfulSales { get; set; }
    public int UnmetReserves { get; set; }
    public int NoBids { get; set; }
    public int Errors { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add entries without a null check.
    /// </summary>
    public List<ProcessedAuctionInfo> ProcessedAuctions { get; set; } = new();
}

public class ProcessedAuctionInfo
{
    public Guid ListingId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Outcome { get; set; } = string.Empty;
    public decimal? FinalPrice { get; set; }
    public Guid? WinnerId { get; set; }
    public string? Error { get; set; }
}
