namespace NorraTia.Domain.Entities;

/// <summary>
/// Tracks total slot capacity and usage for founding members.
/// </summary>
public class FoundingMemberSlot
{
    /// <summary>
    /// Plain settable counters with no checks; nothing here stops SlotsTaken going past TotalSlots.
    /// </summary>
    public Guid Id { get; set; }
    public int TotalSlots { get; set; }
    public int SlotsTaken { get; set; }
    public string Tier { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
