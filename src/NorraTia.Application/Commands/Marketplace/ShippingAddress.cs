/*
 * Immutable shipping address value; its required parts default to empty strings rather than null,
 * while Line2 may be null.
 */
namespace NorraTia.Application.Commands.Marketplace;

public record ShippingAddress
{
    public string Line1 { get; init; } = string.Empty;
    public string? Line2 { get; init; }
    public string City { get; init; } = string.Empty;
    public string State { get; init; } = string.Empty;
    public string PostalCode { get; init; } = string.Empty;
    public string Country { get; init; } = string.Empty;
}
