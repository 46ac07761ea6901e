using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces
{
    /// <summary>
    /// Virtual-address routing binding — the immutable triple a virtual DCC address (e.g. QS100) maps to for one feed.
    /// <para/>
    /// The <see cref="VirtualAddress"/> is the nav id
    /// of a CONSIST (LocoType=Virtual); <see cref="TrainId"/> is the underlying Train aggregate that holds the rolling stock; <see cref="ConsistId"/> FKs the <c>Virtual_Consists</c>
    /// owner row; <see cref="TrainName"/> is denormalized for log readability; <see cref="LeadDccAddress"/> is an optional explicit bus-lead override.
    /// </summary>
    public sealed record VirtualAddressBinding(int VirtualAddress, Guid TrainId, string ConsistId, string TrainName, int? LeadDccAddress = null);
}
