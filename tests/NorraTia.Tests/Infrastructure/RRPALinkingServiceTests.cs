/*
 * Checks how RRPALinkingService builds and vets archive URLs. Search terms are trimmed and joined
 * with encoded spaces, roster ids are escaped, a blank term throws, and hosts are matched without
 * regard to case or scheme.
 */
using NorraTia.Infrastructure.Services.Integration;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Deep links to Rail Road Picture Archives.
/// </summary>
public class RRPALinkingServiceTests
{
    [Fact]
    public void Links_are_escaped_and_only_archive_hosts_count_as_archive_links()
    {
        var service = new RRPALinkingService();

        Assert.Equal("https://www.rrpicturearchives.net/search?q=UP%204014%20Big%20Boy", service.BuildSearchUrl(" UP ", "4014", "Big Boy"));
        Assert.Equal("https://www.rrpicturearchives.net/locoList.aspx?id=A%26B", service.BuildRosterUrl("A&B"));
        Assert.Throws<ArgumentException>(() => service.BuildSearchUrl("UP", " "));
        Assert.True(service.IsValidRRPAUrl("http://M.RRPictureArchives.net/showPicture.aspx?id=1"));
        // The archive domain appears here only as a leading part of another host, so this URL is
        // rejected.
        Assert.False(service.IsValidRRPAUrl("https://rrpicturearchives.net.example.com/"));
        Assert.False(service.IsValidRRPAUrl("/search?q=UP"));
    }
}
