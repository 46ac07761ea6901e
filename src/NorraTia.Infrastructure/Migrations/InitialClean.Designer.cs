using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NorraTia.Infrastructure.Data;

#nullable disable

namespace NorraTia.Infrastructure.Migrations
{
    [DbContext(typeof(TenantDbContext))]
    [Migration("20251001005736_InitialClean")]
    public partial class InitialClean
    {
    }
}
