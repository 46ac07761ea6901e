/*
 * Plain data holders for pricing output: price statistics with their individual items, a
 * structured AI valuation with optional comparables, and a struct that carries a merged market
 * valuation. No code here computes or checks any of these values; each field holds whatever the
 * producing code assigns.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Models;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Pricing result from active eBay listings (Browse API).
/// </summary>
internal class EbayPricingResult
{
    public string SearchKeywords { get; set; } = string.Empty;
    public decimal AveragePrice { get; set; }
    public decimal MedianPrice { get; set; }
    public decimal LowestPrice { get; set; }
    public decimal HighestPrice { get; set; }
    public int ItemCount { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so callers can add or enumerate without a null
    /// check.
    /// </summary>
    public List<EbaySoldItem> SoldItems { get; set; } = new();
    public DateTime FetchedAt { get; set; }
}

internal class EbaySoldItem
{
    public string Title { get; set; } = string.Empty;
    public decimal Price { get; set; }
    /// <summary>
    /// Nullable, so an item with no known date carries null rather than DateTime.MinValue.
    /// </summary>
    public DateTime? SoldDate { get; set; }
    public string? Condition { get; set; }
    public string? Url { get; set; }
}

// ==================== AI Valuation ====================

/// <summary>
/// Structured response from Azure OpenAI for pricing.
/// </summary>
internal class AIValuationResult
{
    public decimal EstimatedValue { get; set; }
    public decimal LowRange { get; set; }
    public decimal HighRange { get; set; }
    public decimal Confidence { get; set; }
    public string Reasoning { get; set; } = string.Empty;
    /// <summary>
    /// Unlike SoldItems, this list has no initializer and stays null unless assigned, so readers
    /// must check for null.
    /// </summary>
    public List<AIComparable>? Comparables { get; set; }
}

internal class AIComparable
{
    public decimal Price { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
}

// ==================== Final Result ====================

/// <summary>
/// Result struct for merging listing and sold data in the valuation engine.
/// </summary>
internal struct MarketValuationResult
{
    /// <summary>
    /// Because this is a struct, assigning it or passing it by value makes a copy, and setting a
    /// property on the copy leaves the original unchanged.
    /// </summary>
    public decimal EstimatedValue { get; set; }
    public int ComparableCount { get; set; }
    public decimal LowPrice { get; set; }
    public decimal HighPrice { get; set; }
    public decimal MedianPrice { get; set; }
    public decimal Confidence { get; set; }
}
