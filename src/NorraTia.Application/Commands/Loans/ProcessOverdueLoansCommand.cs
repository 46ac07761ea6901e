/*
 * Declares the command that requests overdue loan processing for one organization and its result:
 * counts, the total fee amount, and the ids of the processed loans.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Loans;

public class ProcessOverdueLoansCommand : ICommand<Result<ProcessOverdueLoansResult>>
{
    public Guid OrganizationId { get; set; }
}

public class ProcessOverdueLoansResult
{
    public int LoansProcessed { get; set; }
    public int FeesGenerated { get; set; }
    public decimal TotalFeesAmount { get; set; }
    public List<string> ProcessedLoanIds { get; set; } = new();
}
