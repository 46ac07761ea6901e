/*
 * Entity Framework Core migration that removes the database-enforced links from maintenance_logs
 * to AspNetUsers through PerformedById and to organizations through OrganizationId, and drops the
 * PerformedById index. Down restores the index and both foreign keys with Restrict delete
 * behaviour.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NorraTia.Infrastructure.Data;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace NorraTia.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TenantDbContext))]
    [Migration("20251003144120_20251003_ParentOnlyMaintenance")]
    public partial class _20251003_ParentOnlyMaintenance : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only the constraint goes; the PerformedById column and its values stay, unchecked
            // against AspNetUsers from now on.
            migrationBuilder.DropForeignKey(
                name: "FK_maintenance_logs_AspNetUsers_PerformedById",
                table: "maintenance_logs");

            migrationBuilder.DropForeignKey(
                name: "FK_maintenance_logs_organizations_OrganizationId",
                table: "maintenance_logs");

            // The index is dropped after the foreign key that covered it; Down creates it again
            // before re-adding that key.
            migrationBuilder.DropIndex(
                name: "IX_maintenance_logs_PerformedById",
                table: "maintenance_logs");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateIndex(
                name: "IX_maintenance_logs_PerformedById",
                table: "maintenance_logs",
                column: "PerformedById");

            // Re-adding fails if any PerformedById value stored while the constraint was gone has
            // no matching AspNetUsers Id.
            migrationBuilder.AddForeignKey(
                name: "FK_maintenance_logs_AspNetUsers_PerformedById",
                table: "maintenance_logs",
                column: "PerformedById",
                principalTable: "AspNetUsers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Restrict blocks deleting an organization still referenced by a log row.
            migrationBuilder.AddForeignKey(
                name: "FK_maintenance_logs_organizations_OrganizationId",
                table: "maintenance_logs",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
