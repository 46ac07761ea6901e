namespace NorraTia.Application.Services;

/// <summary>Extended metrics including loan reminder stats.</summary>
public class LoanReminderMetrics
{
    /// <summary>Total reminders sent.</summary>
    public int TotalReminders { get; set; }

    /// <summary>Loans due for reminders.</summary>
    public int DueReminders { get; set; }

    /// <summary>Overdue notices sent.</summary>
    public int OverdueNotices { get; set; }

    /// <summary>Errors encountered.</summary>
    public int Errors { get; set; }
}
