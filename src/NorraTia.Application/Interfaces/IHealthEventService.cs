/*
 * Records health events, either whole or built from a message, severity and optional category and
 * details, reads back recent ones overall or per category, and clears old ones.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Interfaces
{
    public interface IHealthEventService
    {
        Task RecordEventAsync(HealthEvent healthEvent);
        Task RecordEventAsync(string message, HealthEventSeverity severity, string? category = null, string? details = null);
        Task<IReadOnlyList<HealthEvent>> GetRecentEventsAsync(int count = 10);
        Task<IReadOnlyList<HealthEvent>> GetEventsByCategoryAsync(string category, int count = 10);
        Task ClearOldEventsAsync(int olderThanDays = 7);
    }
}
