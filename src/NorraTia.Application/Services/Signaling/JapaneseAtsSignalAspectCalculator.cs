namespace NorraTia.Application.Services.Signaling;

/// <summary>
/// Japanese (JR, ATS-protected) aspect calculation: 停止 Stop (R), 警戒 Restricted (YY, 25 km/h),
/// 注意 Caution (Y, 45 km/h), 減速 Reduced (YG, 65 km/h), 進行 Proceed (G). Each signal steps one
/// aspect up from the next signal's; a diverging route is held to Caution.
/// </summary>
public class JapaneseAtsSignalAspectCalculator : ISignalAspectCalculator
{
    public string SystemCode => "JR_ATS";

    public SignalCalculationResult Calculate(SignalCalculationContext context)
    {
        if (context.IsSignalHeld)
            return SignalCalculationResult.Stop("停止 — signal held");
        if (context.IsBlockOccupied)
            return SignalCalculationResult.Stop("停止 — block occupied");
        if (!context.IsRouteLocked && !context.IsDistantSignal)
            return SignalCalculationResult.Stop("停止 — no route set", false);
        if (string.IsNullOrEmpty(context.NextSignalAspectCode))
            return SignalCalculationResult.Stop("停止 — no next signal");

        var next = context.NextSignalAspectCode.ToUpperInvariant();
        // Unknown next aspects fall back to Caution, never to a higher aspect.
        var result = next switch
        {
            "R" => Aspect("Y", "注意 Caution", 28, "Next signal at Stop"),
            "YY" or "Y" => Aspect("YG", "減速 Reduced", 40, $"Next signal {next}"),
            "YG" or "G" => Aspect("G", "進行 Proceed", null, $"Next signal {next}"),
            _ => Aspect("Y", "注意 Caution", 28, $"Unknown next aspect '{next}' — fail-safe caution"),
        };
        if (context.IsDivergingRoute && !context.IsDistantSignal && result.AspectCode is "G" or "YG")
            return Aspect("Y", "注意 Caution", 28, $"Diverging route; next signal {next}");
        return result;
    }

    private static SignalCalculationResult Aspect(string code, string name, int? maxSpeedMph, string reason) => new()
    {
        AspectCode = code, AspectName = name, MaxSpeedMph = maxSpeedMph, Reason = reason,
        RuleReference = "JR 運転取扱実施基準 (signal aspects)"
    };
}
