// A stand-in for the WebPush package (not served here): only the client PushNotificationService calls,
// handing the encrypted, VAPID-signed send on to Lib.Net.Http.WebPush.
using System.Net;
using Lib.Net.Http.WebPush;
using Lib.Net.Http.WebPush.Authentication;

namespace WebPush;

/// <summary>A browser's push subscription: its endpoint and the two keys it gave.</summary>
public class PushSubscription
{
    public PushSubscription(string endpoint, string p256dh, string auth)
    {
        Endpoint = endpoint;
        P256DH = p256dh;
        Auth = auth;
    }

    public string Endpoint { get; set; }
    public string P256DH { get; set; }
    public string Auth { get; set; }
}

/// <summary>The application server's VAPID identity.</summary>
public class VapidDetails
{
    public VapidDetails(string subject, string publicKey, string privateKey)
    {
        Subject = subject;
        PublicKey = publicKey;
        PrivateKey = privateKey;
    }

    public string Subject { get; set; }
    public string PublicKey { get; set; }
    public string PrivateKey { get; set; }
}

/// <summary>The push service refused a message; StatusCode is its HTTP answer.</summary>
public class WebPushException : Exception
{
    public WebPushException(string message, HttpStatusCode statusCode, Exception? inner = null)
        : base(message, inner)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}

/// <summary>Sends encrypted, VAPID-signed Web Push messages through Lib.Net.Http.WebPush.</summary>
public class WebPushClient
{
    private readonly PushServiceClient _client = new();

    public async Task SendNotificationAsync(PushSubscription subscription, string? payload = null,
        VapidDetails? vapidDetails = null, CancellationToken cancellationToken = default)
    {
        var target = new Lib.Net.Http.WebPush.PushSubscription { Endpoint = subscription.Endpoint };
        target.SetKey(PushEncryptionKeyName.P256DH, subscription.P256DH);
        target.SetKey(PushEncryptionKeyName.Auth, subscription.Auth);

        using var vapid = vapidDetails is null
            ? null
            : new VapidAuthentication(vapidDetails.PublicKey, vapidDetails.PrivateKey) { Subject = vapidDetails.Subject };
        try
        {
            await _client.RequestPushMessageDeliveryAsync(target, new PushMessage(payload ?? string.Empty), vapid, cancellationToken);
        }
        catch (PushServiceClientException ex)
        {
            throw new WebPushException(ex.Message, ex.StatusCode, ex);
        }
    }
}
