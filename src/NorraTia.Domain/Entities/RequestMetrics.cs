using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Request metrics for observability and HealthMonitor integration
    /// Stores aggregated HTTP request metrics for error rate and latency monitoring
    /// </summary>
    public class RequestMetrics : BaseEntity
    {
        /// <summary>
        /// Timestamp when the request was recorded
        /// </summary>
        public DateTime Timestamp { get; private set; }

        /// <summary>
        /// HTTP request path (normalized, without query parameters)
        /// </summary>
        public string Path { get; private set; } = string.Empty;

        /// <summary>
        /// HTTP method (GET, POST, PATCH, DELETE, etc.)
        /// </summary>
        public string Method { get; private set; } = string.Empty;

        /// <summary>
        /// HTTP response status code
        /// </summary>
        public int StatusCode { get; private set; }

        /// <summary>
        /// Request execution duration in milliseconds
        /// </summary>
        public long DurationMs { get; private set; }

        /// <summary>
        /// User ID who made the request (optional)
        /// </summary>
        public string? UserId { get; private set; }

        /// <summary>
        /// Organization ID for the request (optional)
        /// </summary>
        public Guid? OrganizationId { get; private set; }

        /// <summary>
        /// User agent string (optional)
        /// </summary>
        public string? UserAgent { get; private set; }

        /// <summary>
        /// IP address of the client (optional)
        /// </summary>
        public string? IpAddress { get; private set; }

        // EF Core constructor
        private RequestMetrics() { }

        /// <summary>
        /// Create a new RequestMetrics entity
        /// </summary>
        public static RequestMetrics Create(
            string path,
            string method,
            int statusCode,
            long durationMs,
            string? userId = null,
            Guid? organizationId = null,
            string? userAgent = null,
            string? ipAddress = null)
        {
            // Path and method are required because metrics are grouped by them. A zero or negative
            // status code is not checked.
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Path cannot be empty", nameof(path));
            if (string.IsNullOrWhiteSpace(method))
                throw new ArgumentException("Method cannot be empty", nameof(method));
            // A negative duration is rejected because it would distort latency figures.
            if (durationMs < 0)
                throw new ArgumentException("Duration cannot be negative", nameof(durationMs));

            return new RequestMetrics
            {
                Id = Guid.NewGuid(),
                Timestamp = DateTime.UtcNow,
                Path = TruncatePath(path),
                Method = method.ToUpperInvariant(),
                StatusCode = statusCode,
                DurationMs = durationMs,
                UserId = userId,
                OrganizationId = organizationId,
                UserAgent = TruncateString(userAgent, 500),
                IpAddress = TruncateString(ipAddress, 45),
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Truncate path for storage (remove query string)
        /// </summary>
        private static string TruncatePath(string path)
        {
            // Only text before the first '?' is kept, so "/api/x?id=5" is stored as "/api/x".
            var pathOnly = path.Split('?')[0];
            // The "/" fallback applies only when the value is null or empty. For example, "?a=1"
            // yields an empty string, which is returned unchanged.
            return TruncateString(pathOnly, 500) ?? "/";
        }

        /// <summary>
        /// Truncate string to max length
        /// </summary>
        private static string? TruncateString(string? value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            // This truncates by UTF-16 code units, so a cut may split a surrogate pair.
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
    }
}
