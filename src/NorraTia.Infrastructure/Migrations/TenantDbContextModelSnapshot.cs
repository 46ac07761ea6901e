using Microsoft.EntityFrameworkCore.Infrastructure;
using NorraTia.Infrastructure.Data;

#nullable disable

namespace NorraTia.Infrastructure.Migrations;

[DbContext(typeof(TenantDbContext))]
internal partial class TenantDbContextModelSnapshot : ModelSnapshot
{
}
