/*
 * Represents a user's saved search: a free-text query plus structured filters held as serialized
 * JSON, notification preferences, an optional target price and the results of the last run. Create
 * turns on email and in-app notifications at Instant frequency, marks the search active and queues
 * a SavedSearchCreatedEvent that carries the entity. Each later method changes one concern and
 * stamps UpdatedAt. RecordExecution and RecordNotification log runs and sent notifications.
 */
using System.Text.Json;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Filter set that is round-tripped through SearchCriteriaJson. Every field is nullable, so an
/// unset filter is written as null in the JSON.
/// </summary>
public class SearchCriteria
{
    public string? Scale { get; set; }
    public string? Manufacturer { get; set; }
    public string? Condition { get; set; }
    public decimal? MinPrice { get; set; }
    public decimal? MaxPrice { get; set; }
    public List<string>? Categories { get; set; }
    public List<string>? Tags { get; set; }
    public string? SellerLocation { get; set; }
    public bool? AcceptsOffers { get; set; }
}

public class SavedSearch : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; } // Required by ITenantEntity
    public Guid UserId { get; set; }
    public string Name { get; private set; } = string.Empty;
    public string? SearchQuery { get; private set; }
    public string? SearchCriteriaJson { get; private set; }
    public bool NotifyByEmail { get; private set; }
    public bool NotifyInApp { get; private set; }
    public NotificationFrequency Frequency { get; private set; }
    public decimal? TargetPrice { get; private set; }
    public bool IsActive { get; private set; }
    public DateTime? LastExecutedAt { get; private set; }
    public int LastMatchCount { get; private set; }
    public DateTime? LastNotifiedAt { get; private set; }

    private SavedSearch() { }

    public static SavedSearch Create(
        Guid organizationId,
        Guid userId,
        string name,
        string? searchQuery = null,
        SearchCriteria? criteria = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Saved search name is required", nameof(name));

        var savedSearch = new SavedSearch
        {
            OrganizationId = organizationId,
            UserId = userId,
            Name = name,
            SearchQuery = searchQuery,
            SearchCriteriaJson = criteria != null ? JsonSerializer.Serialize(criteria) : null,
            NotifyByEmail = true,
            NotifyInApp = true,
            Frequency = NotificationFrequency.Instant,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };

        // The event holds a reference to this instance, not a snapshot, so handlers see the entity
        // as it is when they run.
        savedSearch.AddDomainEvent(new SavedSearchCreatedEvent(savedSearch));
        return savedSearch;
    }

    public void UpdateDetails(string name, string? searchQuery, SearchCriteria? criteria)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Saved search name is required", nameof(name));

        Name = name;
        SearchQuery = searchQuery;
        // A null criteria clears the stored filters instead of keeping them, and the whole JSON is
        // rewritten, not merged.
        SearchCriteriaJson = criteria != null ? JsonSerializer.Serialize(criteria) : null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateNotificationSettings(
        bool notifyByEmail,
        bool notifyInApp,
        NotificationFrequency frequency)
    {
        NotifyByEmail = notifyByEmail;
        NotifyInApp = notifyInApp;
        Frequency = frequency;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetTargetPrice(decimal? targetPrice)
    {
        // Zero is accepted and null clears the target; only negative values are rejected.
        if (targetPrice.HasValue && targetPrice.Value < 0)
            throw new ArgumentException("Target price cannot be negative", nameof(targetPrice));

        TargetPrice = targetPrice;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordExecution(int matchCount)
    {
        // LastExecutedAt and UpdatedAt read the clock separately, so they can differ slightly;
        // matchCount is stored unchecked.
        LastExecutedAt = DateTime.UtcNow;
        LastMatchCount = matchCount;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordNotification()
    {
        LastNotifiedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetActive(bool isActive)
    {
        IsActive = isActive;
        UpdatedAt = DateTime.UtcNow;
    }

    public SearchCriteria? GetSearchCriteria()
    {
        if (string.IsNullOrEmpty(SearchCriteriaJson))
            return null;

        // Uses default serializer options, matching the Serialize calls above, so property names
        // round-trip with the same casing.
        return JsonSerializer.Deserialize<SearchCriteria>(SearchCriteriaJson);
    }
}

public class SavedSearchCreatedEvent : IDomainEvent
{
    public SavedSearch SavedSearch { get; }
    public DateTime OccurredAt { get; }

    public SavedSearchCreatedEvent(SavedSearch savedSearch)
    {
        SavedSearch = savedSearch;
        OccurredAt = DateTime.UtcNow;
    }
}
