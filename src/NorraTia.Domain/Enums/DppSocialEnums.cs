namespace NorraTia.Domain.Enums;

/// <summary>
/// Direction of communication messages.
/// </summary>
public enum DppMessageDirection
{
    /// <summary>Incoming user message.</summary>
    Inbound = 0,

    /// <summary>Outgoing outreach response or post comment reply.</summary>
    Outbound = 1
}

/// <summary>
/// Classification category of incoming inbox messages.
/// </summary>
public enum DppInboxMessageType
{
    /// <summary>Direct message (DM / InMail).</summary>
    DirectMessage = 0,

    /// <summary>Public comment on a post.</summary>
    Comment = 1,

    /// <summary>Mention in content or direct tag.</summary>
    Mention = 2,

    /// <summary>Public product or business review rating.</summary>
    Review = 3,

    /// <summary>Reply in a direct thread.</summary>
    Reply = 4,

    /// <summary>Identified qualified business lead submission.</summary>
    Lead = 5,
    NewFollower = 6
}

/// <summary>
/// Urgency priority level of inbox items.
/// </summary>
public enum DppInboxPriority
{
    /// <summary>Standard priority.</summary>
    Normal = 0,

    /// <summary>High priority attention request.</summary>
    High = 1,

    /// <summary>Urgent customer service need.</summary>
    Urgent = 2
}

/// <summary>
/// Workflow handling status of a social inbox item.
/// </summary>
public enum DppInboxStatus
{
    /// <summary>Awaiting staff attention or response.</summary>
    Open = 0,

    /// <summary>Staff has marked as resolved or completed response.</summary>
    Resolved = 1,

    /// <summary>Item has been removed from view in active workflow.</summary>
    Archived = 2
}

/// <summary>
/// Sentiment polarity classification string category.
/// </summary>
public enum DppSentiment
{
    /// <summary>Negative opinion or critique.</summary>
    Negative = 0,

    /// <summary>Neutral or factual informational subject.</summary>
    Neutral = 1,

    /// <summary>Positive endorsement or review.</summary>
    Positive = 2
}

/// <summary>
/// Trigger configuration mode of machine learning auto-response parameters.
/// </summary>
public enum DppAutoResponseTrigger
{
    /// <summary>Triggered by keyword match string.</summary>
    Keyword = 0,

    /// <summary>Triggered for first message of new thread.</summary>
    FirstMessage = 1,

    /// <summary>Triggered outside operational business hours.</summary>
    OffHours = 2,

    /// <summary>Triggered by brand mention string.</summary>
    Mention = 3,

    /// <summary>Triggered when thread has idled for X minutes.</summary>
    NoResponse = 4,
    FirstContact = 5,
    NewFollower = 6
}

/// <summary>
/// Conversation handoff workflow state of chatbot interaction sessions.
/// </summary>
public enum DppChatbotStatus
{
    /// <summary>Session is running AI conversation.</summary>
    Active = 0,

    /// <summary>Customer service agent has intercepted conversation.</summary>
    HandedOff = 1,

    /// <summary>Goal (e.g., lead capture form) has been met.</summary>
    Completed = 2,

    /// <summary>User closed chat window without conversion.</summary>
    Abandoned = 3
}

/// <summary>
/// Subject category of a social listening query.
/// </summary>
public enum DppListeningQueryType
{
    /// <summary>Listens for the own brand.</summary>
    Brand = 0,

    /// <summary>Listens for a competitor.</summary>
    Competitor = 1,

    /// <summary>Listens for a keyword.</summary>
    Keyword = 2,

    /// <summary>Listens for a hashtag.</summary>
    Hashtag = 3,

    /// <summary>Listens for industry topics.</summary>
    Industry = 4
}
