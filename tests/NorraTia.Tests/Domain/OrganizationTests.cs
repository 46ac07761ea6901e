/*
 * Checks that UpdateSetting changes only the key it names. After UpdateSettings sets DefaultScale
 * and PublicGalleryEnabled, setting TimeZone and Currency by name must leave those two values as
 * they were.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Tests.Domain;

public class OrganizationTests
{
    [Fact]
    public void UpdateSetting_applies_time_zone_and_currency_and_keeps_the_other_settings()
    {
        var organization = Organization.Create("Cascade Club", OrganizationType.Club, "club@example.test");
        organization.UpdateSettings(new OrganizationSettings { DefaultScale = "N", PublicGalleryEnabled = true });

        organization.UpdateSetting("TimeZone", "Europe/Oslo");
        organization.UpdateSetting("Currency", "NOK");

        Assert.Equal("Europe/Oslo", organization.Settings.TimeZone);
        Assert.Equal("NOK", organization.Settings.Currency);
        Assert.Equal("N", organization.Settings.DefaultScale);
        Assert.True(organization.Settings.PublicGalleryEnabled);
    }
}
