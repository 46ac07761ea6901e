/*
 * Rolls the schema back one step: Down removes the AspNetUsers-to-Organizations foreign key and
 * drops three tables. It then drops the added columns from Organizations, OrganizationMemberships
 * and Layouts. Last, it makes AspNetUsers.OrganizationId required again and recreates the key with
 * Restrict delete behavior. EF Core tooling runs Down when the database is reverted to the
 * migration before this one. The order matters because the key has to be gone while its column is
 * altered and back in place afterwards.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorraTia.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class P0OperationsSchemaNovember2025 : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint is dropped first because SQL Server, which the uniqueidentifier type
            // points to, rejects altering a column that a constraint depends on. The column is
            // altered at the end of this method, and the constraint is re-added only after that.
            migrationBuilder.DropForeignKey(
                name: "FK_AspNetUsers_Organizations_OrganizationId",
                table: "AspNetUsers");

            // Dropping a table discards its rows, so a rollback loses whatever these three tables
            // held. The foreign key on AspNetUsers does not involve these tables, so their order
            // among themselves is not tied to it.
            migrationBuilder.DropTable(
                name: "LayoutIndustries");

            migrationBuilder.DropTable(
                name: "OperatorCertifications");

            migrationBuilder.DropTable(
                name: "UserOperationsProfiles");

            // The Organizations columns are removed one statement at a time, and their values are
            // lost. No later step in this method reads them, so the order among them carries no
            // constraint.
            migrationBuilder.DropColumn(
                name: "ClubMemberCount",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "CurrentMonthSessions",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "HasOperationsModule",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "HomeOrganizationUserId",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "IsHomeOrganization",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "IsOperationsClub",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "MaxOperationsSessions",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "OperationsSettings",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "OperationsStartDate",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "OperationsTier",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "ParticipatesInCompetitions",
                table: "Organizations");

            // These membership columns are dropped independently of the Organizations changes
            // above. Any stored department, title, notes or end details are discarded.
            migrationBuilder.DropColumn(
                name: "Department",
                table: "OrganizationMemberships");

            migrationBuilder.DropColumn(
                name: "EndReason",
                table: "OrganizationMemberships");

            migrationBuilder.DropColumn(
                name: "EndedAt",
                table: "OrganizationMemberships");

            migrationBuilder.DropColumn(
                name: "Notes",
                table: "OrganizationMemberships");

            migrationBuilder.DropColumn(
                name: "Title",
                table: "OrganizationMemberships");

            // The Layouts columns follow the same pattern: each is dropped on its own, and its
            // data goes with it. Nothing later in Down depends on them.
            migrationBuilder.DropColumn(
                name: "AllowRemoteControl",
                table: "Layouts");

            migrationBuilder.DropColumn(
                name: "AllowVirtualOperations",
                table: "Layouts");

            migrationBuilder.DropColumn(
                name: "AverageSessionRating",
                table: "Layouts");

            migrationBuilder.DropColumn(
                name: "ComplexityLevel",
                table: "Layouts");

            migrationBuilder.DropColumn(
                name: "GeographicRegion",
                table: "Layouts");

            migrationBuilder.DropColumn(
                name: "HasCameras",
                table: "Layouts");

            migrationBuilder.DropColumn(
                name: "HasDCC",
                table: "Layouts");

            migrationBuilder.DropColumn(
                name: "HasJMRI",
                table: "Layouts");

            migrationBuilder.DropColumn(
                name: "HasRFIDReaders",
                table: "Layouts");

            migrationBuilder.DropColumn(
                name: "HasSignalSystem",
                table: "Layouts");

            migrationBuilder.DropColumn(
                name: "LastSessionDate",
                table: "Layouts");

            migrationBuilder.DropColumn(
                name: "LayoutType",
                table: "Layouts");

            migrationBuilder.DropColumn(
                name: "MaxOperators",
                table: "Layouts");

            migrationBuilder.DropColumn(
                name: "MaxTrains",
                table: "Layouts");

            migrationBuilder.DropColumn(
                name: "PrimaryEra",
                table: "Layouts");

            migrationBuilder.DropColumn(
                name: "PrototypeRailroad",
                table: "Layouts");

            migrationBuilder.DropColumn(
                name: "SessionDuration",
                table: "Layouts");

            migrationBuilder.DropColumn(
                name: "StreamUrl",
                table: "Layouts");

            migrationBuilder.DropColumn(
                name: "StreamingEnabled",
                table: "Layouts");

            migrationBuilder.DropColumn(
                name: "SupportsOperations",
                table: "Layouts");

            migrationBuilder.DropColumn(
                name: "TotalOperationsSessions",
                table: "Layouts");

            // OrganizationId goes from nullable back to required. The oldNullable and oldClrType
            // arguments describe the current state that this call reverses. The defaultValue
            // supplies the column default that the provider uses when tightening nullability.
            migrationBuilder.AlterColumn<Guid>(
                name: "OrganizationId",
                table: "AspNetUsers",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"),
                oldClrType: typeof(Guid),
                oldType: "uniqueidentifier",
                oldNullable: true);

            // The foreign key is recreated only once the column is required again. With Restrict,
            // deleting an Organization that a user still references is refused instead of
            // cascading to or nulling the user rows.
            migrationBuilder.AddForeignKey(
                name: "FK_AspNetUsers_Organizations_OrganizationId",
                table: "AspNetUsers",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
