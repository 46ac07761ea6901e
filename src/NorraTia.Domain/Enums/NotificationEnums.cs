using System;

namespace NorraTia.Domain.Enums;

/// <summary>
/// A superset of Entities.NotificationCategory: the first seven members match by name and value,
/// and the rest extend it.
/// </summary>
public enum NotificationCategory
{
    System,
    Social,
    Marketplace,
    Inventory,
    Club,
    Security,
    General,
    /// <summary>
    /// Members from Chat onward are absent from the entity copy.
    /// </summary>
    Chat,
    Channel,
    Telegram,
    Feed,
    Waybill,
    Invoices,
    Billing,
    CustomKind,
    Info,
    Moderation
}

/// <summary>
/// The first eighteen members match Entities.NotificationType by name and value.
/// </summary>
public enum NotificationType
{
    System,
    Social,
    Message,
    Comment,
    Like,
    Follow,
    Mention,
    MarketplaceSale,
    MarketplaceOffer,
    MarketplacePurchase,
    InventoryUpdate,
    ClubInvite,
    ClubEvent,
    SecurityAlert,
    Announcement,
    Reminder,
    Achievement,
    TransferRequest,
    /// <summary>
    /// Members from here on exist only in this copy.
    /// </summary>
    IndividualSequenceAssigned,
    IndividualSequenceRenewalWarning,
    InvoicesInvoiceIssued,
    InvoicesRemittanceDue,
    InvoicesRemittanceOverdue,
    InvoicesRefundIssued,
    InvoicesDisputeWon,
    InvoicesDisputeLost,
    InvoicesDisputeEscalated,
    InvoicesMonthlyStatement,
    InvoicesYearEndPack,
    InvoicesInterlineAlert,
    InvoicesPaymentReminder,
    InvoicesPaymentFailed,
    InvoicesPaymentReceived,
    InvoicesThirdPartyPaymentReminder,
    InvoicesAccountRenewed,
    InvoicesAccountCancelled,
    InvoicesAccountDowngraded,
    InvoicesAccountPastDue,
    InvoicesOnboardingReminder,
    InvoicesDemurrageEscalating,
    InvoicesReprintAvailable,
    InvoicesInvoiceGroupCreated,
    InvoicesSettlementReceived,
    InvoicesReconciliationConflict,
    InvoicesInvoiceOverdue,
    InvoicesPaymentScheduleUpdated,
    InvoicesThirdPartyReminder,
    InvoicesReconciliationComplete,
    BulletinEmergency,
    BulletinMaintenance,
    BulletinGeneral,
    SharedObjectUpdate,
    Info,
    TransferResponse
}

/// <summary>
/// Critical ranks above Urgent.
/// </summary>
public enum NotificationPriority
{
    Low,
    Normal,
    High,
    Urgent,
    /// <summary>
    /// Highest priority; an integer comparison ranks it above Urgent.
    /// </summary>
    Critical,
    Medium
}

/// <summary>
/// Same members as the entity copy.
/// </summary>
public enum NotificationFrequency
{
    Instant,
    Hourly,
    Daily,
    Weekly,
    /// <summary>
    /// Never means suppression.
    /// </summary>
    Never
}

/// <summary>
/// Bit flags for notification delivery channels.
/// </summary>
[Flags]
public enum NotificationChannels
{
    /// <summary>No channels.</summary>
    None = 0,
    /// <summary>Native in-app notification panel.</summary>
    InApp = 1,
    /// <summary>Browser push notification (FCM).</summary>
    Push = 2,
    /// <summary>Email via SMTP/Resend/SendGrid provider.</summary>
    Email = 4,
    /// <summary>SMS text message.</summary>
    Sms = 8,
    /// <summary>Native Telegram DM or group message.</summary>
    Telegram = 16,
    /// <summary>Slack/Matrix/other collaboration.</summary>
    Slack = 32,
    /// <summary>Twilio SMS delivery path.</summary>
    Twilio = 64,
    /// <summary>Active web connection via SignalR.</summary>
    ActiveWeb = 128,
    /// <summary>Passive web connection, cookie-backed.</summary>
    PassiveWeb = 2048,
    /// <summary>Webhook push to external URL.</summary>
    Webhook = 256,
    /// <summary>MirandaPanel SMS gateway.</summary>
    MirandaPanelSms = 512,
    /// <summary>MirandaPanel RCS gateway.</summary>
    MirandaPanelRcs = 1024,
    /// <summary>MirandaPanel Email gateway.</summary>
    MirandaPanelEmail = 4096,
    /// <summary>Email when MirandaPanel operates in Test Mode.</summary>
    MirandaPanelEmailTest = 8192,
    /// <summary>Digest rollup delivery option.</summary>
    Digest = 16384,
    /// <summary>All channels.</summary>
    All = InApp | Push | Email | Sms | Telegram | Slack | Twilio | ActiveWeb | PassiveWeb | Webhook | MirandaPanelSms | MirandaPanelRcs | MirandaPanelEmail | MirandaPanelEmailTest | Digest
}
