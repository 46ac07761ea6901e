/*
 * Starts the sidecar host with a fixed pairing code and pairs against it with
 * SidecarPairingClient. It also checks the payload and argument checks of
 * PairingContract.BuildPairingQr, with no host involved.
 */
using NorraTia.App.Desktop.Hosting.Pairing;
using NorraTia.RailCommand.Contracts;

namespace NorraTia.Tests.Sidecar;

/// <summary>Pairing v2: the QR the sidecar shows, redeemed by the desktop's pairing client against the stand-in engine.</summary>
public class PairingTests
{
    [Fact]
    public async Task The_desktop_pairs_from_the_sidecars_qr_and_a_wrong_or_unreadable_code_is_refused_with_its_reason()
    {
        var app = SidecarStandIn.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", "--PairingCode", "482913"]);
        await app.StartAsync();
        await using var _ = app;
        var url = new Uri(app.Urls.First());
        // Each base address gets a new HttpClient.
        var client = new SidecarPairingClient(baseAddress => new HttpClient { BaseAddress = baseAddress });

        // A QR built from the host's own address and the configured code pairs. The same client
        // then tries a wrong code, and a payload that is not a QR at all.
        var paired = await client.PairFromQrAsync(PairingContract.BuildPairingQr(url.Host, url.Port, "482913"), "Dispatcher desk");
        var wrong = await client.PairAsync(url.Host, url.Port, "000000", "Dispatcher desk");
        var unreadable = await client.PairFromQrAsync("not a qr payload", "Dispatcher desk");

        Assert.True(paired.Succeeded);
        // A paired desktop gets the guest origin and an expiry in the future.
        Assert.Equal(PairingContract.GuestUserOrigin, paired.Response!.Origin);
        Assert.True(paired.Response.ExpiresAt > DateTimeOffset.UtcNow);
        Assert.Equal((false, PairingErrorReason.InvalidCode), (wrong.Succeeded, wrong.Reason));
        // An unreadable payload is also reported as InvalidCode, and its detail tells it apart.
        Assert.Equal((PairingErrorReason.InvalidCode, "unreadable_qr_payload"), (unreadable.Reason, unreadable.Detail));
    }

    [Fact]
    public void The_pairing_qr_drops_blank_hints_and_refuses_a_blank_host_or_code_and_a_port_outside_tcp()
    {
        // Whitespace and empty hints are left out while role is kept, and protocol_version 2 is
        // appended.
        Assert.Equal("{\"host\":\"h\",\"port\":5080,\"code\":\"123456\",\"role\":\"driver\",\"protocol_version\":2}",
            PairingContract.BuildPairingQr("h", 5080, "123456", certSha256: " ", role: "driver", consist: ""));
        Assert.Throws<ArgumentException>(() => PairingContract.BuildPairingQr(" ", 5080, "123456"));
        Assert.Throws<ArgumentException>(() => PairingContract.BuildPairingQr("h", 5080, ""));
        // Ports 0 and 65536 fall outside the TCP range of 1 to 65535. Assert.Throws needs the
        // exact type, so these must be ArgumentOutOfRangeException and not plain
        // ArgumentException.
        Assert.Throws<ArgumentOutOfRangeException>(() => PairingContract.BuildPairingQr("h", 0, "123456"));
        Assert.Throws<ArgumentOutOfRangeException>(() => PairingContract.BuildPairingQr("h", 65536, "123456"));
    }
}
