namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// Defines the policy for how member layouts can join an interchange.
    /// </summary>
    public enum InterchangeAccessPolicy
    {
        /// <summary>
        /// Starts at 1, so 0 is not a named policy.
        /// </summary>
        Open = 1,
        ApprovalRequired = 2
    }
}
