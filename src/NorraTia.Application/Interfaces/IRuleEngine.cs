/*
 * Declares an async evaluator that takes a domain, a tenant id and a context of any type, and
 * returns a rule evaluation result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Application.RuleEngine;

namespace NorraTia.Application.Interfaces
{
    public interface IRuleEngine
    {
        /// <summary>
        /// TContext has no constraint, so any type, value types included, can be passed as the
        /// context.
        /// </summary>
        Task<RuleEvaluationResult> EvaluateAsync<TContext>(
            string domain,
            Guid tenantId,
            TContext context,
            CancellationToken cancellationToken = default);
    }
}
