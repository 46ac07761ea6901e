/*
 * Decision enums numbered from 1, so a default zero value names no decision.
 */
namespace NorraTia.Application.Commands.Economy;

public enum SettlementDisputeDecision
{
    Accept = 1,
    Reject = 2
}

public enum InterchangeRequestDecision
{
    Approve = 1,
    Deny = 2
}
