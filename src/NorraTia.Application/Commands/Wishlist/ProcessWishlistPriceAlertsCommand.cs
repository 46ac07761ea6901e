using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using Microsoft.Extensions.Logging;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Wishlist;

/// <summary>
/// Command to process wishlist items and send price drop alerts.
/// </summary>
public class ProcessWishlistPriceAlertsCommand : ICommand<Result<ProcessWishlistPriceAlertsResult>>
{
}

/// <summary>
/// Result of processing wishlist price alerts.
/// </summary>
public class ProcessWishlistPriceAlertsResult
{
    /// <summary>
    /// Reports the outcome in the result body alongside the outer Result wrapper.
    /// </summary>
    public bool Success { get; set; }
    public int AlertsSent { get; set; }
    public int ItemsChecked { get; set; }
    /// <summary>
    /// Set when Success is false.
    /// </summary>
    public string? ErrorMessage { get; set; }
}
