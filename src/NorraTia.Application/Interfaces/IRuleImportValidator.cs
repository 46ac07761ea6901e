/*
 * Declares async validation of uploaded JSON text that returns a rule import validation result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Interfaces;

public interface IRuleImportValidator
{
    Task<RuleImportValidationResult> ValidateAsync(string uploadedJson, CancellationToken ct);
}
