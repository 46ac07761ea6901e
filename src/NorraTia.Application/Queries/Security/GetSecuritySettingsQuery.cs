/*
 * Request for the security settings; it carries no id or filter.
 */
using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Security;

public class GetSecuritySettingsQuery : IQuery<SecuritySettingsDto>;
