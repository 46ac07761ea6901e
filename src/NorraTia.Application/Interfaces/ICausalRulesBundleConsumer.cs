using NorraTia.Application.Services.RailCommand.Rspkg;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Contract for loading a CausalRuleBundle from disk (typically from an .rspkg).
/// Lives in Application.Interfaces so servers that don't host RuleEngine can
/// still consume the result without a hard assembly reference.
///
/// v1 mechanism is file-copy: the caller (BR/CTC/OperationsStudio/RailCommand
/// API) materializes the archive to disk and hands the path in. The impl
/// reads rule-bundles/causal.ruleBundle.json and returns a typed bundle.
///
/// v2 will add a package-native impl that reads blob re-hydration into a
/// temp dir behind this same interface — callers don't change.
/// </summary>
public interface ICausalRulesBundleConsumer
{
    /// <summary>
    /// Load the causal rule bundle from an extracted package directory.
    /// Throws FileNotFoundException if the archive is missing the expected
    /// entry, JsonException if the file is not valid JSON.
    /// </summary>
    Task<CausalRuleBundle> LoadAsync(string rspkgRootPath, CancellationToken ct = default);
}
