using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Chatbot settings of an organization: where it answers, how it speaks, when it hands off.
/// </summary>
public class DppChatbotConfig : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    public bool IsEnabled { get; private set; }

    /// <summary>
    /// Platforms the chatbot answers on (bit flags, as in DppAutoResponse).
    /// </summary>
    public int Platforms { get; private set; }

    public string? WelcomeMessage { get; private set; }
    public string? OffHoursMessage { get; private set; }
    public bool OffHoursEnabled { get; private set; }
    public string? BusinessContext { get; private set; }
    public string? ResponseTone { get; private set; }

    /// <summary>
    /// Comma-separated keywords that hand the conversation to a person.
    /// </summary>
    public string? HandoffKeywords { get; private set; }

    public int MaxAutoReplies { get; private set; } = 5;
    public int DelaySecondsMin { get; private set; } = 2;
    public int DelaySecondsMax { get; private set; } = 8;

    public TimeOnly? BusinessHoursStart { get; private set; }
    public TimeOnly? BusinessHoursEnd { get; private set; }
    public string BusinessTimezone { get; private set; } = "UTC";

    /// <summary>
    /// Comma-separated days of the week (0 = Sunday … 6 = Saturday).
    /// </summary>
    public string BusinessDays { get; private set; } = "1,2,3,4,5";

    public int TotalConversations { get; private set; }
    public int HandedOffConversations { get; private set; }
    public double? AvgResponseTime { get; private set; }

    public DppChatbotConfig() { }

    public static DppChatbotConfig Create(Guid organizationId) =>
        new() { OrganizationId = organizationId, CreatedAt = DateTime.UtcNow };

    public void SetPlatforms(int platforms) { Platforms = platforms; Touch(); }

    public void SetMessages(string? welcomeMessage, string? offHoursMessage)
    {
        WelcomeMessage = welcomeMessage;
        OffHoursMessage = offHoursMessage;
        Touch();
    }

    public void SetBusinessContext(string businessContext, string responseTone)
    {
        BusinessContext = businessContext;
        ResponseTone = responseTone;
        Touch();
    }

    public void SetHandoffKeywords(string handoffKeywords) { HandoffKeywords = handoffKeywords; Touch(); }

    public void SetLimits(int maxAutoReplies, int delaySecondsMin, int delaySecondsMax)
    {
        MaxAutoReplies = maxAutoReplies;
        DelaySecondsMin = delaySecondsMin;
        DelaySecondsMax = delaySecondsMax;
        Touch();
    }

    public void SetOffHoursEnabled(bool enabled) { OffHoursEnabled = enabled; Touch(); }

    public void SetBusinessHours(TimeOnly start, TimeOnly end, string timezone, string days)
    {
        BusinessHoursStart = start;
        BusinessHoursEnd = end;
        BusinessTimezone = timezone;
        BusinessDays = days;
        Touch();
    }

    public void Enable() { IsEnabled = true; Touch(); }
    public void Disable() { IsEnabled = false; Touch(); }

    public void RecordConversation(bool handedOff)
    {
        TotalConversations++;
        if (handedOff)
            HandedOffConversations++;
        Touch();
    }

    /// <summary>
    /// True when the moment falls on a business day between the business hours, in the business
    /// time zone; always true while no hours are set.
    /// </summary>
    public bool IsWithinBusinessHours(DateTime utcNow)
    {
        if (BusinessHoursStart is not { } start || BusinessHoursEnd is not { } end)
            return true;

        var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcNow, DateTimeKind.Utc),
            TimeZoneInfo.FindSystemTimeZoneById(BusinessTimezone));
        var days = BusinessDays.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return days.Contains(((int)local.DayOfWeek).ToString()) && TimeOnly.FromDateTime(local).IsBetween(start, end);
    }

    private void Touch() => UpdatedAt = DateTime.UtcNow;
}
