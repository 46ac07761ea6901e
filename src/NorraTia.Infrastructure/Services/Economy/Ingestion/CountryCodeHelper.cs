using System.Collections.Concurrent;
using System.Globalization;

namespace NorraTia.Infrastructure.Services.Economy.Ingestion;

/// <summary>
/// Every input maps to an upper-case three-letter code, with "ZZZ" standing for anything
/// unrecognised.
/// </summary>
public static class CountryCodeHelper
{
    public const string Unknown = "ZZZ";

    // Caches alpha-2 -> alpha-3 conversions so RegionInfo is only constructed once per code.
    // ConcurrentDictionary keeps the helper safe for concurrent callers.
    private static readonly ConcurrentDictionary<string, string> Cache = new(StringComparer.Ordinal);

    public static string ToAlpha3(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return Unknown;
        }

        // Input such as " de " becomes "DE" before the length checks.
        var normalized = code.Trim().ToUpperInvariant();

        // Already alpha-3: pass through unchanged when it consists of letters only.
        if (normalized.Length == 3)
        {
            // Basic sanity: every char must be a letter.
            foreach (var ch in normalized)
            {
                if (!char.IsLetter(ch))
                {
                    return Unknown;
                }
            }

            // Three letters pass through without checking that they are an assigned alpha-3 code.
            return normalized;
        }

        if (normalized.Length != 2)
        {
            return Unknown;
        }

        // The factory may run more than once for the same key under contention. It is static and
        // deterministic, so any result stored is the same.
        return Cache.GetOrAdd(normalized, static key =>
        {
            try
            {
                return new RegionInfo(key).ThreeLetterISORegionName.ToUpperInvariant();
            }
            catch (ArgumentException)
            {
                // Codes without an ISO 3166 assignment are not recognised by RegionInfo.
                return Unknown;
            }
        });
    }
}
