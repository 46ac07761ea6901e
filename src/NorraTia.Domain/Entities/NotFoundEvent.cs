/*
 * Records one HTTP request's path, query, method, referer, user agent, user and organization as a
 * record that cannot be changed after creation. Capture is the only way to build it from outside:
 * it assigns a new Id, gives OccurredAt and CreatedAt the same UTC time, caps the user agent
 * length, and stores only a masked form of the client address from AnonymizeIp.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace NorraTia.Domain.Entities;

public class NotFoundEvent
{
    public Guid Id { get; private set; }
    public string RequestPath { get; private set; } = string.Empty;
    public string? QueryString { get; private set; }
    public string HttpMethod { get; private set; } = "GET";
    public Guid? OrganizationId { get; private set; }
    public string? UserId { get; private set; }
    public string? Referer { get; private set; }
    public string? UserAgent { get; private set; }
    public string? RemoteIpAnonymized { get; private set; }
    public DateTime OccurredAt { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public string CreatedBy { get; private set; }
    public DateTime? UpdatedAt { get; private set; }
    public string UpdatedBy { get; private set; }

    private NotFoundEvent() { } // For EF Core

    public static NotFoundEvent Capture(
        string requestPath,
        string? queryString,
        string httpMethod,
        string? referer,
        string? userAgent,
        IPAddress? remoteIp,
        string? userId,
        Guid? organizationId)
    {
        // A single timestamp is read once so that OccurredAt and CreatedAt are exactly equal.
        var utcNow = DateTime.UtcNow;
        var anonymizedIp = AnonymizeIp(remoteIp);

        // A user agent longer than 512 characters is cut to its first 512; a null user agent stays
        // null.
        return new NotFoundEvent
        {
            Id = Guid.NewGuid(),
            RequestPath = requestPath,
            QueryString = queryString,
            HttpMethod = httpMethod,
            Referer = referer,
            UserAgent = userAgent?.Length > 512 ? userAgent.Substring(0, 512) : userAgent,
            RemoteIpAnonymized = anonymizedIp,
            UserId = userId,
            OrganizationId = organizationId,
            OccurredAt = utcNow,
            CreatedAt = utcNow
        };
    }

    public static string? AnonymizeIp(IPAddress? remoteIp)
    {
        if (remoteIp == null) return null;

        if (remoteIp.IsIPv4MappedToIPv6)
        {
            remoteIp = remoteIp.MapToIPv4();
        }

        if (remoteIp.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = remoteIp.GetAddressBytes();
            bytes[3] = 0;
            return new IPAddress(bytes).ToString();
        }
        else if (remoteIp.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var bytes = remoteIp.GetAddressBytes();
            // Only the first 6 bytes (48 bits) are kept, so 2001:db8:85a3:8d3:1319:8a2e:370:7348
            // becomes 2001:db8:85a3::.
            for (int i = 6; i < 16; i++)
            {
                bytes[i] = 0;
            }
            return new IPAddress(bytes).ToString();
        }

        // Address families other than IPv4 and IPv6 yield null, the same result as a missing
        // address.
        return null;
    }
}
