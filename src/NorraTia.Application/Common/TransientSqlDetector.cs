using System.Net.Sockets;

namespace NorraTia.Application.Common;

/// <summary>
/// Detects transient (retryable) SQL Server and connection errors from exception chains.
/// Covers SocketException (10054, 10060), SqlException transport errors, and other
/// transient connectivity failures that are safe to retry.
/// </summary>
public static class TransientSqlDetector
{
    /// <summary>
    /// Returns true when the exception or any inner exception indicates a transient
    /// connection/network failure that should be retried.
    /// </summary>
    public static bool IsTransient(Exception? ex)
    {
        // The walk stops at the first SocketException or SqlException it recognises and returns
        // its verdict, so a transient inner error below a non-transient socket error is not
        // reached.
        for (var inner = ex; inner != null; inner = inner.InnerException)
        {
            // SocketException: Windows error 10054 (connection reset) and 10060 (timeout)
            if (inner is SocketException socketEx)
            {
                // Any other socket error code makes the whole chain non-transient, without looking
                // further down.
                return socketEx.SocketErrorCode is
                    SocketError.ConnectionReset or        // 10054
                    SocketError.TimedOut or               // 10060
                    SocketError.ConnectionAborted or      // 10053
                    SocketError.ConnectionRefused or
                    SocketError.HostUnreachable or
                    SocketError.NetworkUnreachable or
                    SocketError.OperationAborted;
            }

            // IOException wrapping a SocketException (SQL Server driver wraps socket errors)
            if (inner is IOException && inner.InnerException is SocketException)
                return true;

            // SqlException reflection — avoids referencing Microsoft.Data.SqlClient directly
            var typeName = inner.GetType().Name;
            var typeNamespace = inner.GetType().Namespace;
            // Type name and namespace are compared as strings so the driver assembly need not be
            // referenced.
            if (typeName == "SqlException" && typeNamespace == "Microsoft.Data.SqlClient")
            {
                var number = inner.GetType().GetProperty("Number")?.GetValue(inner);
                if (number is int n)
                {
                    // A numbered SqlException returns here, so the message fallback below only
                    // runs when Number is absent or not an int.
                    return n
                        is -2      // Timeout
                        or 64      // Connection was actively refused
                        or 233     // Connection closed by remote host (SQL Server process closed connection)
                        or 10053   // Software caused connection abort
                        or 10054   // Connection reset by peer
                        or 10060   // Connection timed out
                        or 10928   // Resource limit reached
                        or 10929
                        or 20     // Transport error: An error occurred on a transport endpoint while receiving data.
                        or 40197   // The service is currently busy
                        or 40501   // The service is currently busy
                        or 40613   // Database unavailable
                        or 49918   // Transport error
                        or 49919
                        or 49920;
                }

                // Fallback: check message for known transport error strings
                if (inner.Message.Contains("transport-level error", StringComparison.OrdinalIgnoreCase)
                    || inner.Message.Contains("Operation timed out", StringComparison.OrdinalIgnoreCase)
                    || inner.Message.Contains("connection was forcibly closed", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        // Reached when no exception in the chain matched, including a null input.
        return false;
    }
}
