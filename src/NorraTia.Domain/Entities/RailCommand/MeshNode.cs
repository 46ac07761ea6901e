/*
 * Records one machine taking part in a mesh session: its identity, benchmark scores, memory,
 * latency, platform and role. It also carries flags for hardware, clock-master status and trust.
 * Create checks the machine id and the two scores, and the remaining methods each change one
 * aspect. All of them except Heartbeat stamp UpdatedAt; Heartbeat only records the time of the
 * latest contact.
 */
using System;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class MeshNode : BaseEntity
{
    public Guid SessionId { get; private set; }
    public string MachineId { get; private set; } = string.Empty;
    public string DisplayName { get; private set; } = string.Empty;
    public MeshNodeRole Role { get; private set; }
    public int CpuScore { get; private set; }
    public int GpuScore { get; private set; }
    public int MemoryMb { get; private set; }
    public float? NetworkLatencyMs { get; private set; }
    public bool HasHardware { get; private set; }
    public bool IsClockMaster { get; private set; }
    public bool IsTrusted { get; private set; }
    public string? Platform { get; private set; }
    public DateTime? LastHeartbeatUtc { get; private set; }
    /// <summary>
    /// This is not an argument to Create; it has a public setter and stays Guid.Empty until a
    /// caller assigns it.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public string? LayoutNodePublicId { get; private set; }
    public bool IsEntryPoint { get; private set; }
    public bool IsReceiver { get; private set; }

    private MeshNode() { }

    public static MeshNode Create(
        Guid sessionId,
        string machineId,
        string displayName,
        int cpuScore,
        int gpuScore,
        int memoryMb,
        bool hasHardware)
    {
        // Only the machine id and the two scores are checked here; the display name and memory are
        // stored as given.
        if (string.IsNullOrWhiteSpace(machineId))
            throw new ArgumentException("Machine ID is required", nameof(machineId));

        if (cpuScore < 0)
            throw new ArgumentException("CPU score must be non-negative", nameof(cpuScore));

        if (gpuScore < 0)
            throw new ArgumentException("GPU score must be non-negative", nameof(gpuScore));

        return new MeshNode
        {
            SessionId = sessionId,
            MachineId = machineId,
            DisplayName = displayName,
            CpuScore = cpuScore,
            GpuScore = gpuScore,
            MemoryMb = memoryMb,
            HasHardware = hasHardware,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Sets the flag on this node alone and does not clear it on any other node; calling it twice
    /// leaves the same state.
    /// </summary>
    public void PromoteToClockMaster()
    {
        IsClockMaster = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void DemoteFromClockMaster()
    {
        IsClockMaster = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetTrusted(bool trusted)
    {
        IsTrusted = trusted;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Overwrites all four values together, and a null latency clears any earlier reading.
    /// </summary>
    public void UpdateBenchmark(int cpuScore, int gpuScore, int memoryMb, float? networkLatencyMs)
    {
        CpuScore = cpuScore;
        GpuScore = gpuScore;
        MemoryMb = memoryMb;
        NetworkLatencyMs = networkLatencyMs;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Leaves UpdatedAt untouched, so heartbeats do not move the edit timestamp.
    /// </summary>
    public void Heartbeat()
    {
        LastHeartbeatUtc = DateTime.UtcNow;
    }

    public void SetPlatform(string? platform)
    {
        Platform = platform;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetRole(MeshNodeRole role)
    {
        Role = role;
        UpdatedAt = DateTime.UtcNow;
    }
}
