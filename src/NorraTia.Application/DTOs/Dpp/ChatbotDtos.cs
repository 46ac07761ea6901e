namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// Chatbot settings to store; business hours change only when both ends are given.
/// </summary>
public class ChatbotConfigUpdate
{
    public int Platforms { get; set; }
    public string? WelcomeMessage { get; set; }
    public string? OffHoursMessage { get; set; }
    public string? BusinessContext { get; set; }
    public string? ResponseTone { get; set; }
    public string? HandoffKeywords { get; set; }
    public int MaxAutoReplies { get; set; }
    public int DelaySecondsMin { get; set; }
    public int DelaySecondsMax { get; set; }
    public bool OffHoursEnabled { get; set; }
    public TimeOnly? BusinessHoursStart { get; set; }
    public TimeOnly? BusinessHoursEnd { get; set; }
    public string? BusinessTimezone { get; set; }
    public string? BusinessDays { get; set; }
}

/// <summary>
/// What the chatbot does with one inbound message: reply, or hand off to a person.
/// </summary>
public class ChatbotResponse
{
    public bool ShouldRespond { get; set; }
    public string? ResponseContent { get; set; }
    public bool ShouldHandOff { get; set; }
    public string? HandoffReason { get; set; }
    public int TokensUsed { get; set; }
    public decimal EstimatedCost { get; set; }
    public int DelaySeconds { get; set; }
}

/// <summary>
/// Chatbot conversation figures since a given date.
/// </summary>
public class ChatbotStats
{
    public int TotalConversations { get; set; }
    public int ActiveConversations { get; set; }
    public int CompletedConversations { get; set; }
    public int HandedOffConversations { get; set; }
    public decimal HandoffRate { get; set; }
    public int TotalMessages { get; set; }
    public double AvgResponseTimeSeconds { get; set; }
    public decimal AvgSatisfactionScore { get; set; }
    public int TotalTokensUsed { get; set; }
    public decimal TotalCost { get; set; }
}
