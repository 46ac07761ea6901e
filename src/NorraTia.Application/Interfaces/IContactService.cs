
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for managing trackwork contact points and flagman zones at runtime.
/// Handles contact activation/deactivation based on train position and movement,
/// counter management for N-count switches, and flagman zone enforcement.
/// </summary>
public interface IContactService
{
    // ─── Contact Management ──────────────────────────────────────────────

    /// <summary>
    /// Registers a contact definition with the service for a given layout.
    /// </summary>
    /// <param name="layoutId">Layout identifier this contact belongs to.</param>
    /// <param name="request">Contact registration parameters.</param>
    /// <returns>The registered contact definition (with any server-assigned ID).</returns>
    /// <exception cref="ArgumentNullException"><paramref name="request"/> is null.</exception>
    /// <exception cref="ArgumentException">Contact position is outside block bounds.</exception>
    ContactDefinition RegisterContact(Guid layoutId, ContactRegistrationRequest request);

    /// <summary>
    /// Unregisters a contact from the given layout.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <param name="contactId">Contact to remove.</param>
    void UnregisterContact(Guid layoutId, Guid contactId);

    /// <summary>
    /// Gets a contact by its ID within a layout.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <param name="contactId">Contact identifier.</param>
    /// <returns>The contact definition.</returns>
    /// <exception cref="KeyNotFoundException">Contact not found.</exception>
    ContactDefinition GetContact(Guid layoutId, Guid contactId);

    /// <summary>
    /// Gets all registered contacts for a layout.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <returns>Read-only list of contact definitions.</returns>
    IReadOnlyList<ContactDefinition> GetContacts(Guid layoutId);

    /// <summary>
    /// Gets all contacts located in a specific block.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <param name="blockId">Block identifier.</param>
    /// <returns>Contacts within the specified block.</returns>
    IReadOnlyList<ContactDefinition> GetContactsForBlock(Guid layoutId, string blockId);

    /// <summary>
    /// Gets the current runtime state of a contact.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <param name="contactId">Contact identifier.</param>
    /// <returns>The contact's current runtime state.</returns>
    /// <exception cref="KeyNotFoundException">Contact not found.</exception>
    ContactRuntimeState GetContactState(Guid layoutId, Guid contactId);

    /// <summary>
    /// Gets runtime states for all contacts in a block.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <param name="blockId">Block identifier.</param>
    /// <returns>Read-only list of contact runtime states.</returns>
    IReadOnlyList<ContactRuntimeState> GetBlockContactStates(Guid layoutId, string blockId);

    // ─── Contact State Operations ────────────────────────────────────────

    /// <summary>
    /// Manually activates a contact, bypassing normal position-based logic.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <param name="contactId">Contact identifier.</param>
    /// <param name="trainId">Optional train that triggered the activation.</param>
    void ActivateContact(Guid layoutId, Guid contactId, Guid? trainId = null);

    /// <summary>
    /// Manually deactivates a contact.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <param name="contactId">Contact identifier.</param>
    void DeactivateContact(Guid layoutId, Guid contactId);

    /// <summary>
    /// Resets a contact to its inactive state and clears all trigger counts.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <param name="contactId">Contact identifier.</param>
    void ResetContact(Guid layoutId, Guid contactId);

    /// <summary>
    /// Resets all contacts in a layout to their inactive state.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    void ResetAll(Guid layoutId);

    // ─── Flagman Zone Management ─────────────────────────────────────────

    /// <summary>
    /// Registers a flagman zone for a given layout.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <param name="request">Flagman registration parameters.</param>
    /// <returns>The registered flagman definition.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="request"/> is null.</exception>
    FlagmanDefinition RegisterFlagman(Guid layoutId, FlagmanRegistrationRequest request);

    /// <summary>
    /// Unregisters a flagman from the given layout.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <param name="flagmanId">Flagman to remove.</param>
    void UnregisterFlagman(Guid layoutId, Guid flagmanId);

    /// <summary>
    /// Gets all registered flagmen for a layout.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <returns>Read-only list of flagman definitions.</returns>
    IReadOnlyList<FlagmanDefinition> GetFlagmen(Guid layoutId);

