/*
 * Listing shipping settings set through init-only properties. By default shipping is on, local
 * pickup is off, and each instance gets its own new list holding US.
 */
using System.Collections.Generic;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Value object for listing-level shipping configuration.
/// </summary>
public record ShippingOptions
{
    public bool ShippingAvailable { get; init; } = true;
    public bool LocalPickupAvailable { get; init; }
    public int? DomesticShippingCents { get; init; }
    public int? InternationalShippingCents { get; init; }
    public string? ShippingNotes { get; init; }
    public List<string> ShipsToCountries { get; init; } = ["US"];
}
