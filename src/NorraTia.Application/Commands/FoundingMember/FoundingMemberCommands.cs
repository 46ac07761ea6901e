/*
 * Defines the request and result for registering a user of an organization in a founding-member
 * program. The result carries a success flag, an optional badge number, coupon id, join time and
 * error text, plus separate flags for a full program and a repeat registration.
 */
using System;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Commands.FoundingMember;

public class RegisterFoundingMemberCommand : ICommand<RegisterFoundingMemberResult>
{
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
}

public class RegisterFoundingMemberResult
{
    public bool Success { get; set; }
    public int? BadgeNumber { get; set; }
    public string? DiscountCouponId { get; set; }
    public DateTime? JoinedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public bool ProgramFull { get; set; }
    public bool AlreadyRegistered { get; set; }
}
