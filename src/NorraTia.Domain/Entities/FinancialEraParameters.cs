using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Per-era financial reference values: the operating-ratio bands a railroad is judged by and the
/// base costs (micro-cents) of crews, fuel and maintenance. One row per era.
/// </summary>
public class FinancialEraParameters : BaseEntity
{
    public RailroadEra Era { get; private set; }
    public decimal OperatingRatioBandGood { get; private set; }
    public decimal OperatingRatioBandTypical { get; private set; }
    public decimal OperatingRatioBandPoor { get; private set; }
    public long DailyCrewWageMicroCents { get; private set; }
    public long FuelCostMicroCentsPerMile { get; private set; }
    public long BaseMaintenanceCostMicroCentsPerUnit { get; private set; }
    public string? Description { get; private set; }

    private FinancialEraParameters() { } // EF Core
}
