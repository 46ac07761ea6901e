/*
 * Renames a tenant schema's snake_case tables to PascalCase. One of them, user_subscriptions, also
 * gets a new word: OrganizationSubscriptions. The constraint and index names that embed those
 * table names are carried along. Up works in six ordered phases: drop foreign keys, drop primary
 * keys, rename tables, rename indexes, re-add primary keys, re-add foreign keys. Renaming a table
 * leaves its constraint and index names as they were, so each affected name is rebuilt or renamed
 * explicitly. Every later phase depends on an earlier one, so reordering the calls makes the
 * migration fail.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NorraTia.Infrastructure.Data;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace NorraTia.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TenantDbContext))]
    [Migration("20251003152148_20251003_PascalCaseTables")]
    public partial class _20251003_PascalCaseTables : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Foreign keys are dropped first because most relational databases refuse to drop a
            // primary key that a foreign key still references. Each of these names also embeds an
            // old snake_case table name, so each key is recreated with a new name at the end.
            // ApiKeys keeps its own name here; only its principal, organizations, is renamed.
            migrationBuilder.DropForeignKey(
                name: "FK_ApiKeys_organizations_OrganizationId",
                table: "ApiKeys");

            // AspNetUsers is not renamed, but this constraint still has to go. Its principal
            // organizations becomes Organizations, and PK_organizations can only be dropped once
            // nothing references it.
            migrationBuilder.DropForeignKey(
                name: "FK_AspNetUsers_organizations_OrganizationId",
                table: "AspNetUsers");

            // documents is both a dependent and a renamed table, so each of its outgoing keys is
            // dropped before its table and primary key change. Its principal here, AspNetUsers,
            // keeps its name.
            migrationBuilder.DropForeignKey(
                name: "FK_documents_AspNetUsers_UploadedById",
                table: "documents");

            // The second documents key points at organizations. Removing it is one of the steps
            // that must finish before PK_organizations can be dropped further down.
            migrationBuilder.DropForeignKey(
                name: "FK_documents_organizations_OrganizationId",
                table: "documents");

            // EquipmentLoans points at organizations through a column named ClubId, not
            // OrganizationId. The column is left alone; only the constraint name changes, to
            // FK_EquipmentLoans_Organizations_ClubId.
            migrationBuilder.DropForeignKey(
                name: "FK_EquipmentLoans_organizations_ClubId",
                table: "EquipmentLoans");

            // EquipmentLoans also depends on rolling_stocks. This key must be gone before
            // PK_rolling_stocks is dropped, and it comes back as
            // FK_EquipmentLoans_RollingStocks_RollingStockId.
            migrationBuilder.DropForeignKey(
                name: "FK_EquipmentLoans_rolling_stocks_RollingStockId",
                table: "EquipmentLoans");

            // KitItems keeps its table name. Its link to rolling_stocks is dropped only so the
            // principal's primary key can be replaced and the constraint renamed.
            migrationBuilder.DropForeignKey(
                name: "FK_KitItems_rolling_stocks_RollingStockId",
                table: "KitItems");

            // Kits keeps its table name too. It appears here solely because its principal,
            // organizations, is being renamed.
            migrationBuilder.DropForeignKey(
                name: "FK_Kits_organizations_OrganizationId",
                table: "Kits");

            // layouts has one outgoing key, to organizations. Both this constraint and layouts'
            // own primary key are rebuilt under PascalCase names.
            migrationBuilder.DropForeignKey(
                name: "FK_layouts_organizations_OrganizationId",
                table: "layouts");

            // loan_fees points at EquipmentLoans, which is not renamed. The drop is needed because
            // loan_fees itself is renamed, so the dependent part of the constraint name changes to
            // LoanFees.
            migrationBuilder.DropForeignKey(
                name: "FK_loan_fees_EquipmentLoans_LoanId",
                table: "loan_fees");

            // Same situation as loan_fees: the dependent loan_purchases is renamed while its
            // principal EquipmentLoans is not.
            migrationBuilder.DropForeignKey(
                name: "FK_loan_purchases_EquipmentLoans_LoanId",
                table: "loan_purchases");

            // LoanPolicies and organizations reference each other. This key runs from
            // LoanPolicies.ClubId to organizations, and the one dropped further down runs from
            // organizations.LoanPolicyId back to LoanPolicies. Both must be gone before
            // PK_organizations can be dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_LoanPolicies_organizations_ClubId",
                table: "LoanPolicies");

            // Loans depends on two renamed principals, organizations and rolling_stocks. Each
            // relationship has its own constraint, so each is dropped separately.
            migrationBuilder.DropForeignKey(
                name: "FK_Loans_organizations_OrganizationId",
                table: "Loans");

            // This is the second Loans key, to rolling_stocks. It is required before
            // PK_rolling_stocks can be removed.
            migrationBuilder.DropForeignKey(
                name: "FK_Loans_rolling_stocks_RollingStockId",
                table: "Loans");

            // LoanWaitlists keeps its table name. Its two keys are dropped only because both of
            // its principals are renamed.
            migrationBuilder.DropForeignKey(
                name: "FK_LoanWaitlists_organizations_OrganizationId",
                table: "LoanWaitlists");

            // The LoanWaitlists link to rolling_stocks comes back later as
            // FK_LoanWaitlists_RollingStocks_RollingStockId with Restrict.
            migrationBuilder.DropForeignKey(
                name: "FK_LoanWaitlists_rolling_stocks_RollingStockId",
                table: "LoanWaitlists");

            // LocationHistories references locations twice, through FromLocationId and
            // ToLocationId. Each reference is a separate constraint, and both must be dropped
            // before PK_locations can go.
            migrationBuilder.DropForeignKey(
                name: "FK_LocationHistories_locations_FromLocationId",
                table: "LocationHistories");

            // This is the ToLocationId half of the pair. Once recreated, it still blocks deleting
            // a location that appears as the destination of any history row.
            migrationBuilder.DropForeignKey(
                name: "FK_LocationHistories_locations_ToLocationId",
                table: "LocationHistories");

            // LocationHistories also depends on organizations. This drop is part of clearing every
            // reference to PK_organizations listed here.
            migrationBuilder.DropForeignKey(
                name: "FK_LocationHistories_organizations_OrganizationId",
                table: "LocationHistories");

            // The fourth LocationHistories key, to rolling_stocks. All four are recreated with
            // Restrict further down.
            migrationBuilder.DropForeignKey(
                name: "FK_LocationHistories_rolling_stocks_RollingStockId",
                table: "LocationHistories");

            // This is a self-reference from locations.ParentLocationId to locations.Id. It depends
            // on PK_locations itself, so it has to be dropped before that key is.
            migrationBuilder.DropForeignKey(
                name: "FK_locations_locations_ParentLocationId",
                table: "locations");

            // locations also points at organizations. Together with the self-reference, this
            // leaves locations with no outgoing keys while it is renamed.
            migrationBuilder.DropForeignKey(
                name: "FK_locations_organizations_OrganizationId",
                table: "locations");

            // maintenance_log_documents links a maintenance log to a document and also carries its
            // own OrganizationId. All three of its keys point at renamed tables, and the table
            // itself is renamed.
            migrationBuilder.DropForeignKey(
                name: "FK_maintenance_log_documents_documents_DocumentId",
                table: "maintenance_log_documents");

            // The link to maintenance_logs must be dropped before PK_maintenance_logs is replaced.
            migrationBuilder.DropForeignKey(
                name: "FK_maintenance_log_documents_maintenance_logs_MaintenanceLogId",
                table: "maintenance_log_documents");

            // This is the third maintenance_log_documents key. It comes back as
            // FK_MaintenanceLogDocuments_Organizations_OrganizationId.
            migrationBuilder.DropForeignKey(
                name: "FK_maintenance_log_documents_organizations_OrganizationId",
                table: "maintenance_log_documents");

            // maintenance_logs depends on rolling_stocks. Dropping it lets both tables' primary
            // keys be replaced independently.
            migrationBuilder.DropForeignKey(
                name: "FK_maintenance_logs_rolling_stocks_RollingStockId",
                table: "maintenance_logs");

            // marketplace_listings references AspNetUsers twice, as buyer and as seller.
            // AspNetUsers keeps its name; these constraints change because the dependent is
            // renamed.
            migrationBuilder.DropForeignKey(
                name: "FK_marketplace_listings_AspNetUsers_BuyerId",
                table: "marketplace_listings");

            // The seller reference uses a separate column from the buyer, so it needs its own
            // constraint and its own drop.
            migrationBuilder.DropForeignKey(
                name: "FK_marketplace_listings_AspNetUsers_SellerId",
                table: "marketplace_listings");

            // The marketplace_listings link to organizations is one more constraint that has to be
            // cleared before PK_organizations is dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_marketplace_listings_organizations_OrganizationId",
                table: "marketplace_listings");

            // This is the marketplace_listings link to rolling_stocks. It is recreated later with
            // Restrict, so stock with a listing cannot be deleted.
            migrationBuilder.DropForeignKey(
                name: "FK_marketplace_listings_rolling_stocks_RollingStockId",
                table: "marketplace_listings");

            // marketplace_offers has two user references, BuyerId and OfferorId. Both point at
            // AspNetUsers and are handled separately.
            migrationBuilder.DropForeignKey(
                name: "FK_marketplace_offers_AspNetUsers_BuyerId",
                table: "marketplace_offers");

            // OfferorId is the second user reference on marketplace_offers. Its recreated name
            // uses the dependent's new name, MarketplaceOffers.
            migrationBuilder.DropForeignKey(
                name: "FK_marketplace_offers_AspNetUsers_OfferorId",
                table: "marketplace_offers");

            // Offers depend on listings. This key must be gone before PK_marketplace_listings is
            // dropped, or that drop would be refused.
            migrationBuilder.DropForeignKey(
                name: "FK_marketplace_offers_marketplace_listings_ListingId",
                table: "marketplace_offers");

            // The marketplace_offers link to organizations is the last of its four keys. All four
            // are recreated under MarketplaceOffers names.
            migrationBuilder.DropForeignKey(
                name: "FK_marketplace_offers_organizations_OrganizationId",
                table: "marketplace_offers");

            // MarketplacePurchases keeps its table name but points at marketplace_listings. Its
            // constraint is rebuilt only because that principal is renamed.
            migrationBuilder.DropForeignKey(
                name: "FK_MarketplacePurchases_marketplace_listings_ListingId",
                table: "MarketplacePurchases");

            // organization_memberships references AspNetUsers twice, through InvitedById and
            // UserId. Each reference is a separate constraint.
            migrationBuilder.DropForeignKey(
                name: "FK_organization_memberships_AspNetUsers_InvitedById",
                table: "organization_memberships");

            // UserId is the member's own user reference, distinct from the inviter above.
            migrationBuilder.DropForeignKey(
                name: "FK_organization_memberships_AspNetUsers_UserId",
                table: "organization_memberships");

            // Membership rows also depend on organizations. Clearing this key is required for
            // PK_organizations to be dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_organization_memberships_organizations_OrganizationId",
                table: "organization_memberships");

            // This is the reverse half of the organizations/LoanPolicies pair, with organizations
            // as the dependent. It is the last constraint in this list that blocks dropping
            // PK_organizations.
            migrationBuilder.DropForeignKey(
                name: "FK_organizations_LoanPolicies_LoanPolicyId",
                table: "organizations");

            // photos references AspNetUsers through UploadedById. AspNetUsers is unchanged, but
            // the dependent photos is renamed to Photos.
            migrationBuilder.DropForeignKey(
                name: "FK_photos_AspNetUsers_UploadedById",
                table: "photos");

            // photos can point at a marketplace listing. The key must go before
            // PK_marketplace_listings is dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_photos_marketplace_listings_MarketplaceListingId",
                table: "photos");

            // This is the photos link to organizations. Its removal, like the others, frees
            // PK_organizations.
            migrationBuilder.DropForeignKey(
                name: "FK_photos_organizations_OrganizationId",
                table: "photos");

            // PublicPagePhotos is not renamed, but it depends on photos. This drop frees
            // PK_photos.
            migrationBuilder.DropForeignKey(
                name: "FK_PublicPagePhotos_photos_PhotoId",
                table: "PublicPagePhotos");

            // PublicRailroadPages keeps its table name. Its key to organizations is rebuilt
            // because the principal's name changes.
            migrationBuilder.DropForeignKey(
                name: "FK_PublicRailroadPages_organizations_OrganizationId",
                table: "PublicRailroadPages");

            // qr_scans is renamed to QrScans. Its two keys, to organizations and rolling_stocks,
            // are dropped first.
            migrationBuilder.DropForeignKey(
                name: "FK_qr_scans_organizations_OrganizationId",
                table: "qr_scans");

            // This is the second qr_scans key. It has to go before PK_rolling_stocks is replaced.
            migrationBuilder.DropForeignKey(
                name: "FK_qr_scans_rolling_stocks_RollingStockId",
                table: "qr_scans");

            // QrCodes keeps its name while both of its principals are renamed, so both of its keys
            // are rebuilt.
            migrationBuilder.DropForeignKey(
                name: "FK_QrCodes_organizations_OrganizationId",
                table: "QrCodes");

            // This is the QrCodes link to rolling_stocks. It returns later with Restrict.
            migrationBuilder.DropForeignKey(
                name: "FK_QrCodes_rolling_stocks_RollingStockId",
                table: "QrCodes");

            // rolling_stocks points at locations through LocationId. This key returns later with
            // SetNull rather than Restrict.
            migrationBuilder.DropForeignKey(
                name: "FK_rolling_stocks_locations_LocationId",
                table: "rolling_stocks");

            // The rolling_stocks link to organizations must be cleared before PK_organizations can
            // be dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_rolling_stocks_organizations_OrganizationId",
                table: "rolling_stocks");

            // This is a self-reference from rolling_stocks.ParentItemId to rolling_stocks.Id. Like
            // the locations self-reference, it depends on the table's own primary key and has to
            // be dropped before it.
            migrationBuilder.DropForeignKey(
                name: "FK_rolling_stocks_rolling_stocks_ParentItemId",
                table: "rolling_stocks");

            // user_subscriptions is renamed to OrganizationSubscriptions, not just recased. Its
            // recreated keys, primary key and indexes all take the new word as well as the new
            // casing.
            migrationBuilder.DropForeignKey(
                name: "FK_user_subscriptions_organizations_OrganizationId",
                table: "user_subscriptions");

            // This is the user_subscriptions link to subscription_plans, whose primary key is also
            // replaced below.
            migrationBuilder.DropForeignKey(
                name: "FK_user_subscriptions_subscription_plans_SubscriptionPlanId",
                table: "user_subscriptions");

            // ValuationHistories keeps its table name. Both of its principals are renamed, so both
            // keys are rebuilt.
            migrationBuilder.DropForeignKey(
                name: "FK_ValuationHistories_organizations_OrganizationId",
                table: "ValuationHistories");

            // This is the ValuationHistories link to rolling_stocks. It returns later under the
            // RollingStocks name with Restrict.
            migrationBuilder.DropForeignKey(
                name: "FK_ValuationHistories_rolling_stocks_RollingStockId",
                table: "ValuationHistories");

            // vision_analysis_logs has three outgoing keys, all to renamed tables. This one, to
            // organizations, is recreated with Restrict.
            migrationBuilder.DropForeignKey(
                name: "FK_vision_analysis_logs_organizations_OrganizationId",
                table: "vision_analysis_logs");

            // This is the vision_analysis_logs link to photos. It returns later with SetNull, so
            // deleting a photo clears PhotoId instead of being blocked.
            migrationBuilder.DropForeignKey(
                name: "FK_vision_analysis_logs_photos_PhotoId",
                table: "vision_analysis_logs");

            // This is the last foreign key dropped. With it gone, no constraint shown here
            // references the primary keys removed next.
            migrationBuilder.DropForeignKey(
                name: "FK_vision_analysis_logs_rolling_stocks_RollingStockId",
                table: "vision_analysis_logs");

            // Primary keys come next. A primary key keeps its constraint name when its table is
            // renamed, so each one is dropped now and re-added as PK_<NewName> after the rename.
            // Only the keys whose tables are renamed are touched here.
            migrationBuilder.DropPrimaryKey(
                name: "PK_photos",
                table: "photos");

            // organizations is the principal of more relationships in this migration than any
            // other table. Its key could only be dropped after every organizations-referencing
            // constraint above was removed.
            migrationBuilder.DropPrimaryKey(
                name: "PK_organizations",
                table: "organizations");

            // PK_locations is free to drop once both the locations self-reference and the two
            // LocationHistories references are gone.
            migrationBuilder.DropPrimaryKey(
                name: "PK_locations",
                table: "locations");

            // layouts has no dependents in this migration, so only the ordering of its own foreign
            // key drop mattered.
            migrationBuilder.DropPrimaryKey(
                name: "PK_layouts",
                table: "layouts");

            // The keys from maintenance_log_documents to documents were dropped above, which is
            // what allows this drop.
            migrationBuilder.DropPrimaryKey(
                name: "PK_documents",
                table: "documents");

            // waitlist_entries has no foreign keys or indexes handled in this migration. Only its
            // primary key and table name change.
            migrationBuilder.DropPrimaryKey(
                name: "PK_waitlist_entries",
                table: "waitlist_entries");

            // Dropping PK_vision_analysis_logs needs no earlier step, because no constraint shown
            // here references it.
            migrationBuilder.DropPrimaryKey(
                name: "PK_vision_analysis_logs",
                table: "vision_analysis_logs");

            // The table's rename goes beyond casing, so the new key name becomes
            // PK_OrganizationSubscriptions.
            migrationBuilder.DropPrimaryKey(
                name: "PK_user_subscriptions",
                table: "user_subscriptions");

            // subscription_plans was referenced only by user_subscriptions among the keys shown.
            // That constraint was dropped above.
            migrationBuilder.DropPrimaryKey(
                name: "PK_subscription_plans",
                table: "subscription_plans");

            // rolling_stocks is the second most referenced principal here, after organizations.
            // Its self-reference and every dependent key were removed first.
            migrationBuilder.DropPrimaryKey(
                name: "PK_rolling_stocks",
                table: "rolling_stocks");

            // PK_qr_scans is dropped so that qr_scans can take PK_QrScans after its rename.
            migrationBuilder.DropPrimaryKey(
                name: "PK_qr_scans",
                table: "qr_scans");

            // organization_memberships gets the same treatment: its key is dropped now and
            // re-added as PK_OrganizationMemberships.
            migrationBuilder.DropPrimaryKey(
                name: "PK_organization_memberships",
                table: "organization_memberships");

            // marketplace_offers has no dependents shown here, so this drop needed only its own
            // key drops first.
            migrationBuilder.DropPrimaryKey(
                name: "PK_marketplace_offers",
                table: "marketplace_offers");

            // Both offers and MarketplacePurchases, along with photos, referenced this key. All of
            // those constraints were dropped above.
            migrationBuilder.DropPrimaryKey(
                name: "PK_marketplace_listings",
                table: "marketplace_listings");

            // maintenance_logs was referenced by maintenance_log_documents, whose key to it was
            // removed earlier.
            migrationBuilder.DropPrimaryKey(
                name: "PK_maintenance_logs",
                table: "maintenance_logs");

            // maintenance_log_documents is the join-like table from above. Its own key is replaced
            // like the others.
            migrationBuilder.DropPrimaryKey(
                name: "PK_maintenance_log_documents",
                table: "maintenance_log_documents");

            // loan_purchases and loan_fees have no dependents shown here, so their keys drop
            // without further preconditions.
            migrationBuilder.DropPrimaryKey(
                name: "PK_loan_purchases",
                table: "loan_purchases");

            // This is the last primary key drop. From here on, every renamed table is keyless
            // until its key is re-added below.
            migrationBuilder.DropPrimaryKey(
                name: "PK_loan_fees",
                table: "loan_fees");

            // Tables are renamed only after their keys are dropped, and before any index rename,
            // because RenameIndex below finds its table by the new name. Renaming changes only the
            // identifier; rows, columns and column names stay the same.
            migrationBuilder.RenameTable(
                name: "photos",
                newName: "Photos");

            // Organizations is the target of the most foreign keys re-added below. Every one of
            // them names it as principalTable, so this rename must happen before them.
            migrationBuilder.RenameTable(
                name: "organizations",
                newName: "Organizations");

            // Locations is referenced by itself, LocationHistories and rolling_stocks. Those
            // constraints are re-added against this new name.
            migrationBuilder.RenameTable(
                name: "locations",
                newName: "Locations");

            migrationBuilder.RenameTable(
                name: "layouts",
                newName: "Layouts");

            // Documents becomes the principal name used by the MaintenanceLogDocuments key
            // re-added later.
            migrationBuilder.RenameTable(
                name: "documents",
                newName: "Documents");

            // waitlist_entries is renamed to WaitlistEntries. Its primary key is the only other
            // change this migration makes to it.
            migrationBuilder.RenameTable(
                name: "waitlist_entries",
                newName: "WaitlistEntries");

            // The new name VisionAnalysisLogs is the dependent name used by all three of its
            // recreated keys.
            migrationBuilder.RenameTable(
                name: "vision_analysis_logs",
                newName: "VisionAnalysisLogs");

            // This is the one rename that changes the word as well as the casing. SQL that names
            // user_subscriptions stops resolving after this step, while the index and key calls
            // below use OrganizationSubscriptions.
            migrationBuilder.RenameTable(
                name: "user_subscriptions",
                newName: "OrganizationSubscriptions");

            // SubscriptionPlans is needed as a principal by the OrganizationSubscriptions key at
            // the end.
            migrationBuilder.RenameTable(
                name: "subscription_plans",
                newName: "SubscriptionPlans");

            // rolling_stocks becomes RollingStocks, keeping the plural. That plural is carried
            // into every index and constraint name built on it.
            migrationBuilder.RenameTable(
                name: "rolling_stocks",
                newName: "RollingStocks");

            // QrScans takes its new name before its nine indexes are renamed below.
            migrationBuilder.RenameTable(
                name: "qr_scans",
                newName: "QrScans");

            // OrganizationMemberships is the new name that the membership indexes and keys use.
            migrationBuilder.RenameTable(
                name: "organization_memberships",
                newName: "OrganizationMemberships");

            // MarketplaceOffers and MarketplaceListings are renamed separately. The
            // offer-to-listing key is rebuilt later between the new names.
            migrationBuilder.RenameTable(
                name: "marketplace_offers",
                newName: "MarketplaceOffers");

            migrationBuilder.RenameTable(
                name: "marketplace_listings",
                newName: "MarketplaceListings");

            // MaintenanceLogs is the principal for MaintenanceLogDocuments after the rename.
            migrationBuilder.RenameTable(
                name: "maintenance_logs",
                newName: "MaintenanceLogs");

            // maintenance_log_documents becomes MaintenanceLogDocuments, and each of its words is
            // capitalized.
            migrationBuilder.RenameTable(
                name: "maintenance_log_documents",
                newName: "MaintenanceLogDocuments");

            // LoanPurchases and LoanFees keep EquipmentLoans as their principal. Only their own
            // names change.
            migrationBuilder.RenameTable(
                name: "loan_purchases",
                newName: "LoanPurchases");

            migrationBuilder.RenameTable(
                name: "loan_fees",
                newName: "LoanFees");

            // Index renames run after the table renames, so each call gives the table's new name
            // (Photos here) and the index's old name. Only the name changes; the columns and
            // uniqueness of the index stay as they were.
            migrationBuilder.RenameIndex(
                name: "IX_photos_UploadedById",
                table: "Photos",
                newName: "IX_Photos_UploadedById");

            // Every photos index gets the same treatment: the table part of the name switches from
            // photos to Photos and the column part is kept.
            migrationBuilder.RenameIndex(
                name: "IX_photos_RequiresReview",
                table: "Photos",
                newName: "IX_Photos_RequiresReview");

            migrationBuilder.RenameIndex(
                name: "IX_photos_OrganizationId",
                table: "Photos",
                newName: "IX_Photos_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_photos_MarketplaceListingId",
                table: "Photos",
                newName: "IX_Photos_MarketplaceListingId");

            migrationBuilder.RenameIndex(
                name: "IX_photos_IsPrimary",
                table: "Photos",
                newName: "IX_Photos_IsPrimary");

            // This is a two-column index ordered EntityType then EntityId. The rename keeps both
            // column names and their order, and recases only the table part.
            migrationBuilder.RenameIndex(
                name: "IX_photos_EntityType_EntityId",
                table: "Photos",
                newName: "IX_Photos_EntityType_EntityId");

            migrationBuilder.RenameIndex(
                name: "IX_photos_DeletedAt",
                table: "Photos",
                newName: "IX_Photos_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_photos_CreatedAt",
                table: "Photos",
                newName: "IX_Photos_CreatedAt");

            // Organizations indexes follow the same pattern. For example,
            // IX_organizations_TrialEndDate becomes IX_Organizations_TrialEndDate, while the index
            // keeps the Organizations table it belongs to.
            migrationBuilder.RenameIndex(
                name: "IX_organizations_TrialEndDate",
                table: "Organizations",
                newName: "IX_Organizations_TrialEndDate");

            migrationBuilder.RenameIndex(
                name: "IX_organizations_StripeCustomerId",
                table: "Organizations",
                newName: "IX_Organizations_StripeCustomerId");

            // The Slug index is renamed like the others. Whatever uniqueness it had is unaffected
            // by a rename.
            migrationBuilder.RenameIndex(
                name: "IX_organizations_Slug",
                table: "Organizations",
                newName: "IX_Organizations_Slug");

            // This index covers the LoanPolicyId column used by the Organizations-to-LoanPolicies
            // key re-added later.
            migrationBuilder.RenameIndex(
                name: "IX_organizations_LoanPolicyId",
                table: "Organizations",
                newName: "IX_Organizations_LoanPolicyId");

            migrationBuilder.RenameIndex(
                name: "IX_organizations_Email",
                table: "Organizations",
                newName: "IX_Organizations_Email");

            migrationBuilder.RenameIndex(
                name: "IX_organizations_DeletedAt",
                table: "Organizations",
                newName: "IX_Organizations_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_organizations_CreatedAt",
                table: "Organizations",
                newName: "IX_Organizations_CreatedAt");

            migrationBuilder.RenameIndex(
                name: "IX_organizations_AccountStatus",
                table: "Organizations",
                newName: "IX_Organizations_AccountStatus");

            // Locations indexes are renamed next. The table argument is Locations because the
            // table rename above has already run.
            migrationBuilder.RenameIndex(
                name: "IX_locations_Type",
                table: "Locations",
                newName: "IX_Locations_Type");

            // This index covers ParentLocationId, the column of the Locations self-reference
            // re-added near the end.
            migrationBuilder.RenameIndex(
                name: "IX_locations_ParentLocationId",
                table: "Locations",
                newName: "IX_Locations_ParentLocationId");

            // This two-column index is ordered OrganizationId then Code. A lookup that fixes
            // OrganizationId can use it to search on Code as well.
            migrationBuilder.RenameIndex(
                name: "IX_locations_OrganizationId_Code",
                table: "Locations",
                newName: "IX_Locations_OrganizationId_Code");

            migrationBuilder.RenameIndex(
                name: "IX_locations_OrganizationId",
                table: "Locations",
                newName: "IX_Locations_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_locations_IsActive",
                table: "Locations",
                newName: "IX_Locations_IsActive");

            migrationBuilder.RenameIndex(
                name: "IX_locations_DeletedAt",
                table: "Locations",
                newName: "IX_Locations_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_locations_CreatedAt",
                table: "Locations",
                newName: "IX_Locations_CreatedAt");

            // Layouts has four indexes, all renamed by the same rule.
            migrationBuilder.RenameIndex(
                name: "IX_layouts_Status",
                table: "Layouts",
                newName: "IX_Layouts_Status");

            migrationBuilder.RenameIndex(
                name: "IX_layouts_OrganizationId",
                table: "Layouts",
                newName: "IX_Layouts_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_layouts_DeletedAt",
                table: "Layouts",
                newName: "IX_Layouts_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_layouts_CreatedAt",
                table: "Layouts",
                newName: "IX_Layouts_CreatedAt");

            // Documents indexes are renamed next; UploadedById is the column of its key to
            // AspNetUsers.
            migrationBuilder.RenameIndex(
                name: "IX_documents_UploadedById",
                table: "Documents",
                newName: "IX_Documents_UploadedById");

            migrationBuilder.RenameIndex(
                name: "IX_documents_Type",
                table: "Documents",
                newName: "IX_Documents_Type");

            migrationBuilder.RenameIndex(
                name: "IX_documents_Status",
                table: "Documents",
                newName: "IX_Documents_Status");

            // The PublicId index is renamed like the rest, with only the table part recased.
            migrationBuilder.RenameIndex(
                name: "IX_documents_PublicId",
                table: "Documents",
                newName: "IX_Documents_PublicId");

            migrationBuilder.RenameIndex(
                name: "IX_documents_OrganizationId",
                table: "Documents",
                newName: "IX_Documents_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_documents_DeletedAt",
                table: "Documents",
                newName: "IX_Documents_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_documents_CreatedAt",
                table: "Documents",
                newName: "IX_Documents_CreatedAt");

            // VisionAnalysisLogs indexes take the joined, capitalized table name. The column part,
            // such as RollingStockId, stays the same.
            migrationBuilder.RenameIndex(
                name: "IX_vision_analysis_logs_RollingStockId",
                table: "VisionAnalysisLogs",
                newName: "IX_VisionAnalysisLogs_RollingStockId");

            migrationBuilder.RenameIndex(
                name: "IX_vision_analysis_logs_PhotoId",
                table: "VisionAnalysisLogs",
                newName: "IX_VisionAnalysisLogs_PhotoId");

            migrationBuilder.RenameIndex(
                name: "IX_vision_analysis_logs_OrganizationId",
                table: "VisionAnalysisLogs",
                newName: "IX_VisionAnalysisLogs_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_vision_analysis_logs_CreatedAt",
                table: "VisionAnalysisLogs",
                newName: "IX_VisionAnalysisLogs_CreatedAt");

            // For this table the index names change more than their casing. The prefix
            // user_subscriptions becomes OrganizationSubscriptions while each column suffix stays.
            migrationBuilder.RenameIndex(
                name: "IX_user_subscriptions_SubscriptionPlanId",
                table: "OrganizationSubscriptions",
                newName: "IX_OrganizationSubscriptions_SubscriptionPlanId");

            migrationBuilder.RenameIndex(
                name: "IX_user_subscriptions_StripeSubscriptionId",
                table: "OrganizationSubscriptions",
                newName: "IX_OrganizationSubscriptions_StripeSubscriptionId");

            // This is a composite index ordered Status then CurrentPeriodEnd, kept alongside the
            // single-column Status index below. Both are renamed separately.
            migrationBuilder.RenameIndex(
                name: "IX_user_subscriptions_Status_CurrentPeriodEnd",
                table: "OrganizationSubscriptions",
                newName: "IX_OrganizationSubscriptions_Status_CurrentPeriodEnd");

            migrationBuilder.RenameIndex(
                name: "IX_user_subscriptions_Status",
                table: "OrganizationSubscriptions",
                newName: "IX_OrganizationSubscriptions_Status");

            migrationBuilder.RenameIndex(
                name: "IX_user_subscriptions_OrganizationId",
                table: "OrganizationSubscriptions",
                newName: "IX_OrganizationSubscriptions_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_user_subscriptions_DeletedAt",
                table: "OrganizationSubscriptions",
                newName: "IX_OrganizationSubscriptions_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_user_subscriptions_CreatedAt",
                table: "OrganizationSubscriptions",
                newName: "IX_OrganizationSubscriptions_CreatedAt");

            // SubscriptionPlans indexes are renamed from subscription_plans to SubscriptionPlans
            // names.
            migrationBuilder.RenameIndex(
                name: "IX_subscription_plans_StripeMonthlyPriceId",
                table: "SubscriptionPlans",
                newName: "IX_SubscriptionPlans_StripeMonthlyPriceId");

            migrationBuilder.RenameIndex(
                name: "IX_subscription_plans_StripeAnnualPriceId",
                table: "SubscriptionPlans",
                newName: "IX_SubscriptionPlans_StripeAnnualPriceId");

            migrationBuilder.RenameIndex(
                name: "IX_subscription_plans_Name",
                table: "SubscriptionPlans",
                newName: "IX_SubscriptionPlans_Name");

            migrationBuilder.RenameIndex(
                name: "IX_subscription_plans_IsActive",
                table: "SubscriptionPlans",
                newName: "IX_SubscriptionPlans_IsActive");

            migrationBuilder.RenameIndex(
                name: "IX_subscription_plans_DeletedAt",
                table: "SubscriptionPlans",
                newName: "IX_SubscriptionPlans_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_subscription_plans_CreatedAt",
                table: "SubscriptionPlans",
                newName: "IX_SubscriptionPlans_CreatedAt");

            // The RollingStocks indexes use the new plural table name in each index name.
            migrationBuilder.RenameIndex(
                name: "IX_rolling_stocks_Type",
                table: "RollingStocks",
                newName: "IX_RollingStocks_Type");

            // This two-column index is ordered RoadName then RoadNumber, and it keeps that order
            // after the rename.
            migrationBuilder.RenameIndex(
                name: "IX_rolling_stocks_RoadName_RoadNumber",
                table: "RollingStocks",
                newName: "IX_RollingStocks_RoadName_RoadNumber");

            migrationBuilder.RenameIndex(
                name: "IX_rolling_stocks_ReportingMark",
                table: "RollingStocks",
                newName: "IX_RollingStocks_ReportingMark");

            migrationBuilder.RenameIndex(
                name: "IX_rolling_stocks_QrCodeId",
                table: "RollingStocks",
                newName: "IX_RollingStocks_QrCodeId");

            migrationBuilder.RenameIndex(
                name: "IX_rolling_stocks_ParentItemId",
                table: "RollingStocks",
                newName: "IX_RollingStocks_ParentItemId");

            migrationBuilder.RenameIndex(
                name: "IX_rolling_stocks_OrganizationId",
                table: "RollingStocks",
                newName: "IX_RollingStocks_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_rolling_stocks_LocationId",
                table: "RollingStocks",
                newName: "IX_RollingStocks_LocationId");

            // JmriId and ITrainId each have their own index. Both are renamed unchanged apart from
            // the table part.
            migrationBuilder.RenameIndex(
                name: "IX_rolling_stocks_JmriId",
                table: "RollingStocks",
                newName: "IX_RollingStocks_JmriId");

            migrationBuilder.RenameIndex(
                name: "IX_rolling_stocks_ITrainId",
                table: "RollingStocks",
                newName: "IX_RollingStocks_ITrainId");

            migrationBuilder.RenameIndex(
                name: "IX_rolling_stocks_DeletedAt",
                table: "RollingStocks",
                newName: "IX_RollingStocks_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_rolling_stocks_CreatedAt",
                table: "RollingStocks",
                newName: "IX_RollingStocks_CreatedAt");

            migrationBuilder.RenameIndex(
                name: "IX_rolling_stocks_Condition",
                table: "RollingStocks",
                newName: "IX_RollingStocks_Condition");

            // QrScans has nine indexes here, including two composites. Each is renamed
            // independently of the others.
            migrationBuilder.RenameIndex(
                name: "IX_qr_scans_ScannedByUserId",
                table: "QrScans",
                newName: "IX_QrScans_ScannedByUserId");

            migrationBuilder.RenameIndex(
                name: "IX_qr_scans_ScanDateTime",
                table: "QrScans",
                newName: "IX_QrScans_ScanDateTime");

            // This composite, RollingStockId then ScanDateTime, sits beside a separate
            // single-column RollingStockId index. Both exist, so both need renaming.
            migrationBuilder.RenameIndex(
                name: "IX_qr_scans_RollingStockId_ScanDateTime",
                table: "QrScans",
                newName: "IX_QrScans_RollingStockId_ScanDateTime");

            migrationBuilder.RenameIndex(
                name: "IX_qr_scans_RollingStockId",
                table: "QrScans",
                newName: "IX_QrScans_RollingStockId");

            migrationBuilder.RenameIndex(
                name: "IX_qr_scans_QrCodeId",
                table: "QrScans",
                newName: "IX_QrScans_QrCodeId");

            // This composite is ordered OrganizationId then ScanDateTime, paired with the single
            // OrganizationId index renamed next.
            migrationBuilder.RenameIndex(
                name: "IX_qr_scans_OrganizationId_ScanDateTime",
                table: "QrScans",
                newName: "IX_QrScans_OrganizationId_ScanDateTime");

            migrationBuilder.RenameIndex(
                name: "IX_qr_scans_OrganizationId",
                table: "QrScans",
                newName: "IX_QrScans_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_qr_scans_DeletedAt",
                table: "QrScans",
                newName: "IX_QrScans_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_qr_scans_CreatedAt",
                table: "QrScans",
                newName: "IX_QrScans_CreatedAt");

            // OrganizationMemberships indexes are renamed next. UserId and InvitedById back its
            // two AspNetUsers keys.
            migrationBuilder.RenameIndex(
                name: "IX_organization_memberships_UserId",
                table: "OrganizationMemberships",
                newName: "IX_OrganizationMemberships_UserId");

            migrationBuilder.RenameIndex(
                name: "IX_organization_memberships_Role",
                table: "OrganizationMemberships",
                newName: "IX_OrganizationMemberships_Role");

            // This two-column index is ordered OrganizationId then UserId. Only its table prefix
            // changes.
            migrationBuilder.RenameIndex(
                name: "IX_organization_memberships_OrganizationId_UserId",
                table: "OrganizationMemberships",
                newName: "IX_OrganizationMemberships_OrganizationId_UserId");

            migrationBuilder.RenameIndex(
                name: "IX_organization_memberships_IsPrimary",
                table: "OrganizationMemberships",
                newName: "IX_OrganizationMemberships_IsPrimary");

            migrationBuilder.RenameIndex(
                name: "IX_organization_memberships_InvitedById",
                table: "OrganizationMemberships",
                newName: "IX_OrganizationMemberships_InvitedById");

            migrationBuilder.RenameIndex(
                name: "IX_organization_memberships_DeletedAt",
                table: "OrganizationMemberships",
                newName: "IX_OrganizationMemberships_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_organization_memberships_CreatedAt",
                table: "OrganizationMemberships",
                newName: "IX_OrganizationMemberships_CreatedAt");

            // This MarketplaceOffers composite is ordered Status then ExpiresAt, beside a separate
            // Status index.
            migrationBuilder.RenameIndex(
                name: "IX_marketplace_offers_Status_ExpiresAt",
                table: "MarketplaceOffers",
                newName: "IX_MarketplaceOffers_Status_ExpiresAt");

            migrationBuilder.RenameIndex(
                name: "IX_marketplace_offers_Status",
                table: "MarketplaceOffers",
                newName: "IX_MarketplaceOffers_Status");

            migrationBuilder.RenameIndex(
                name: "IX_marketplace_offers_OrganizationId",
                table: "MarketplaceOffers",
                newName: "IX_MarketplaceOffers_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_marketplace_offers_OfferorId",
                table: "MarketplaceOffers",
                newName: "IX_MarketplaceOffers_OfferorId");

            migrationBuilder.RenameIndex(
                name: "IX_marketplace_offers_ListingId",
                table: "MarketplaceOffers",
                newName: "IX_MarketplaceOffers_ListingId");

            migrationBuilder.RenameIndex(
                name: "IX_marketplace_offers_DeletedAt",
                table: "MarketplaceOffers",
                newName: "IX_MarketplaceOffers_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_marketplace_offers_CreatedAt",
                table: "MarketplaceOffers",
                newName: "IX_MarketplaceOffers_CreatedAt");

            migrationBuilder.RenameIndex(
                name: "IX_marketplace_offers_BuyerId",
                table: "MarketplaceOffers",
                newName: "IX_MarketplaceOffers_BuyerId");

            // MarketplaceListings indexes are renamed next. This composite is ordered Status then
            // ActiveFrom.
            migrationBuilder.RenameIndex(
                name: "IX_marketplace_listings_Status_ActiveFrom",
                table: "MarketplaceListings",
                newName: "IX_MarketplaceListings_Status_ActiveFrom");

            migrationBuilder.RenameIndex(
                name: "IX_marketplace_listings_Status",
                table: "MarketplaceListings",
                newName: "IX_MarketplaceListings_Status");

            migrationBuilder.RenameIndex(
                name: "IX_marketplace_listings_SellerId",
                table: "MarketplaceListings",
                newName: "IX_MarketplaceListings_SellerId");

            migrationBuilder.RenameIndex(
                name: "IX_marketplace_listings_RollingStockId",
                table: "MarketplaceListings",
                newName: "IX_MarketplaceListings_RollingStockId");

            migrationBuilder.RenameIndex(
                name: "IX_marketplace_listings_OrganizationId",
                table: "MarketplaceListings",
                newName: "IX_MarketplaceListings_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_marketplace_listings_DeletedAt",
                table: "MarketplaceListings",
                newName: "IX_MarketplaceListings_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_marketplace_listings_CreatedAt",
                table: "MarketplaceListings",
                newName: "IX_MarketplaceListings_CreatedAt");

            migrationBuilder.RenameIndex(
                name: "IX_marketplace_listings_BuyerId",
                table: "MarketplaceListings",
                newName: "IX_MarketplaceListings_BuyerId");

            // The AskingPriceCents index is renamed like the other listing indexes.
            migrationBuilder.RenameIndex(
                name: "IX_marketplace_listings_AskingPriceCents",
                table: "MarketplaceListings",
                newName: "IX_MarketplaceListings_AskingPriceCents");

            // MaintenanceLogs indexes are renamed next, from the maintenance_logs prefix to
            // MaintenanceLogs.
            migrationBuilder.RenameIndex(
                name: "IX_maintenance_logs_Type",
                table: "MaintenanceLogs",
                newName: "IX_MaintenanceLogs_Type");

            migrationBuilder.RenameIndex(
                name: "IX_maintenance_logs_RollingStockId",
                table: "MaintenanceLogs",
                newName: "IX_MaintenanceLogs_RollingStockId");

            migrationBuilder.RenameIndex(
                name: "IX_maintenance_logs_PerformedAt",
                table: "MaintenanceLogs",
                newName: "IX_MaintenanceLogs_PerformedAt");

            migrationBuilder.RenameIndex(
                name: "IX_maintenance_logs_OrganizationId",
                table: "MaintenanceLogs",
                newName: "IX_MaintenanceLogs_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_maintenance_logs_DeletedAt",
                table: "MaintenanceLogs",
                newName: "IX_MaintenanceLogs_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_maintenance_logs_CreatedAt",
                table: "MaintenanceLogs",
                newName: "IX_MaintenanceLogs_CreatedAt");

            migrationBuilder.RenameIndex(
                name: "IX_maintenance_log_documents_OrganizationId",
                table: "MaintenanceLogDocuments",
                newName: "IX_MaintenanceLogDocuments_OrganizationId");

            // This two-column index on MaintenanceLogDocuments is ordered MaintenanceLogId then
            // DocumentId. Only its table prefix changes.
            migrationBuilder.RenameIndex(
                name: "IX_maintenance_log_documents_MaintenanceLogId_DocumentId",
                table: "MaintenanceLogDocuments",
                newName: "IX_MaintenanceLogDocuments_MaintenanceLogId_DocumentId");

            migrationBuilder.RenameIndex(
                name: "IX_maintenance_log_documents_DocumentId",
                table: "MaintenanceLogDocuments",
                newName: "IX_MaintenanceLogDocuments_DocumentId");

            migrationBuilder.RenameIndex(
                name: "IX_maintenance_log_documents_DeletedAt",
                table: "MaintenanceLogDocuments",
                newName: "IX_MaintenanceLogDocuments_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_maintenance_log_documents_CreatedAt",
                table: "MaintenanceLogDocuments",
                newName: "IX_MaintenanceLogDocuments_CreatedAt");

            // LoanPurchases and LoanFees have two indexes each, both renamed to their PascalCase
            // table prefix.
            migrationBuilder.RenameIndex(
                name: "IX_loan_purchases_PurchaseDate",
                table: "LoanPurchases",
                newName: "IX_LoanPurchases_PurchaseDate");

            migrationBuilder.RenameIndex(
                name: "IX_loan_purchases_LoanId",
                table: "LoanPurchases",
                newName: "IX_LoanPurchases_LoanId");

            migrationBuilder.RenameIndex(
                name: "IX_loan_fees_LoanId",
                table: "LoanFees",
                newName: "IX_LoanFees_LoanId");

            // This is the last index rename. No index is renamed for WaitlistEntries or for the
            // tables that keep their names.
            migrationBuilder.RenameIndex(
                name: "IX_loan_fees_DateApplied",
                table: "LoanFees",
                newName: "IX_LoanFees_DateApplied");

            // Primary keys are restored on the single Id column of each renamed table, now named
            // PK_<NewName>. They must exist before the foreign keys below, because a foreign key
            // can only reference a column that is a primary key or unique.
            migrationBuilder.AddPrimaryKey(
                name: "PK_Photos",
                table: "Photos",
                column: "Id");

            // PK_Organizations has to exist before the many keys below that name Organizations as
            // principalTable are added.
            migrationBuilder.AddPrimaryKey(
                name: "PK_Organizations",
                table: "Organizations",
                column: "Id");

            // PK_Locations is the target of the Locations self-reference and of LocationHistories'
            // two location keys.
            migrationBuilder.AddPrimaryKey(
                name: "PK_Locations",
                table: "Locations",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_Layouts",
                table: "Layouts",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_Documents",
                table: "Documents",
                column: "Id");

            // PK_WaitlistEntries restores the only constraint this migration changes on that
            // table.
            migrationBuilder.AddPrimaryKey(
                name: "PK_WaitlistEntries",
                table: "WaitlistEntries",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_VisionAnalysisLogs",
                table: "VisionAnalysisLogs",
                column: "Id");

            // The new key name follows the new table name, OrganizationSubscriptions, rather than
            // the old user_subscriptions.
            migrationBuilder.AddPrimaryKey(
                name: "PK_OrganizationSubscriptions",
                table: "OrganizationSubscriptions",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_SubscriptionPlans",
                table: "SubscriptionPlans",
                column: "Id");

            // PK_RollingStocks is the principal key for the RollingStocks self-reference and many
            // other dependents.
            migrationBuilder.AddPrimaryKey(
                name: "PK_RollingStocks",
                table: "RollingStocks",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_QrScans",
                table: "QrScans",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_OrganizationMemberships",
                table: "OrganizationMemberships",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_MarketplaceOffers",
                table: "MarketplaceOffers",
                column: "Id");

            // PK_MarketplaceListings is needed by the MarketplaceOffers, MarketplacePurchases and
            // Photos keys re-added later.
            migrationBuilder.AddPrimaryKey(
                name: "PK_MarketplaceListings",
                table: "MarketplaceListings",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_MaintenanceLogs",
                table: "MaintenanceLogs",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_MaintenanceLogDocuments",
                table: "MaintenanceLogDocuments",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_LoanPurchases",
                table: "LoanPurchases",
                column: "Id");

            // This is the last primary key. Every principal used by the foreign keys below now has
            // its new name and key.
            migrationBuilder.AddPrimaryKey(
                name: "PK_LoanFees",
                table: "LoanFees",
                column: "Id");

            // Foreign keys come back last, once each principal has its new name and primary key.
            // Names follow FK_<Dependent>_<Principal>_<Column> with the new table names:
            // ApiKeys.OrganizationId to Organizations.Id gives
            // FK_ApiKeys_Organizations_OrganizationId. Restrict makes the database refuse to
            // delete an Organizations row while an ApiKeys row still points at it.
            migrationBuilder.AddForeignKey(
                name: "FK_ApiKeys_Organizations_OrganizationId",
                table: "ApiKeys",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // With Restrict, an organization that still has users in AspNetUsers cannot be deleted
            // until those users are reassigned or removed.
            migrationBuilder.AddForeignKey(
                name: "FK_AspNetUsers_Organizations_OrganizationId",
                table: "AspNetUsers",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // A user who uploaded documents cannot be deleted while those Documents rows still
            // reference them.
            migrationBuilder.AddForeignKey(
                name: "FK_Documents_AspNetUsers_UploadedById",
                table: "Documents",
                column: "UploadedById",
                principalTable: "AspNetUsers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_Documents_Organizations_OrganizationId",
                table: "Documents",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // The column stays ClubId while the principal part of the name becomes Organizations.
            migrationBuilder.AddForeignKey(
                name: "FK_EquipmentLoans_Organizations_ClubId",
                table: "EquipmentLoans",
                column: "ClubId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // This restores the EquipmentLoans link to stock, now pointing at the renamed
            // RollingStocks table.
            migrationBuilder.AddForeignKey(
                name: "FK_EquipmentLoans_RollingStocks_RollingStockId",
                table: "EquipmentLoans",
                column: "RollingStockId",
                principalTable: "RollingStocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_KitItems_RollingStocks_RollingStockId",
                table: "KitItems",
                column: "RollingStockId",
                principalTable: "RollingStocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_Kits_Organizations_OrganizationId",
                table: "Kits",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_Layouts_Organizations_OrganizationId",
                table: "Layouts",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // LoanFees now appears as the dependent name. Restrict keeps an EquipmentLoans row
            // from being deleted while fees reference it.
            migrationBuilder.AddForeignKey(
                name: "FK_LoanFees_EquipmentLoans_LoanId",
                table: "LoanFees",
                column: "LoanId",
                principalTable: "EquipmentLoans",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // This is the LoanPolicies half of the mutual reference with Organizations. It is
            // added before its partner below; both principals already have keys, so the order
            // between the two does not matter.
            migrationBuilder.AddForeignKey(
                name: "FK_LoanPolicies_Organizations_ClubId",
                table: "LoanPolicies",
                column: "ClubId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_LoanPurchases_EquipmentLoans_LoanId",
                table: "LoanPurchases",
                column: "LoanId",
                principalTable: "EquipmentLoans",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Loans regains both of its keys, to Organizations here and to RollingStocks next.
            migrationBuilder.AddForeignKey(
                name: "FK_Loans_Organizations_OrganizationId",
                table: "Loans",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_Loans_RollingStocks_RollingStockId",
                table: "Loans",
                column: "RollingStockId",
                principalTable: "RollingStocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_LoanWaitlists_Organizations_OrganizationId",
                table: "LoanWaitlists",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_LoanWaitlists_RollingStocks_RollingStockId",
                table: "LoanWaitlists",
                column: "RollingStockId",
                principalTable: "RollingStocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // FromLocationId and ToLocationId get separate constraints again, so a location used
            // as either end of a history row cannot be deleted.
            migrationBuilder.AddForeignKey(
                name: "FK_LocationHistories_Locations_FromLocationId",
                table: "LocationHistories",
                column: "FromLocationId",
                principalTable: "Locations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_LocationHistories_Locations_ToLocationId",
                table: "LocationHistories",
                column: "ToLocationId",
                principalTable: "Locations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_LocationHistories_Organizations_OrganizationId",
                table: "LocationHistories",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_LocationHistories_RollingStocks_RollingStockId",
                table: "LocationHistories",
                column: "RollingStockId",
                principalTable: "RollingStocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // This self-reference uses Restrict. A location with child locations cannot be deleted
            // until those children are moved or deleted first, so removing a subtree has to start
            // at the leaves.
            migrationBuilder.AddForeignKey(
                name: "FK_Locations_Locations_ParentLocationId",
                table: "Locations",
                column: "ParentLocationId",
                principalTable: "Locations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_Locations_Organizations_OrganizationId",
                table: "Locations",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // MaintenanceLogDocuments regains its three keys, here to Documents and next to
            // MaintenanceLogs and Organizations.
            migrationBuilder.AddForeignKey(
                name: "FK_MaintenanceLogDocuments_Documents_DocumentId",
                table: "MaintenanceLogDocuments",
                column: "DocumentId",
                principalTable: "Documents",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_MaintenanceLogDocuments_MaintenanceLogs_MaintenanceLogId",
                table: "MaintenanceLogDocuments",
                column: "MaintenanceLogId",
                principalTable: "MaintenanceLogs",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_MaintenanceLogDocuments_Organizations_OrganizationId",
                table: "MaintenanceLogDocuments",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_MaintenanceLogs_RollingStocks_RollingStockId",
                table: "MaintenanceLogs",
                column: "RollingStockId",
                principalTable: "RollingStocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // MarketplaceListings again has two separate AspNetUsers references, BuyerId here and
            // SellerId next, each with Restrict.
            migrationBuilder.AddForeignKey(
                name: "FK_MarketplaceListings_AspNetUsers_BuyerId",
                table: "MarketplaceListings",
                column: "BuyerId",
                principalTable: "AspNetUsers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_MarketplaceListings_AspNetUsers_SellerId",
                table: "MarketplaceListings",
                column: "SellerId",
                principalTable: "AspNetUsers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_MarketplaceListings_Organizations_OrganizationId",
                table: "MarketplaceListings",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_MarketplaceListings_RollingStocks_RollingStockId",
                table: "MarketplaceListings",
                column: "RollingStockId",
                principalTable: "RollingStocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // MarketplaceOffers likewise gets two AspNetUsers constraints back, for BuyerId and
            // OfferorId.
            migrationBuilder.AddForeignKey(
                name: "FK_MarketplaceOffers_AspNetUsers_BuyerId",
                table: "MarketplaceOffers",
                column: "BuyerId",
                principalTable: "AspNetUsers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_MarketplaceOffers_AspNetUsers_OfferorId",
                table: "MarketplaceOffers",
                column: "OfferorId",
                principalTable: "AspNetUsers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // An offer pins its listing. With Restrict, a MarketplaceListings row with offers
            // cannot be deleted.
            migrationBuilder.AddForeignKey(
                name: "FK_MarketplaceOffers_MarketplaceListings_ListingId",
                table: "MarketplaceOffers",
                column: "ListingId",
                principalTable: "MarketplaceListings",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_MarketplaceOffers_Organizations_OrganizationId",
                table: "MarketplaceOffers",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // MarketplacePurchases is not renamed; its constraint now names the renamed principal
            // MarketplaceListings.
            migrationBuilder.AddForeignKey(
                name: "FK_MarketplacePurchases_MarketplaceListings_ListingId",
                table: "MarketplacePurchases",
                column: "ListingId",
                principalTable: "MarketplaceListings",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Membership rows regain links to the inviting user and the member user, each as a
            // separate constraint.
            migrationBuilder.AddForeignKey(
                name: "FK_OrganizationMemberships_AspNetUsers_InvitedById",
                table: "OrganizationMemberships",
                column: "InvitedById",
                principalTable: "AspNetUsers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_OrganizationMemberships_AspNetUsers_UserId",
                table: "OrganizationMemberships",
                column: "UserId",
                principalTable: "AspNetUsers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_OrganizationMemberships_Organizations_OrganizationId",
                table: "OrganizationMemberships",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // This key uses NoAction rather than Restrict. In EF Core both leave a delete of a
            // referenced LoanPolicies row to fail in the database. They differ only in when some
            // databases check the constraint.
            migrationBuilder.AddForeignKey(
                name: "FK_Organizations_LoanPolicies_LoanPolicyId",
                table: "Organizations",
                column: "LoanPolicyId",
                principalTable: "LoanPolicies",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);

            migrationBuilder.AddForeignKey(
                name: "FK_Photos_AspNetUsers_UploadedById",
                table: "Photos",
                column: "UploadedById",
                principalTable: "AspNetUsers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Photos to MarketplaceListings uses NoAction. Deleting a listing that photos still
            // point to is therefore refused by the database rather than clearing
            // MarketplaceListingId.
            migrationBuilder.AddForeignKey(
                name: "FK_Photos_MarketplaceListings_MarketplaceListingId",
                table: "Photos",
                column: "MarketplaceListingId",
                principalTable: "MarketplaceListings",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);

            migrationBuilder.AddForeignKey(
                name: "FK_Photos_Organizations_OrganizationId",
                table: "Photos",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // PublicPagePhotos keeps its name and now references Photos. A photo shown on a public
            // page cannot be deleted while that row exists.
            migrationBuilder.AddForeignKey(
                name: "FK_PublicPagePhotos_Photos_PhotoId",
                table: "PublicPagePhotos",
                column: "PhotoId",
                principalTable: "Photos",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_PublicRailroadPages_Organizations_OrganizationId",
                table: "PublicRailroadPages",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // QrCodes regains both keys, to Organizations and RollingStocks, with Restrict.
            migrationBuilder.AddForeignKey(
                name: "FK_QrCodes_Organizations_OrganizationId",
                table: "QrCodes",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_QrCodes_RollingStocks_RollingStockId",
                table: "QrCodes",
                column: "RollingStockId",
                principalTable: "RollingStocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // QrScans regains its keys, which are backed by the renamed QrScans indexes above.
            migrationBuilder.AddForeignKey(
                name: "FK_QrScans_Organizations_OrganizationId",
                table: "QrScans",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_QrScans_RollingStocks_RollingStockId",
                table: "QrScans",
                column: "RollingStockId",
                principalTable: "RollingStocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // This key uses SetNull. Deleting a location clears LocationId on the rolling stock
            // stored there instead of blocking the delete, which works only because LocationId can
            // hold null.
            migrationBuilder.AddForeignKey(
                name: "FK_RollingStocks_Locations_LocationId",
                table: "RollingStocks",
                column: "LocationId",
                principalTable: "Locations",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            migrationBuilder.AddForeignKey(
                name: "FK_RollingStocks_Organizations_OrganizationId",
                table: "RollingStocks",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // The RollingStocks self-reference uses NoAction. An item that other items name as
            // ParentItemId cannot be deleted until those children are detached.
            migrationBuilder.AddForeignKey(
                name: "FK_RollingStocks_RollingStocks_ParentItemId",
                table: "RollingStocks",
                column: "ParentItemId",
                principalTable: "RollingStocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);

            // The table's new word appears in the constraint name too. The OrganizationId column
            // keeps its name.
            migrationBuilder.AddForeignKey(
                name: "FK_OrganizationSubscriptions_Organizations_OrganizationId",
                table: "OrganizationSubscriptions",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // The subscription-to-plan link now runs between the renamed tables. A plan in use
            // cannot be deleted.
            migrationBuilder.AddForeignKey(
                name: "FK_OrganizationSubscriptions_SubscriptionPlans_SubscriptionPlanId",
                table: "OrganizationSubscriptions",
                column: "SubscriptionPlanId",
                principalTable: "SubscriptionPlans",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // ValuationHistories keeps its name. Only its principals' names change in these two
            // constraints.
            migrationBuilder.AddForeignKey(
                name: "FK_ValuationHistories_Organizations_OrganizationId",
                table: "ValuationHistories",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ValuationHistories_RollingStocks_RollingStockId",
                table: "ValuationHistories",
                column: "RollingStockId",
                principalTable: "RollingStocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // VisionAnalysisLogs regains three keys. Only this one, to Organizations, uses
            // Restrict.
            migrationBuilder.AddForeignKey(
                name: "FK_VisionAnalysisLogs_Organizations_OrganizationId",
                table: "VisionAnalysisLogs",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // SetNull here means deleting a photo keeps its analysis log rows and clears their
            // PhotoId, which requires PhotoId to be nullable.
            migrationBuilder.AddForeignKey(
                name: "FK_VisionAnalysisLogs_Photos_PhotoId",
                table: "VisionAnalysisLogs",
                column: "PhotoId",
                principalTable: "Photos",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            // This also uses SetNull, so deleting a rolling stock item clears RollingStockId on
            // its analysis logs instead of blocking the delete.
            migrationBuilder.AddForeignKey(
                name: "FK_VisionAnalysisLogs_RollingStocks_RollingStockId",
                table: "VisionAnalysisLogs",
                column: "RollingStockId",
                principalTable: "RollingStocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }
    }
}
