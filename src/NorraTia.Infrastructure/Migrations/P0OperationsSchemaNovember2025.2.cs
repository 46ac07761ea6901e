using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorraTia.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class P0OperationsSchemaNovember2025 : Migration
    {
    }
}
