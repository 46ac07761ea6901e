/*
 * Returns a new InstantProcedureStack over the given steps and mode on each call.
 */
namespace NorraTia.Application.Services.Procedures;

public sealed class InstantProcedureStackFactory : IProcedureStackFactory
{
    public IProcedureStack Create(IReadOnlyList<ProcedureStep> steps, ProcedureExecutionMode mode) =>
        new InstantProcedureStack(steps, mode);
}
