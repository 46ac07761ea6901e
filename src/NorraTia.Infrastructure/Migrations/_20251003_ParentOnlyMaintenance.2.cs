using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NorraTia.Infrastructure.Data;

#nullable disable

namespace NorraTia.Infrastructure.Migrations
{
    [DbContext(typeof(TenantDbContext))]
    [Migration("20251003144120_20251003_ParentOnlyMaintenance")]
    /// <inheritdoc />
    public partial class _20251003_ParentOnlyMaintenance : Migration
    {
    }
}
