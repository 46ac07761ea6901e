namespace NorraTia.Domain.Enums;

/// <summary>
/// Lifecycle status of a museum claim request.
/// </summary>
public enum MuseumClaimStatus
{
    /// <summary>
    /// Claim has been submitted and is awaiting review by an admin or the verification pipeline.
    /// </summary>
    Pending = 0,

    /// <summary>
    /// Claim has been approved. The registry entry is now linked to the organization.
    /// </summary>
    Approved = 1,

    /// <summary>
    /// Claim has been rejected. The organization may resubmit with stronger evidence.
    /// </summary>
    Rejected = 2
}
