/*
 * Rolls the database schema back by removing a set of Entity Framework Core tables through the
 * migration builder. Down first removes one foreign key constraint so that organizations can be
 * dropped while LoanPolicies still exists. It then issues one DropTable call per table in a fixed
 * sequence. The calls run strictly in the listed order, so a table that still holds a reference to
 * another table has to go before the table it points at. Running it deletes the rows stored in
 * these tables along with their structure.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorraTia.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class InitialClean : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // By the usual Entity Framework Core naming, this constraint sits on LoanPolicies and
            // ties its ClubId column to organizations. LoanPolicies is dropped last, after
            // organizations, so removing the constraint first keeps the database from refusing to
            // drop organizations while a reference to it remains. Moving this call below the
            // organizations drop would make the rollback fail at that point.
            migrationBuilder.DropForeignKey(
                name: "FK_LoanPolicies_organizations_ClubId",
                table: "LoanPolicies");

            // Tables from here down to waitlist_entries are removed before the ones that follow. A
            // database generally rejects dropping a table while another table's foreign key still
            // points at it, so moving a later drop above this group can stop the rollback partway
            // through.
            migrationBuilder.DropTable(
                name: "ActivityComments");

            migrationBuilder.DropTable(
                name: "ActivityLikes");

            migrationBuilder.DropTable(
                name: "ActivityShares");

            migrationBuilder.DropTable(
                name: "ApiKeys");

            migrationBuilder.DropTable(
                name: "AspNetRoleClaims");

            migrationBuilder.DropTable(
                name: "AspNetUserClaims");

            migrationBuilder.DropTable(
                name: "AspNetUserLogins");

            migrationBuilder.DropTable(
                name: "AspNetUserRoles");

            migrationBuilder.DropTable(
                name: "AspNetUserTokens");

            migrationBuilder.DropTable(
                name: "ClubEventAttendees");

            migrationBuilder.DropTable(
                name: "ClubPostComments");

            migrationBuilder.DropTable(
                name: "ClubPostLikes");

            migrationBuilder.DropTable(
                name: "Comments");

            migrationBuilder.DropTable(
                name: "ConversationParticipants");

            migrationBuilder.DropTable(
                name: "DashboardMetricsSnapshots");

            migrationBuilder.DropTable(
                name: "KitItems");

            migrationBuilder.DropTable(
                name: "layouts");

            migrationBuilder.DropTable(
                name: "Likes");

            migrationBuilder.DropTable(
                name: "loan_fees");

            migrationBuilder.DropTable(
                name: "loan_purchases");

            migrationBuilder.DropTable(
                name: "Loans");

            migrationBuilder.DropTable(
                name: "LoanWaitlists");

            migrationBuilder.DropTable(
                name: "LocationHistories");

            migrationBuilder.DropTable(
                name: "LookupValues");

            migrationBuilder.DropTable(
                name: "maintenance_log_documents");

            migrationBuilder.DropTable(
                name: "marketplace_offers");

            migrationBuilder.DropTable(
                name: "MarketplaceNotifications");

            migrationBuilder.DropTable(
                name: "MarketplacePurchases");

            migrationBuilder.DropTable(
                name: "organization_memberships");

            migrationBuilder.DropTable(
                name: "PageAnalytics");

            migrationBuilder.DropTable(
                name: "PrivateMessages");

            migrationBuilder.DropTable(
                name: "PublicPageAnalytics");

            migrationBuilder.DropTable(
                name: "PublicPageComments");

            migrationBuilder.DropTable(
                name: "PublicPageEventRsvps");

            migrationBuilder.DropTable(
                name: "PublicPageFollowers");

            migrationBuilder.DropTable(
                name: "PublicPageNewsletters");

            migrationBuilder.DropTable(
                name: "PublicPagePhotos");

            migrationBuilder.DropTable(
                name: "PublicPagePrivacySettings");

            migrationBuilder.DropTable(
                name: "PublicPageSections");

            migrationBuilder.DropTable(
                name: "PublicPageVideos");

            migrationBuilder.DropTable(
                name: "PublicPageVirtualTours");

            migrationBuilder.DropTable(
                name: "qr_scans");

            migrationBuilder.DropTable(
                name: "QrCodes");

            migrationBuilder.DropTable(
                name: "user_subscriptions");

            migrationBuilder.DropTable(
                name: "UserFollows");

            migrationBuilder.DropTable(
                name: "UserSession");

            migrationBuilder.DropTable(
                name: "ValuationHistories");

            migrationBuilder.DropTable(
                name: "vision_analysis_logs");

            migrationBuilder.DropTable(
                name: "VisionPrompts");

            migrationBuilder.DropTable(
                name: "waitlist_entries");

            // From here on the drops reach tables that earlier entries in the list may reference.
            // One example is AspNetRoles, which comes after the AspNetRoleClaims and
            // AspNetUserRoles tables removed above.
            migrationBuilder.DropTable(
                name: "ActivityFeedItems");

            migrationBuilder.DropTable(
                name: "AspNetRoles");

            migrationBuilder.DropTable(
                name: "ClubEvents");

            migrationBuilder.DropTable(
                name: "ClubPosts");

            migrationBuilder.DropTable(
                name: "Kits");

            migrationBuilder.DropTable(
                name: "EquipmentLoans");

            migrationBuilder.DropTable(
                name: "LookupTypes");

            migrationBuilder.DropTable(
                name: "documents");

            migrationBuilder.DropTable(
                name: "maintenance_logs");

            migrationBuilder.DropTable(
                name: "MessageConversations");

            migrationBuilder.DropTable(
                name: "PublicPageBlogPosts");

            migrationBuilder.DropTable(
                name: "PublicPageEvents");

            migrationBuilder.DropTable(
                name: "subscription_plans");

            migrationBuilder.DropTable(
                name: "photos");

            migrationBuilder.DropTable(
                name: "UserProfiles");

            migrationBuilder.DropTable(
                name: "ClubMembers");

            migrationBuilder.DropTable(
                name: "PublicRailroadPages");

            migrationBuilder.DropTable(
                name: "marketplace_listings");

            migrationBuilder.DropTable(
                name: "Clubs");

            migrationBuilder.DropTable(
                name: "rolling_stocks");

            // AspNetUsers comes after AspNetUserClaims, AspNetUserLogins, AspNetUserRoles and
            // AspNetUserTokens, the ASP.NET Core Identity tables that key their rows to a user.
            // Dropping it earlier would leave their constraints pointing at it.
            migrationBuilder.DropTable(
                name: "AspNetUsers");

            migrationBuilder.DropTable(
                name: "locations");

            migrationBuilder.DropTable(
                name: "organizations");

            // LoanPolicies is the final drop. By this point its foreign key to organizations is
            // already gone and organizations itself has been removed, so nothing in this sequence
            // still constrains it.
            migrationBuilder.DropTable(
                name: "LoanPolicies");
        }
    }
}
