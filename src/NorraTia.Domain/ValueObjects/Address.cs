namespace NorraTia.Domain.ValueObjects;

/// <summary>
/// Structured physical address for shippers and consignees.
/// </summary>
public record Address
{
    /// <summary>
    /// Street line 1 (number and street name).
    /// </summary>
    public string Street1 { get; init; } = string.Empty;

    /// <summary>
    /// Street line 2 (suite, building, etc.). Optional.
    /// </summary>
    public string? Street2 { get; init; }

    /// <summary>
    /// City or locality.
    /// </summary>
    public string City { get; init; } = string.Empty;

    /// <summary>
    /// State or province.
    /// </summary>
    public string State { get; init; } = string.Empty;

    /// <summary>
    /// Postal code or zip code.
    /// </summary>
    public string PostalCode { get; init; } = string.Empty;

    /// <summary>
    /// ISO 3166-1 alpha-2 country code (e.g., "US", "GB", "DE").
    /// </summary>
    public string Country { get; init; } = "US";

    /// <summary>
    /// Creates an address with required fields.
    /// </summary>
    public static Address Create(
        string street1,
        string city,
        string state,
        string postalCode,
        string? street2 = null,
        string country = "US")
    {
        // Whitespace-only values count as missing. Street2 and Country are stored exactly as
        // given, with no checks.
        if (string.IsNullOrWhiteSpace(street1))
            throw new ArgumentException("Street address is required", nameof(street1));
        if (string.IsNullOrWhiteSpace(city))
            throw new ArgumentException("City is required", nameof(city));
        if (string.IsNullOrWhiteSpace(state))
            throw new ArgumentException("State is required", nameof(state));
        if (string.IsNullOrWhiteSpace(postalCode))
            throw new ArgumentException("Postal code is required", nameof(postalCode));

        // Values are kept untrimmed, so leading or trailing spaces appear in ToSingleLine output.
        return new Address
        {
            Street1 = street1,
            Street2 = street2,
            City = city,
            State = state,
            PostalCode = postalCode,
            Country = country
        };
    }

    /// <summary>
    /// Returns a single-line address string.
    /// </summary>
    public string ToSingleLine()
    {
        var parts = new List<string> { Street1 };
        // Skipping a null or blank Street2 avoids an empty ", ," segment in the joined line.
        if (!string.IsNullOrWhiteSpace(Street2))
            parts.Add(Street2);
        parts.Add($"{City}, {State} {PostalCode}");
        // The comparison is exact and case-sensitive, so "us" is still appended. Example: "1 Main
        // St, Springfield, IL 62701" has no country suffix.
        if (Country != "US")
            parts.Add(Country);

        return string.Join(", ", parts);
    }
}
