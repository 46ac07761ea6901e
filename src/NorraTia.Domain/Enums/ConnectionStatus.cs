namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// Connection status for external data sources.
    /// </summary>
    public enum ConnectionStatus
    {
        /// <summary>
        /// Disconnected is 0, so an unset value reads as Disconnected.
        /// </summary>
        Disconnected = 0,
        Connected = 1,
        Expired = 2,
        Error = 3
    }
}
