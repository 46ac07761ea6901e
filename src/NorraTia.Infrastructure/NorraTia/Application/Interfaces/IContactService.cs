using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Manages contacts and flagmen on a railroad layout.
/// Contacts are trigger points where train position events cause actions.
/// Flagmen protect single-track sections by allowing only one train through at a time.
/// </summary>
public interface IContactService
{
    // ── Contacts ────────────────────────────────────────────

    /// <summary>Register a contact on a block at a specific position.</summary>
    ContactDefinition RegisterContact(Guid layoutId, ContactRegistrationRequest request);

    /// <summary>Remove a contact.</summary>
    void UnregisterContact(Guid layoutId, Guid contactId);

    /// <summary>Get a contact definition.</summary>
    ContactDefinition? GetContact(Guid layoutId, Guid contactId);

    /// <summary>Get all contacts on a layout.</summary>
    IReadOnlyList<ContactDefinition> GetContacts(Guid layoutId);

    /// <summary>Get all contacts on a specific block, sorted by position.</summary>
    IReadOnlyList<ContactDefinition> GetContactsForBlock(Guid layoutId, string blockId);

    /// <summary>Get the runtime state of a contact.</summary>
    ContactRuntimeState GetContactState(Guid layoutId, Guid contactId);

    /// <summary>Get runtime states of all contacts on a block.</summary>
    IReadOnlyList<ContactRuntimeState> GetBlockContactStates(Guid layoutId, string blockId);

    /// <summary>Manually activate a contact (for testing or manual control).</summary>
    void ActivateContact(Guid layoutId, Guid contactId, Guid? trainId = null);

    /// <summary>Deactivate a contact.</summary>
    void DeactivateContact(Guid layoutId, Guid contactId);

    /// <summary>Reset a contact to inactive state.</summary>
    void ResetContact(Guid layoutId, Guid contactId);

    /// <summary>Reset all contacts on a layout.</summary>
    void ResetAll(Guid layoutId);

    // ── Flagmen ─────────────────────────────────────────────

    /// <summary>Register a flagman on a layout.</summary>
    FlagmanDefinition RegisterFlagman(Guid layoutId, FlagmanRegistrationRequest request);

    /// <summary>Remove a flagman.</summary>
    void UnregisterFlagman(Guid layoutId, Guid flagmanId);

    /// <summary>Get all flagmen on a layout.</summary>
    IReadOnlyList<FlagmanDefinition> GetFlagmen(Guid layoutId);

    /// <summary>Get the runtime state of a flagman.</summary>
    FlagmanRuntimeState GetFlagmanState(Guid layoutId, Guid flagmanId);

    /// <summary>Check if a block is protected by any active flagman.</summary>
    bool IsBlockFlagmanProtected(Guid layoutId, string blockId);

    /// <summary>Check if a train can enter a flagman-protected section.</summary>
    bool CanTrainEnterFlagmanSection(Guid layoutId, Guid flagmanId, Guid trainId);

    // ── Counters ────────────────────────────────────────────

    /// <summary>Get the current counter value for a counter-type contact.</summary>
    int GetCounterValue(Guid layoutId, Guid contactId);

    /// <summary>Reset a counter to zero.</summary>
    void ResetCounter(Guid layoutId, Guid contactId);

    /// <summary>Set a counter to a specific value.</summary>
    void SetCounter(Guid layoutId, Guid contactId, int value);

    // ── Evaluation ──────────────────────────────────────────

    /// <summary>
    /// Evaluate all contacts on a block against a train's position.
    /// Called when a train enters or exits a block.
    /// Returns all triggered contact results.
    /// </summary>
    IReadOnlyList<ContactTriggerResult> ProcessTrainBlockEntry(
        Guid layoutId, Guid trainId, string blockId, float trainPosition);

    /// <summary>
    /// Evaluate contacts when a train's position crosses contact thresholds
    /// within a block (position updates during transit).
    /// </summary>
    IReadOnlyList<ContactTriggerResult> ProcessTrainMovement(
        Guid layoutId, Guid trainId, string blockId,
        float previousPosition, float currentPosition);

    /// <summary>
    /// Evaluate block-exit contacts when a train leaves a block.
    /// </summary>
    IReadOnlyList<ContactTriggerResult> ProcessTrainBlockExit(
        Guid layoutId, Guid trainId, string blockId);

    /// <summary>
    /// Process all flagman timeouts for a layout.
    /// Called periodically from the simulation tick.
    /// </summary>
    void ProcessTick(Guid layoutId, TimeSpan elapsed);

    // ── Events ──────────────────────────────────────────────

    /// <summary>Subscribe to contact trigger events.</summary>
    IDisposable Subscribe(Guid layoutId, Action<ContactTriggerResult> callback);
}
