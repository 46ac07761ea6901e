namespace NorraTia.App.Services;

/// <summary>Immutable capability snapshot of the local mesh node.</summary>
public sealed record NodeCapabilityView(
    string NodeName,
    string ConfigTier,
    double CpuScore,
    bool IsCalibrated,
    IReadOnlyList<MeshWorkloadCategory> AssignedWorkloads);
