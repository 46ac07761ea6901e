/*
 * A read-only lookup from DppPlatform to an array of named pixel boxes. Callers index it by
 * platform, and a platform with no entry makes the dictionary indexer throw KeyNotFoundException,
 * or TryGetValue return false.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// The image boxes each platform's placements are resized into (name, width, height in pixels).
/// </summary>
public static class PlatformImageSizes
{
    public static readonly IReadOnlyDictionary<DppPlatform, (string Name, int Width, int Height)[]> Sizes =
        new Dictionary<DppPlatform, (string Name, int Width, int Height)[]>
        {
            // Meta lists four boxes. For example, Portrait at 1080 by 1350 has a 4:5 aspect, and
            // Link at 1200 by 628 is about 1.91:1.
            [DppPlatform.Meta] = [("Square", 1080, 1080), ("Portrait", 1080, 1350), ("Story", 1080, 1920), ("Link", 1200, 628)],
            [DppPlatform.Google] = [("Landscape", 1200, 628), ("Square", 1200, 1200), ("Portrait", 960, 1200)],
            [DppPlatform.YouTube] = [("Thumbnail", 1280, 720)],
            [DppPlatform.LinkedIn] = [("Landscape", 1200, 627), ("Square", 1200, 1200)],
            [DppPlatform.X] = [("Landscape", 1600, 900), ("Square", 1080, 1080)],
            [DppPlatform.Pinterest] = [("Pin", 1000, 1500)],
            [DppPlatform.TikTok] = [("Vertical", 1080, 1920)],
            [DppPlatform.Reddit] = [("Landscape", 1200, 628)]
        };
}
