using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Account;

/// <summary>
/// Read-only status check used by the UI to decide whether to render
/// the "Your account is scheduled for deletion" banner.
/// </summary>
public class GetAccountDeletionStatusQuery : IQuery<GetAccountDeletionStatusResult>
{
}
