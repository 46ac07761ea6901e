/*
 * Sends one notification through PushNotificationService to two subscriptions of one user, served
 * by an HttpListener on a free loopback port. The listener answers 201 for /phone and 410 for
 * /gone and records each request's path, Authorization header and Content-Encoding header. The
 * VAPID key pair is a freshly generated P-256 key. Each device gets its own P-256 public point and
 * 16 random auth bytes. Afterwards both requests must carry VAPID authorization and aes128gcm
 * encoding, /phone must stay active and /gone must be switched off.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Configuration;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Web Push to a user's devices: an encrypted, VAPID-signed message per subscription; a device the
/// push service reports gone is switched off. The push service is a listener on this machine.
/// </summary>
public class PushNotificationServiceTests
{
    /// <summary>
    /// This is unpadded base64url, the form Web Push keys are written in.
    /// </summary>
    private static string B64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// This builds an uncompressed EC point: 0x04 followed by X and Y, which is 65 bytes on P-256.
    /// </summary>
    private static string PublicPoint(ECParameters p) => B64Url([0x04, .. p.Q.X!, .. p.Q.Y!]);

    [Fact]
    public async Task SendPushNotificationAsync_delivers_signed_and_encrypted_and_switches_off_a_gone_device()
    {
        // Binding port 0 lets the OS pick a free port. The probe then stops so the HttpListener
        // can claim that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var pushService = new HttpListener();
        pushService.Prefixes.Add($"http://localhost:{port}/");
        pushService.Start();
        var received = new List<(string Path, string? Authorization, string? Encoding)>();
        var serving = Task.Run(async () =>
        {
            // The loop serves exactly two requests, one per subscription, and the task ends after
            // the second.
            for (var i = 0; i < 2; i++)
            {
                var call = await pushService.GetContextAsync();
                received.Add((call.Request.Url!.AbsolutePath, call.Request.Headers["Authorization"], call.Request.Headers["Content-Encoding"]));
                // 410 Gone is the reply that should switch the /gone subscription off.
                call.Response.StatusCode = call.Request.Url.AbsolutePath == "/gone" ? 410 : 201;
                call.Response.Close();
            }
        });

        using var vapid = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Exporting with the private part yields D for the private key and Q for the public point.
        var vapidKeys = vapid.ExportParameters(true);
        var options = Options.Create(new VapidOptions
        {
            Subject = "mailto:ops@norratia.test",
            PublicKey = PublicPoint(vapidKeys),
            PrivateKey = B64Url(vapidKeys.D!),
        });
        var userId = Guid.NewGuid();
        var db = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        using var context = new TenantDbContext(db);
        foreach (var path in new[] { "/phone", "/gone" })
        {
            // Only the device's public point and auth bytes are stored; its private key is dropped
            // when it is disposed.
            using var device = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            context.PushSubscriptions.Add(PushSubscription.Create(userId, $"http://localhost:{port}{path}",
                PublicPoint(device.ExportParameters(false)), B64Url(RandomNumberGenerator.GetBytes(16))));
        }
        await context.SaveChangesAsync();

        var delivered = await new PushNotificationService(context, NullLogger<PushNotificationService>.Instance, options)
            .SendPushNotificationAsync(userId, "Train BN 131 is built", "12 cars for Everett");
        // This waits up to 30 seconds for both requests and throws on timeout.
        await serving.WaitAsync(TimeSpan.FromSeconds(30));

        // The send counts as delivered even though one of the two endpoints answered 410.
        Assert.True(delivered);
        // The "vapid t=" scheme carries the signed token in t.
        Assert.All(received, r => Assert.StartsWith("vapid t=", r.Authorization));
        Assert.All(received, r => Assert.Equal("aes128gcm", r.Encoding));
        var subscriptions = await context.PushSubscriptions.ToListAsync();
        Assert.True(subscriptions.Single(s => s.Endpoint.EndsWith("/phone")).IsActive);
        Assert.False(subscriptions.Single(s => s.Endpoint.EndsWith("/gone")).IsActive);
    }
}