    /// <summary>
    /// Gets the current runtime state of a flagman.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <param name="flagmanId">Flagman identifier.</param>
    /// <returns>The flagman's current runtime state.</returns>
    /// <exception cref="KeyNotFoundException">Flagman not found.</exception>
    FlagmanRuntimeState GetFlagmanState(Guid layoutId, Guid flagmanId);

    /// <summary>
    /// Checks whether a given block is currently protected by an active flagman zone.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <param name="blockId">Block identifier.</param>
    /// <returns><see langword="true"/> if the block is flagman-protected; otherwise <see langword="false"/>.</returns>
    bool IsBlockFlagmanProtected(Guid layoutId, string blockId);

    /// <summary>
    /// Checks whether a train is permitted to enter a flagman zone's protected area.
    /// Only the train that activated the flagman zone may enter.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <param name="flagmanId">Flagman zone identifier.</param>
    /// <param name="trainId">Train requesting entry.</param>
    /// <returns><see langword="true"/> if the train is the owner of the active flagman zone.</returns>
    bool CanTrainEnterFlagmanSection(Guid layoutId, Guid flagmanId, Guid trainId);

    // ─── Counter Management ──────────────────────────────────────────────

    /// <summary>
    /// Gets the current counter value for a specific contact.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <param name="contactId">Contact identifier.</param>
    /// <returns>Current counter value.</returns>
    int GetCounterValue(Guid layoutId, Guid contactId);

    /// <summary>
    /// Resets the counter for a specific contact back to zero.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <param name="contactId">Contact identifier.</param>
    void ResetCounter(Guid layoutId, Guid contactId);

    /// <summary>
    /// Sets the counter value for a specific contact.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <param name="contactId">Contact identifier.</param>
    /// <param name="value">The new counter value.</param>
    void SetCounter(Guid layoutId, Guid contactId, int value);

    // ─── Train-Driven Trigger Processing ─────────────────────────────────

    /// <summary>
    /// Processes a train entering a block, evaluating entry contacts in the block
    /// against the train's movement direction.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <param name="trainId">Train identifier.</param>
    /// <param name="blockId">Block the train is entering.</param>
    /// <param name="trainPosition">Train position along the track.</param>
    /// <returns>List of trigger results for contacts that fired.</returns>
    IReadOnlyList<ContactTriggerResult> ProcessTrainBlockEntry(
        Guid layoutId, Guid trainId, string blockId, float trainPosition);

    /// <summary>
    /// Processes a train's movement within a block, evaluating contacts against
    /// the train's current position and direction of travel.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <param name="trainId">Train identifier.</param>
    /// <param name="blockId">Block containing the train.</param>
    /// <param name="previousPosition">Previous train position.</param>
    /// <param name="currentPosition">Current train position.</param>
    /// <returns>List of trigger results for contacts that fired.</returns>
    IReadOnlyList<ContactTriggerResult> ProcessTrainMovement(
        Guid layoutId, Guid trainId, string blockId, float previousPosition, float currentPosition);

    /// <summary>
    /// Processes a train exiting a block, evaluating exit-direction contacts.
    /// Also checks if any flagman zones owned by this train should be cleared.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <param name="trainId">Train identifier.</param>
    /// <param name="blockId">Block the train is exiting.</param>
    /// <returns>List of trigger results for contacts that fired.</returns>
    IReadOnlyList<ContactTriggerResult> ProcessTrainBlockExit(
        Guid layoutId, Guid trainId, string blockId);

    // ─── Tick-Based Update ───────────────────────────────────────────────

    /// <summary>
    /// Processes a simulation tick, auto-deactivating expired contacts and
    /// updating flagman zone timeouts.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <param name="elapsed">Elapsed time since last tick.</param>
    void ProcessTick(Guid layoutId, TimeSpan elapsed);

    // ─── Event Subscription ──────────────────────────────────────────────

    /// <summary>
    /// Subscribes to contact trigger events for a layout.
    /// </summary>
    /// <param name="layoutId">Layout identifier.</param>
    /// <param name="callback">Action to invoke when a contact trigger fires.</param>
    /// <returns>An <see cref="IDisposable"/> subscription token; disposing it unsubscribes the callback.</returns>
    IDisposable Subscribe(Guid layoutId, Action<ContactTriggerResult> callback);
}
