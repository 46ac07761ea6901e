namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// Lifecycle status of an operating session.
    /// </summary>
    public enum OperatingSessionStatus
    {
        /// <summary>
        /// Created is 0, the default for an unset session.
        /// </summary>
        Created = 0,
        Active = 1,
        Paused = 2,
        Completed = 3,
        Cancelled = 4,
        Ready = 5,
        Running = 6,
        Setup = 7
    }
}
