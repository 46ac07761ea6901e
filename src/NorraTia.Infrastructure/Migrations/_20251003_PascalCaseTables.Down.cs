/*
 * Rolls back a table-naming change in EF Core. Tables with capitalised names get lowercase names,
 * and names of more than one word are split with underscores. The method first drops every foreign
 * key that belongs to, or points at, one of the renamed tables, and then drops those tables'
 * primary keys. Next it renames the tables and their indexes. Finally it re-creates the primary
 * keys and then the foreign keys under names built from the new table names. The order matters: a
 * key cannot be dropped while a foreign key still depends on it, and each later call names tables
 * by their new names.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorraTia.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class _20251003_PascalCaseTables : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The first phase removes foreign keys only. EF Core names each constraint
            // FK_<dependent table>_<principal table>_<column>, so any key that touches a renamed
            // table ends up with a stale name. Every key dropped here is added back further down
            // with the same column and principal column. Only its name changes, and it now points
            // at the lowercase table. These drops also have to come first, because the primary
            // keys dropped below cannot go while a foreign key still references them.
            migrationBuilder.DropForeignKey(
                name: "FK_ApiKeys_Organizations_OrganizationId",
                table: "ApiKeys");

            // AspNetUsers itself keeps its name, but this key points at Organizations, which is
            // renamed. It is therefore dropped and later re-created as
            // FK_AspNetUsers_organizations_OrganizationId, again on the OrganizationId column.
            migrationBuilder.DropForeignKey(
                name: "FK_AspNetUsers_Organizations_OrganizationId",
                table: "AspNetUsers");

            // Documents is renamed and its principal AspNetUsers is not, so the key is rebuilt as
            // FK_documents_AspNetUsers_UploadedById. Both sides of a key can change the name, and
            // either one is enough to force a drop and re-add.
            migrationBuilder.DropForeignKey(
                name: "FK_Documents_AspNetUsers_UploadedById",
                table: "Documents");

            migrationBuilder.DropForeignKey(
                name: "FK_Documents_Organizations_OrganizationId",
                table: "Documents");

            // The column here is ClubId, not OrganizationId, yet it still references the
            // organizations key. The re-created constraint keeps that column:
            // FK_EquipmentLoans_organizations_ClubId.
            migrationBuilder.DropForeignKey(
                name: "FK_EquipmentLoans_Organizations_ClubId",
                table: "EquipmentLoans");

            migrationBuilder.DropForeignKey(
                name: "FK_EquipmentLoans_RollingStocks_RollingStockId",
                table: "EquipmentLoans");

            // KitItems is not renamed; only its principal RollingStocks becomes rolling_stocks.
            // The key must still be dropped before PK_RollingStocks can be removed.
            migrationBuilder.DropForeignKey(
                name: "FK_KitItems_RollingStocks_RollingStockId",
                table: "KitItems");

            migrationBuilder.DropForeignKey(
                name: "FK_Kits_Organizations_OrganizationId",
                table: "Kits");

            migrationBuilder.DropForeignKey(
                name: "FK_Layouts_Organizations_OrganizationId",
                table: "Layouts");

            // Here the reverse holds. The dependent LoanFees becomes loan_fees while its principal
            // EquipmentLoans keeps its name, so the new name is
            // FK_loan_fees_EquipmentLoans_LoanId.
            migrationBuilder.DropForeignKey(
                name: "FK_LoanFees_EquipmentLoans_LoanId",
                table: "LoanFees");

            // LoanPolicies keeps its name, but Organizations also holds a key pointing back at
            // LoanPolicies, dropped further down. Both directions between these two tables have to
            // be cleared.
            migrationBuilder.DropForeignKey(
                name: "FK_LoanPolicies_Organizations_ClubId",
                table: "LoanPolicies");

            migrationBuilder.DropForeignKey(
                name: "FK_LoanPurchases_EquipmentLoans_LoanId",
                table: "LoanPurchases");

            migrationBuilder.DropForeignKey(
                name: "FK_Loans_Organizations_OrganizationId",
                table: "Loans");

            // Loans has two keys, one to Organizations and one to RollingStocks, and both
            // principals are renamed. Each one is dropped and re-added separately.
            migrationBuilder.DropForeignKey(
                name: "FK_Loans_RollingStocks_RollingStockId",
                table: "Loans");

            migrationBuilder.DropForeignKey(
                name: "FK_LoanWaitlists_Organizations_OrganizationId",
                table: "LoanWaitlists");

            migrationBuilder.DropForeignKey(
                name: "FK_LoanWaitlists_RollingStocks_RollingStockId",
                table: "LoanWaitlists");

            // LocationHistories has two keys to Locations, one for FromLocationId and one for
            // ToLocationId. They differ only in the column part of the name, and both must go
            // before PK_Locations is dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_LocationHistories_Locations_FromLocationId",
                table: "LocationHistories");

            migrationBuilder.DropForeignKey(
                name: "FK_LocationHistories_Locations_ToLocationId",
                table: "LocationHistories");

            migrationBuilder.DropForeignKey(
                name: "FK_LocationHistories_Organizations_OrganizationId",
                table: "LocationHistories");

            migrationBuilder.DropForeignKey(
                name: "FK_LocationHistories_RollingStocks_RollingStockId",
                table: "LocationHistories");

            // This key points from Locations to Locations through ParentLocationId. Because it
            // references the table's own primary key, PK_Locations cannot be dropped until this
            // self-reference is removed.
            migrationBuilder.DropForeignKey(
                name: "FK_Locations_Locations_ParentLocationId",
                table: "Locations");

            migrationBuilder.DropForeignKey(
                name: "FK_Locations_Organizations_OrganizationId",
                table: "Locations");

            // MaintenanceLogDocuments references Documents, MaintenanceLogs and Organizations, all
            // of which are renamed along with the table itself. All three of its keys are
            // therefore rebuilt.
            migrationBuilder.DropForeignKey(
                name: "FK_MaintenanceLogDocuments_Documents_DocumentId",
                table: "MaintenanceLogDocuments");

            migrationBuilder.DropForeignKey(
                name: "FK_MaintenanceLogDocuments_MaintenanceLogs_MaintenanceLogId",
                table: "MaintenanceLogDocuments");

            migrationBuilder.DropForeignKey(
                name: "FK_MaintenanceLogDocuments_Organizations_OrganizationId",
                table: "MaintenanceLogDocuments");

            migrationBuilder.DropForeignKey(
                name: "FK_MaintenanceLogs_RollingStocks_RollingStockId",
                table: "MaintenanceLogs");

            // MarketplaceListings holds two separate keys into AspNetUsers, BuyerId and SellerId,
            // and they differ only by column. AspNetUsers is not renamed, but the listings table
            // is.
            migrationBuilder.DropForeignKey(
                name: "FK_MarketplaceListings_AspNetUsers_BuyerId",
                table: "MarketplaceListings");

            migrationBuilder.DropForeignKey(
                name: "FK_MarketplaceListings_AspNetUsers_SellerId",
                table: "MarketplaceListings");

            migrationBuilder.DropForeignKey(
                name: "FK_MarketplaceListings_Organizations_OrganizationId",
                table: "MarketplaceListings");

            migrationBuilder.DropForeignKey(
                name: "FK_MarketplaceListings_RollingStocks_RollingStockId",
                table: "MarketplaceListings");

            migrationBuilder.DropForeignKey(
                name: "FK_MarketplaceOffers_AspNetUsers_BuyerId",
                table: "MarketplaceOffers");

            migrationBuilder.DropForeignKey(
                name: "FK_MarketplaceOffers_AspNetUsers_OfferorId",
                table: "MarketplaceOffers");

            // MarketplaceOffers points at MarketplaceListings. This key has to go before
            // PK_MarketplaceListings can be dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_MarketplaceOffers_MarketplaceListings_ListingId",
                table: "MarketplaceOffers");

            migrationBuilder.DropForeignKey(
                name: "FK_MarketplaceOffers_Organizations_OrganizationId",
                table: "MarketplaceOffers");

            // MarketplacePurchases keeps its name. It appears here only because its principal,
            // MarketplaceListings, is renamed and loses its primary key.
            migrationBuilder.DropForeignKey(
                name: "FK_MarketplacePurchases_MarketplaceListings_ListingId",
                table: "MarketplacePurchases");

            migrationBuilder.DropForeignKey(
                name: "FK_OrganizationMemberships_AspNetUsers_InvitedById",
                table: "OrganizationMemberships");

            migrationBuilder.DropForeignKey(
                name: "FK_OrganizationMemberships_AspNetUsers_UserId",
                table: "OrganizationMemberships");

            migrationBuilder.DropForeignKey(
                name: "FK_OrganizationMemberships_Organizations_OrganizationId",
                table: "OrganizationMemberships");

            // Organizations is the dependent here and references LoanPolicies. It is re-created
            // later with ReferentialAction.NoAction, unlike the Restrict used on most keys in this
            // method.
            migrationBuilder.DropForeignKey(
                name: "FK_Organizations_LoanPolicies_LoanPolicyId",
                table: "Organizations");

            migrationBuilder.DropForeignKey(
                name: "FK_Photos_AspNetUsers_UploadedById",
                table: "Photos");

            // Photos points at MarketplaceListings through MarketplaceListingId. When it is added
            // back later, it also uses NoAction rather than Restrict.
            migrationBuilder.DropForeignKey(
                name: "FK_Photos_MarketplaceListings_MarketplaceListingId",
                table: "Photos");

            migrationBuilder.DropForeignKey(
                name: "FK_Photos_Organizations_OrganizationId",
                table: "Photos");

            // PublicPagePhotos keeps its name but references Photos. It is dropped so that
            // PK_Photos can be removed.
            migrationBuilder.DropForeignKey(
                name: "FK_PublicPagePhotos_Photos_PhotoId",
                table: "PublicPagePhotos");

            migrationBuilder.DropForeignKey(
                name: "FK_PublicRailroadPages_Organizations_OrganizationId",
                table: "PublicRailroadPages");

            migrationBuilder.DropForeignKey(
                name: "FK_QrCodes_Organizations_OrganizationId",
                table: "QrCodes");

            migrationBuilder.DropForeignKey(
                name: "FK_QrCodes_RollingStocks_RollingStockId",
                table: "QrCodes");

            migrationBuilder.DropForeignKey(
                name: "FK_QrScans_Organizations_OrganizationId",
                table: "QrScans");

            migrationBuilder.DropForeignKey(
                name: "FK_QrScans_RollingStocks_RollingStockId",
                table: "QrScans");

            // When this key from RollingStocks to Locations is re-created later, it uses SetNull.
            // That only works while RollingStocks.LocationId accepts nulls.
            migrationBuilder.DropForeignKey(
                name: "FK_RollingStocks_Locations_LocationId",
                table: "RollingStocks");

            migrationBuilder.DropForeignKey(
                name: "FK_RollingStocks_Organizations_OrganizationId",
                table: "RollingStocks");

            // This is a self-reference on RollingStocks through ParentItemId. Like the one on
            // Locations, it blocks dropping PK_RollingStocks until it is gone.
            migrationBuilder.DropForeignKey(
                name: "FK_RollingStocks_RollingStocks_ParentItemId",
                table: "RollingStocks");

            // OrganizationSubscriptions is renamed to user_subscriptions, not to a direct
            // snake-case form of its own name. That is why its re-created keys begin with
            // FK_user_subscriptions_.
            migrationBuilder.DropForeignKey(
                name: "FK_OrganizationSubscriptions_Organizations_OrganizationId",
                table: "OrganizationSubscriptions");

            migrationBuilder.DropForeignKey(
                name: "FK_OrganizationSubscriptions_SubscriptionPlans_SubscriptionPlanId",
                table: "OrganizationSubscriptions");

            migrationBuilder.DropForeignKey(
                name: "FK_ValuationHistories_Organizations_OrganizationId",
                table: "ValuationHistories");

            migrationBuilder.DropForeignKey(
                name: "FK_ValuationHistories_RollingStocks_RollingStockId",
                table: "ValuationHistories");

            // VisionAnalysisLogs references Organizations, Photos and RollingStocks. When
            // re-created, the keys to Photos and RollingStocks use SetNull, while the one to
            // Organizations uses Restrict.
            migrationBuilder.DropForeignKey(
                name: "FK_VisionAnalysisLogs_Organizations_OrganizationId",
                table: "VisionAnalysisLogs");

            migrationBuilder.DropForeignKey(
                name: "FK_VisionAnalysisLogs_Photos_PhotoId",
                table: "VisionAnalysisLogs");

            // This is the last foreign key drop. From here on, none of the foreign keys in this
            // method references any of the primary keys dropped next.
            migrationBuilder.DropForeignKey(
                name: "FK_VisionAnalysisLogs_RollingStocks_RollingStockId",
                table: "VisionAnalysisLogs");

            // The second phase drops the primary key of each table that is about to be renamed. A
            // table rename leaves constraint names unchanged. Dropping the keys and adding them
            // back later gives them names that follow EF Core's PK_<table> pattern for the new
            // table names, so PK_Photos becomes PK_photos.
            migrationBuilder.DropPrimaryKey(
                name: "PK_Photos",
                table: "Photos");

            migrationBuilder.DropPrimaryKey(
                name: "PK_Organizations",
                table: "Organizations");

            migrationBuilder.DropPrimaryKey(
                name: "PK_Locations",
                table: "Locations");

            migrationBuilder.DropPrimaryKey(
                name: "PK_Layouts",
                table: "Layouts");

            migrationBuilder.DropPrimaryKey(
                name: "PK_Documents",
                table: "Documents");

            // None of the foreign keys dropped above involves WaitlistEntries. Only its primary
            // key is dropped and re-created in this method, and no index on it is renamed.
            migrationBuilder.DropPrimaryKey(
                name: "PK_WaitlistEntries",
                table: "WaitlistEntries");

            migrationBuilder.DropPrimaryKey(
                name: "PK_VisionAnalysisLogs",
                table: "VisionAnalysisLogs");

            // The key is dropped under its current name, PK_OrganizationSubscriptions, and later
            // re-added as PK_user_subscriptions once the table has that name.
            migrationBuilder.DropPrimaryKey(
                name: "PK_OrganizationSubscriptions",
                table: "OrganizationSubscriptions");

            migrationBuilder.DropPrimaryKey(
                name: "PK_SubscriptionPlans",
                table: "SubscriptionPlans");

            migrationBuilder.DropPrimaryKey(
                name: "PK_RollingStocks",
                table: "RollingStocks");

            migrationBuilder.DropPrimaryKey(
                name: "PK_QrScans",
                table: "QrScans");

            migrationBuilder.DropPrimaryKey(
                name: "PK_OrganizationMemberships",
                table: "OrganizationMemberships");

            migrationBuilder.DropPrimaryKey(
                name: "PK_MarketplaceOffers",
                table: "MarketplaceOffers");

            migrationBuilder.DropPrimaryKey(
                name: "PK_MarketplaceListings",
                table: "MarketplaceListings");

            migrationBuilder.DropPrimaryKey(
                name: "PK_MaintenanceLogs",
                table: "MaintenanceLogs");

            migrationBuilder.DropPrimaryKey(
                name: "PK_MaintenanceLogDocuments",
                table: "MaintenanceLogDocuments");

            migrationBuilder.DropPrimaryKey(
                name: "PK_LoanPurchases",
                table: "LoanPurchases");

            // This is the last primary key drop. From this point, none of the tables being renamed
            // has a primary key until the re-creation phase.
            migrationBuilder.DropPrimaryKey(
                name: "PK_LoanFees",
                table: "LoanFees");

            // The third phase renames the tables in place, so rows, columns and indexes stay with
            // each table. After this call, every later operation must refer to the table as
            // photos, not Photos.
            migrationBuilder.RenameTable(
                name: "Photos",
                newName: "photos");

            migrationBuilder.RenameTable(
                name: "Organizations",
                newName: "organizations");

            migrationBuilder.RenameTable(
                name: "Locations",
                newName: "locations");

            migrationBuilder.RenameTable(
                name: "Layouts",
                newName: "layouts");

            migrationBuilder.RenameTable(
                name: "Documents",
                newName: "documents");

            // Names with more than one word are split at each capital and joined by underscores,
            // all lower case. For example, WaitlistEntries becomes waitlist_entries.
            migrationBuilder.RenameTable(
                name: "WaitlistEntries",
                newName: "waitlist_entries");

            migrationBuilder.RenameTable(
                name: "VisionAnalysisLogs",
                newName: "vision_analysis_logs");

            // This rename does not follow the split-and-lowercase pattern:
            // OrganizationSubscriptions becomes user_subscriptions. Every later reference to the
            // table, including index, primary key and foreign key names, uses user_subscriptions.
            migrationBuilder.RenameTable(
                name: "OrganizationSubscriptions",
                newName: "user_subscriptions");

            migrationBuilder.RenameTable(
                name: "SubscriptionPlans",
                newName: "subscription_plans");

            // RollingStocks becomes rolling_stocks. Later calls use this name both as an index
            // prefix and as a principal table for many foreign keys, so it must match exactly.
            migrationBuilder.RenameTable(
                name: "RollingStocks",
                newName: "rolling_stocks");

            migrationBuilder.RenameTable(
                name: "QrScans",
                newName: "qr_scans");

            migrationBuilder.RenameTable(
                name: "OrganizationMemberships",
                newName: "organization_memberships");

            migrationBuilder.RenameTable(
                name: "MarketplaceOffers",
                newName: "marketplace_offers");

            migrationBuilder.RenameTable(
                name: "MarketplaceListings",
                newName: "marketplace_listings");

            migrationBuilder.RenameTable(
                name: "MaintenanceLogs",
                newName: "maintenance_logs");

            migrationBuilder.RenameTable(
                name: "MaintenanceLogDocuments",
                newName: "maintenance_log_documents");

            migrationBuilder.RenameTable(
                name: "LoanPurchases",
                newName: "loan_purchases");

            // This is the last table rename. Every table that lost its primary key above now has
            // its lowercase name.
            migrationBuilder.RenameTable(
                name: "LoanFees",
                newName: "loan_fees");

            // The fourth phase renames indexes. Each table argument already gives the lowercase
            // name, so these calls depend on the table renames above having run first. Only the
            // table part of each index name changes; the column list stays the same. For example,
            // IX_Photos_UploadedById becomes IX_photos_UploadedById.
            migrationBuilder.RenameIndex(
                name: "IX_Photos_UploadedById",
                table: "photos",
                newName: "IX_photos_UploadedById");

            migrationBuilder.RenameIndex(
                name: "IX_Photos_RequiresReview",
                table: "photos",
                newName: "IX_photos_RequiresReview");

            migrationBuilder.RenameIndex(
                name: "IX_Photos_OrganizationId",
                table: "photos",
                newName: "IX_photos_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_Photos_MarketplaceListingId",
                table: "photos",
                newName: "IX_photos_MarketplaceListingId");

            migrationBuilder.RenameIndex(
                name: "IX_Photos_IsPrimary",
                table: "photos",
                newName: "IX_photos_IsPrimary");

            migrationBuilder.RenameIndex(
                name: "IX_Photos_EntityType_EntityId",
                table: "photos",
                newName: "IX_photos_EntityType_EntityId");

            migrationBuilder.RenameIndex(
                name: "IX_Photos_DeletedAt",
                table: "photos",
                newName: "IX_photos_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_Photos_CreatedAt",
                table: "photos",
                newName: "IX_photos_CreatedAt");

            // These indexes belong to organizations. Each keeps its column suffix, such as
            // TrialEndDate, and swaps only the Organizations prefix for organizations.
            migrationBuilder.RenameIndex(
                name: "IX_Organizations_TrialEndDate",
                table: "organizations",
                newName: "IX_organizations_TrialEndDate");

            migrationBuilder.RenameIndex(
                name: "IX_Organizations_StripeCustomerId",
                table: "organizations",
                newName: "IX_organizations_StripeCustomerId");

            migrationBuilder.RenameIndex(
                name: "IX_Organizations_Slug",
                table: "organizations",
                newName: "IX_organizations_Slug");

            migrationBuilder.RenameIndex(
                name: "IX_Organizations_LoanPolicyId",
                table: "organizations",
                newName: "IX_organizations_LoanPolicyId");

            migrationBuilder.RenameIndex(
                name: "IX_Organizations_Email",
                table: "organizations",
                newName: "IX_organizations_Email");

            migrationBuilder.RenameIndex(
                name: "IX_Organizations_DeletedAt",
                table: "organizations",
                newName: "IX_organizations_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_Organizations_CreatedAt",
                table: "organizations",
                newName: "IX_organizations_CreatedAt");

            migrationBuilder.RenameIndex(
                name: "IX_Organizations_AccountStatus",
                table: "organizations",
                newName: "IX_organizations_AccountStatus");

            migrationBuilder.RenameIndex(
                name: "IX_Locations_Type",
                table: "locations",
                newName: "IX_locations_Type");

            migrationBuilder.RenameIndex(
                name: "IX_Locations_ParentLocationId",
                table: "locations",
                newName: "IX_locations_ParentLocationId");

            // For an index on more than one column, the column list is kept whole.
            // IX_Locations_OrganizationId_Code becomes IX_locations_OrganizationId_Code, and the
            // columns stay in the same order.
            migrationBuilder.RenameIndex(
                name: "IX_Locations_OrganizationId_Code",
                table: "locations",
                newName: "IX_locations_OrganizationId_Code");

            migrationBuilder.RenameIndex(
                name: "IX_Locations_OrganizationId",
                table: "locations",
                newName: "IX_locations_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_Locations_IsActive",
                table: "locations",
                newName: "IX_locations_IsActive");

            migrationBuilder.RenameIndex(
                name: "IX_Locations_DeletedAt",
                table: "locations",
                newName: "IX_locations_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_Locations_CreatedAt",
                table: "locations",
                newName: "IX_locations_CreatedAt");

            // The layouts indexes are renamed just like the others. The foreign key from layouts
            // to organizations comes back in the last phase.
            migrationBuilder.RenameIndex(
                name: "IX_Layouts_Status",
                table: "layouts",
                newName: "IX_layouts_Status");

            migrationBuilder.RenameIndex(
                name: "IX_Layouts_OrganizationId",
                table: "layouts",
                newName: "IX_layouts_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_Layouts_DeletedAt",
                table: "layouts",
                newName: "IX_layouts_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_Layouts_CreatedAt",
                table: "layouts",
                newName: "IX_layouts_CreatedAt");

            migrationBuilder.RenameIndex(
                name: "IX_Documents_UploadedById",
                table: "documents",
                newName: "IX_documents_UploadedById");

            migrationBuilder.RenameIndex(
                name: "IX_Documents_Type",
                table: "documents",
                newName: "IX_documents_Type");

            migrationBuilder.RenameIndex(
                name: "IX_Documents_Status",
                table: "documents",
                newName: "IX_documents_Status");

            migrationBuilder.RenameIndex(
                name: "IX_Documents_PublicId",
                table: "documents",
                newName: "IX_documents_PublicId");

            migrationBuilder.RenameIndex(
                name: "IX_Documents_OrganizationId",
                table: "documents",
                newName: "IX_documents_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_Documents_DeletedAt",
                table: "documents",
                newName: "IX_documents_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_Documents_CreatedAt",
                table: "documents",
                newName: "IX_documents_CreatedAt");

            // The prefix takes the underscored table name. VisionAnalysisLogs becomes
            // vision_analysis_logs, so IX_VisionAnalysisLogs_PhotoId becomes
            // IX_vision_analysis_logs_PhotoId.
            migrationBuilder.RenameIndex(
                name: "IX_VisionAnalysisLogs_RollingStockId",
                table: "vision_analysis_logs",
                newName: "IX_vision_analysis_logs_RollingStockId");

            migrationBuilder.RenameIndex(
                name: "IX_VisionAnalysisLogs_PhotoId",
                table: "vision_analysis_logs",
                newName: "IX_vision_analysis_logs_PhotoId");

            migrationBuilder.RenameIndex(
                name: "IX_VisionAnalysisLogs_OrganizationId",
                table: "vision_analysis_logs",
                newName: "IX_vision_analysis_logs_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_VisionAnalysisLogs_CreatedAt",
                table: "vision_analysis_logs",
                newName: "IX_vision_analysis_logs_CreatedAt");

            // These index names follow the non-mechanical table rename.
            // IX_OrganizationSubscriptions_SubscriptionPlanId becomes
            // IX_user_subscriptions_SubscriptionPlanId, and the table argument is
            // user_subscriptions.
            migrationBuilder.RenameIndex(
                name: "IX_OrganizationSubscriptions_SubscriptionPlanId",
                table: "user_subscriptions",
                newName: "IX_user_subscriptions_SubscriptionPlanId");

            migrationBuilder.RenameIndex(
                name: "IX_OrganizationSubscriptions_StripeSubscriptionId",
                table: "user_subscriptions",
                newName: "IX_user_subscriptions_StripeSubscriptionId");

            // This index covers two columns. Only the prefix changes, so the name becomes
            // IX_user_subscriptions_Status_CurrentPeriodEnd.
            migrationBuilder.RenameIndex(
                name: "IX_OrganizationSubscriptions_Status_CurrentPeriodEnd",
                table: "user_subscriptions",
                newName: "IX_user_subscriptions_Status_CurrentPeriodEnd");

            migrationBuilder.RenameIndex(
                name: "IX_OrganizationSubscriptions_Status",
                table: "user_subscriptions",
                newName: "IX_user_subscriptions_Status");

            migrationBuilder.RenameIndex(
                name: "IX_OrganizationSubscriptions_OrganizationId",
                table: "user_subscriptions",
                newName: "IX_user_subscriptions_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_OrganizationSubscriptions_DeletedAt",
                table: "user_subscriptions",
                newName: "IX_user_subscriptions_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_OrganizationSubscriptions_CreatedAt",
                table: "user_subscriptions",
                newName: "IX_user_subscriptions_CreatedAt");

            // The subscription_plans indexes take their new prefix from the table rename. The
            // foreign key from user_subscriptions to this table is re-created at the end.
            migrationBuilder.RenameIndex(
                name: "IX_SubscriptionPlans_StripeMonthlyPriceId",
                table: "subscription_plans",
                newName: "IX_subscription_plans_StripeMonthlyPriceId");

            migrationBuilder.RenameIndex(
                name: "IX_SubscriptionPlans_StripeAnnualPriceId",
                table: "subscription_plans",
                newName: "IX_subscription_plans_StripeAnnualPriceId");

            migrationBuilder.RenameIndex(
                name: "IX_SubscriptionPlans_Name",
                table: "subscription_plans",
                newName: "IX_subscription_plans_Name");

            migrationBuilder.RenameIndex(
                name: "IX_SubscriptionPlans_IsActive",
                table: "subscription_plans",
                newName: "IX_subscription_plans_IsActive");

            migrationBuilder.RenameIndex(
                name: "IX_SubscriptionPlans_DeletedAt",
                table: "subscription_plans",
                newName: "IX_subscription_plans_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_SubscriptionPlans_CreatedAt",
                table: "subscription_plans",
                newName: "IX_subscription_plans_CreatedAt");

            // The rolling_stocks indexes are renamed here. They include ParentItemId and
            // LocationId, which are the columns of the self-reference and of the SetNull key
            // re-created later.
            migrationBuilder.RenameIndex(
                name: "IX_RollingStocks_Type",
                table: "rolling_stocks",
                newName: "IX_rolling_stocks_Type");

            migrationBuilder.RenameIndex(
                name: "IX_RollingStocks_RoadName_RoadNumber",
                table: "rolling_stocks",
                newName: "IX_rolling_stocks_RoadName_RoadNumber");

            migrationBuilder.RenameIndex(
                name: "IX_RollingStocks_ReportingMark",
                table: "rolling_stocks",
                newName: "IX_rolling_stocks_ReportingMark");

            migrationBuilder.RenameIndex(
                name: "IX_RollingStocks_QrCodeId",
                table: "rolling_stocks",
                newName: "IX_rolling_stocks_QrCodeId");

            migrationBuilder.RenameIndex(
                name: "IX_RollingStocks_ParentItemId",
                table: "rolling_stocks",
                newName: "IX_rolling_stocks_ParentItemId");

            migrationBuilder.RenameIndex(
                name: "IX_RollingStocks_OrganizationId",
                table: "rolling_stocks",
                newName: "IX_rolling_stocks_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_RollingStocks_LocationId",
                table: "rolling_stocks",
                newName: "IX_rolling_stocks_LocationId");

            migrationBuilder.RenameIndex(
                name: "IX_RollingStocks_JmriId",
                table: "rolling_stocks",
                newName: "IX_rolling_stocks_JmriId");

            migrationBuilder.RenameIndex(
                name: "IX_RollingStocks_ITrainId",
                table: "rolling_stocks",
                newName: "IX_rolling_stocks_ITrainId");

            migrationBuilder.RenameIndex(
                name: "IX_RollingStocks_DeletedAt",
                table: "rolling_stocks",
                newName: "IX_rolling_stocks_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_RollingStocks_CreatedAt",
                table: "rolling_stocks",
                newName: "IX_rolling_stocks_CreatedAt");

            migrationBuilder.RenameIndex(
                name: "IX_RollingStocks_Condition",
                table: "rolling_stocks",
                newName: "IX_rolling_stocks_Condition");

            migrationBuilder.RenameIndex(
                name: "IX_QrScans_ScannedByUserId",
                table: "qr_scans",
                newName: "IX_qr_scans_ScannedByUserId");

            migrationBuilder.RenameIndex(
                name: "IX_QrScans_ScanDateTime",
                table: "qr_scans",
                newName: "IX_qr_scans_ScanDateTime");

            // This composite index keeps both of its columns in the name:
            // IX_qr_scans_RollingStockId_ScanDateTime.
            migrationBuilder.RenameIndex(
                name: "IX_QrScans_RollingStockId_ScanDateTime",
                table: "qr_scans",
                newName: "IX_qr_scans_RollingStockId_ScanDateTime");

            migrationBuilder.RenameIndex(
                name: "IX_QrScans_RollingStockId",
                table: "qr_scans",
                newName: "IX_qr_scans_RollingStockId");

            migrationBuilder.RenameIndex(
                name: "IX_QrScans_QrCodeId",
                table: "qr_scans",
                newName: "IX_qr_scans_QrCodeId");

            migrationBuilder.RenameIndex(
                name: "IX_QrScans_OrganizationId_ScanDateTime",
                table: "qr_scans",
                newName: "IX_qr_scans_OrganizationId_ScanDateTime");

            migrationBuilder.RenameIndex(
                name: "IX_QrScans_OrganizationId",
                table: "qr_scans",
                newName: "IX_qr_scans_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_QrScans_DeletedAt",
                table: "qr_scans",
                newName: "IX_qr_scans_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_QrScans_CreatedAt",
                table: "qr_scans",
                newName: "IX_qr_scans_CreatedAt");

            migrationBuilder.RenameIndex(
                name: "IX_OrganizationMemberships_UserId",
                table: "organization_memberships",
                newName: "IX_organization_memberships_UserId");

            migrationBuilder.RenameIndex(
                name: "IX_OrganizationMemberships_Role",
                table: "organization_memberships",
                newName: "IX_organization_memberships_Role");

            // IX_organization_memberships_OrganizationId_UserId keeps the same pair of columns.
            // The rename changes only the name, not what the index covers.
            migrationBuilder.RenameIndex(
                name: "IX_OrganizationMemberships_OrganizationId_UserId",
                table: "organization_memberships",
                newName: "IX_organization_memberships_OrganizationId_UserId");

            migrationBuilder.RenameIndex(
                name: "IX_OrganizationMemberships_IsPrimary",
                table: "organization_memberships",
                newName: "IX_organization_memberships_IsPrimary");

            migrationBuilder.RenameIndex(
                name: "IX_OrganizationMemberships_InvitedById",
                table: "organization_memberships",
                newName: "IX_organization_memberships_InvitedById");

            migrationBuilder.RenameIndex(
                name: "IX_OrganizationMemberships_DeletedAt",
                table: "organization_memberships",
                newName: "IX_organization_memberships_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_OrganizationMemberships_CreatedAt",
                table: "organization_memberships",
                newName: "IX_organization_memberships_CreatedAt");

            // These are the marketplace_offers indexes, including the composite Status_ExpiresAt,
            // each renamed by swapping the MarketplaceOffers prefix.
            migrationBuilder.RenameIndex(
                name: "IX_MarketplaceOffers_Status_ExpiresAt",
                table: "marketplace_offers",
                newName: "IX_marketplace_offers_Status_ExpiresAt");

            migrationBuilder.RenameIndex(
                name: "IX_MarketplaceOffers_Status",
                table: "marketplace_offers",
                newName: "IX_marketplace_offers_Status");

            migrationBuilder.RenameIndex(
                name: "IX_MarketplaceOffers_OrganizationId",
                table: "marketplace_offers",
                newName: "IX_marketplace_offers_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_MarketplaceOffers_OfferorId",
                table: "marketplace_offers",
                newName: "IX_marketplace_offers_OfferorId");

            migrationBuilder.RenameIndex(
                name: "IX_MarketplaceOffers_ListingId",
                table: "marketplace_offers",
                newName: "IX_marketplace_offers_ListingId");

            migrationBuilder.RenameIndex(
                name: "IX_MarketplaceOffers_DeletedAt",
                table: "marketplace_offers",
                newName: "IX_marketplace_offers_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_MarketplaceOffers_CreatedAt",
                table: "marketplace_offers",
                newName: "IX_marketplace_offers_CreatedAt");

            migrationBuilder.RenameIndex(
                name: "IX_MarketplaceOffers_BuyerId",
                table: "marketplace_offers",
                newName: "IX_marketplace_offers_BuyerId");

            migrationBuilder.RenameIndex(
                name: "IX_MarketplaceListings_Status_ActiveFrom",
                table: "marketplace_listings",
                newName: "IX_marketplace_listings_Status_ActiveFrom");

            migrationBuilder.RenameIndex(
                name: "IX_MarketplaceListings_Status",
                table: "marketplace_listings",
                newName: "IX_marketplace_listings_Status");

            migrationBuilder.RenameIndex(
                name: "IX_MarketplaceListings_SellerId",
                table: "marketplace_listings",
                newName: "IX_marketplace_listings_SellerId");

            migrationBuilder.RenameIndex(
                name: "IX_MarketplaceListings_RollingStockId",
                table: "marketplace_listings",
                newName: "IX_marketplace_listings_RollingStockId");

            migrationBuilder.RenameIndex(
                name: "IX_MarketplaceListings_OrganizationId",
                table: "marketplace_listings",
                newName: "IX_marketplace_listings_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_MarketplaceListings_DeletedAt",
                table: "marketplace_listings",
                newName: "IX_marketplace_listings_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_MarketplaceListings_CreatedAt",
                table: "marketplace_listings",
                newName: "IX_marketplace_listings_CreatedAt");

            migrationBuilder.RenameIndex(
                name: "IX_MarketplaceListings_BuyerId",
                table: "marketplace_listings",
                newName: "IX_marketplace_listings_BuyerId");

            migrationBuilder.RenameIndex(
                name: "IX_MarketplaceListings_AskingPriceCents",
                table: "marketplace_listings",
                newName: "IX_marketplace_listings_AskingPriceCents");

            migrationBuilder.RenameIndex(
                name: "IX_MaintenanceLogs_Type",
                table: "maintenance_logs",
                newName: "IX_maintenance_logs_Type");

            migrationBuilder.RenameIndex(
                name: "IX_MaintenanceLogs_RollingStockId",
                table: "maintenance_logs",
                newName: "IX_maintenance_logs_RollingStockId");

            migrationBuilder.RenameIndex(
                name: "IX_MaintenanceLogs_PerformedAt",
                table: "maintenance_logs",
                newName: "IX_maintenance_logs_PerformedAt");

            migrationBuilder.RenameIndex(
                name: "IX_MaintenanceLogs_OrganizationId",
                table: "maintenance_logs",
                newName: "IX_maintenance_logs_OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_MaintenanceLogs_DeletedAt",
                table: "maintenance_logs",
                newName: "IX_maintenance_logs_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_MaintenanceLogs_CreatedAt",
                table: "maintenance_logs",
                newName: "IX_maintenance_logs_CreatedAt");

            migrationBuilder.RenameIndex(
                name: "IX_MaintenanceLogDocuments_OrganizationId",
                table: "maintenance_log_documents",
                newName: "IX_maintenance_log_documents_OrganizationId");

            // This composite index keeps MaintenanceLogId followed by DocumentId, and only its
            // table prefix changes.
            migrationBuilder.RenameIndex(
                name: "IX_MaintenanceLogDocuments_MaintenanceLogId_DocumentId",
                table: "maintenance_log_documents",
                newName: "IX_maintenance_log_documents_MaintenanceLogId_DocumentId");

            migrationBuilder.RenameIndex(
                name: "IX_MaintenanceLogDocuments_DocumentId",
                table: "maintenance_log_documents",
                newName: "IX_maintenance_log_documents_DocumentId");

            migrationBuilder.RenameIndex(
                name: "IX_MaintenanceLogDocuments_DeletedAt",
                table: "maintenance_log_documents",
                newName: "IX_maintenance_log_documents_DeletedAt");

            migrationBuilder.RenameIndex(
                name: "IX_MaintenanceLogDocuments_CreatedAt",
                table: "maintenance_log_documents",
                newName: "IX_maintenance_log_documents_CreatedAt");

            migrationBuilder.RenameIndex(
                name: "IX_LoanPurchases_PurchaseDate",
                table: "loan_purchases",
                newName: "IX_loan_purchases_PurchaseDate");

            migrationBuilder.RenameIndex(
                name: "IX_LoanPurchases_LoanId",
                table: "loan_purchases",
                newName: "IX_loan_purchases_LoanId");

            // The last index renames belong to loan_fees. After these, every index renamed here
            // carries its table's new lowercase name.
            migrationBuilder.RenameIndex(
                name: "IX_LoanFees_LoanId",
                table: "loan_fees",
                newName: "IX_loan_fees_LoanId");

            migrationBuilder.RenameIndex(
                name: "IX_LoanFees_DateApplied",
                table: "loan_fees",
                newName: "IX_loan_fees_DateApplied");

            // The fifth phase adds back a primary key on Id for each renamed table, under a name
            // built from the new table name. This must come after the table renames, because the
            // table argument is lowercase. It must also come before the foreign keys below, which
            // need their principal key to exist.
            migrationBuilder.AddPrimaryKey(
                name: "PK_photos",
                table: "photos",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_organizations",
                table: "organizations",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_locations",
                table: "locations",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_layouts",
                table: "layouts",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_documents",
                table: "documents",
                column: "Id");

            // This restores the waitlist_entries key. It was dropped under the name
            // PK_WaitlistEntries and comes back as PK_waitlist_entries on the same Id column.
            migrationBuilder.AddPrimaryKey(
                name: "PK_waitlist_entries",
                table: "waitlist_entries",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_vision_analysis_logs",
                table: "vision_analysis_logs",
                column: "Id");

            // The key name follows the table's new name, so it becomes PK_user_subscriptions
            // rather than a name derived from OrganizationSubscriptions.
            migrationBuilder.AddPrimaryKey(
                name: "PK_user_subscriptions",
                table: "user_subscriptions",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_subscription_plans",
                table: "subscription_plans",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_rolling_stocks",
                table: "rolling_stocks",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_qr_scans",
                table: "qr_scans",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_organization_memberships",
                table: "organization_memberships",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_marketplace_offers",
                table: "marketplace_offers",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_marketplace_listings",
                table: "marketplace_listings",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_maintenance_logs",
                table: "maintenance_logs",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_maintenance_log_documents",
                table: "maintenance_log_documents",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_loan_purchases",
                table: "loan_purchases",
                column: "Id");

            // This is the last primary key. After it, every principal table that the foreign keys
            // below refer to has a key on Id again.
            migrationBuilder.AddPrimaryKey(
                name: "PK_loan_fees",
                table: "loan_fees",
                column: "Id");

            // The last phase re-creates the foreign keys dropped at the start, under names built
            // from the current table names. Most use ReferentialAction.Restrict, which refuses to
            // delete a referenced row while dependents point at it. The exceptions use NoAction or
            // SetNull and are marked where they occur.
            migrationBuilder.AddForeignKey(
                name: "FK_ApiKeys_organizations_OrganizationId",
                table: "ApiKeys",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_AspNetUsers_organizations_OrganizationId",
                table: "AspNetUsers",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_documents_AspNetUsers_UploadedById",
                table: "documents",
                column: "UploadedById",
                principalTable: "AspNetUsers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_documents_organizations_OrganizationId",
                table: "documents",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // This is an example of how the new name is built. The dependent EquipmentLoans is
            // unchanged, the principal is now organizations, and the column is ClubId, giving
            // FK_EquipmentLoans_organizations_ClubId.
            migrationBuilder.AddForeignKey(
                name: "FK_EquipmentLoans_organizations_ClubId",
                table: "EquipmentLoans",
                column: "ClubId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_EquipmentLoans_rolling_stocks_RollingStockId",
                table: "EquipmentLoans",
                column: "RollingStockId",
                principalTable: "rolling_stocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_KitItems_rolling_stocks_RollingStockId",
                table: "KitItems",
                column: "RollingStockId",
                principalTable: "rolling_stocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_Kits_organizations_OrganizationId",
                table: "Kits",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_layouts_organizations_OrganizationId",
                table: "layouts",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // The dependent table is now loan_fees, while its principal EquipmentLoans keeps its
            // original name. That combination produces FK_loan_fees_EquipmentLoans_LoanId.
            migrationBuilder.AddForeignKey(
                name: "FK_loan_fees_EquipmentLoans_LoanId",
                table: "loan_fees",
                column: "LoanId",
                principalTable: "EquipmentLoans",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_loan_purchases_EquipmentLoans_LoanId",
                table: "loan_purchases",
                column: "LoanId",
                principalTable: "EquipmentLoans",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_LoanPolicies_organizations_ClubId",
                table: "LoanPolicies",
                column: "ClubId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_Loans_organizations_OrganizationId",
                table: "Loans",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_Loans_rolling_stocks_RollingStockId",
                table: "Loans",
                column: "RollingStockId",
                principalTable: "rolling_stocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_LoanWaitlists_organizations_OrganizationId",
                table: "LoanWaitlists",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_LoanWaitlists_rolling_stocks_RollingStockId",
                table: "LoanWaitlists",
                column: "RollingStockId",
                principalTable: "rolling_stocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // LocationHistories gets two separate keys into locations, for FromLocationId and
            // ToLocationId. Both use Restrict, so a location referenced as either end cannot be
            // deleted.
            migrationBuilder.AddForeignKey(
                name: "FK_LocationHistories_locations_FromLocationId",
                table: "LocationHistories",
                column: "FromLocationId",
                principalTable: "locations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_LocationHistories_locations_ToLocationId",
                table: "LocationHistories",
                column: "ToLocationId",
                principalTable: "locations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_LocationHistories_organizations_OrganizationId",
                table: "LocationHistories",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_LocationHistories_rolling_stocks_RollingStockId",
                table: "LocationHistories",
                column: "RollingStockId",
                principalTable: "rolling_stocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // This re-creates the self-reference on locations with Restrict, so a location that
            // still has child locations cannot be deleted.
            migrationBuilder.AddForeignKey(
                name: "FK_locations_locations_ParentLocationId",
                table: "locations",
                column: "ParentLocationId",
                principalTable: "locations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_locations_organizations_OrganizationId",
                table: "locations",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_maintenance_log_documents_documents_DocumentId",
                table: "maintenance_log_documents",
                column: "DocumentId",
                principalTable: "documents",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_maintenance_log_documents_maintenance_logs_MaintenanceLogId",
                table: "maintenance_log_documents",
                column: "MaintenanceLogId",
                principalTable: "maintenance_logs",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_maintenance_log_documents_organizations_OrganizationId",
                table: "maintenance_log_documents",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_maintenance_logs_rolling_stocks_RollingStockId",
                table: "maintenance_logs",
                column: "RollingStockId",
                principalTable: "rolling_stocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_marketplace_listings_AspNetUsers_BuyerId",
                table: "marketplace_listings",
                column: "BuyerId",
                principalTable: "AspNetUsers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_marketplace_listings_AspNetUsers_SellerId",
                table: "marketplace_listings",
                column: "SellerId",
                principalTable: "AspNetUsers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_marketplace_listings_organizations_OrganizationId",
                table: "marketplace_listings",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_marketplace_listings_rolling_stocks_RollingStockId",
                table: "marketplace_listings",
                column: "RollingStockId",
                principalTable: "rolling_stocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_marketplace_offers_AspNetUsers_BuyerId",
                table: "marketplace_offers",
                column: "BuyerId",
                principalTable: "AspNetUsers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_marketplace_offers_AspNetUsers_OfferorId",
                table: "marketplace_offers",
                column: "OfferorId",
                principalTable: "AspNetUsers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_marketplace_offers_marketplace_listings_ListingId",
                table: "marketplace_offers",
                column: "ListingId",
                principalTable: "marketplace_listings",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_marketplace_offers_organizations_OrganizationId",
                table: "marketplace_offers",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_MarketplacePurchases_marketplace_listings_ListingId",
                table: "MarketplacePurchases",
                column: "ListingId",
                principalTable: "marketplace_listings",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_organization_memberships_AspNetUsers_InvitedById",
                table: "organization_memberships",
                column: "InvitedById",
                principalTable: "AspNetUsers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_organization_memberships_AspNetUsers_UserId",
                table: "organization_memberships",
                column: "UserId",
                principalTable: "AspNetUsers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_organization_memberships_organizations_OrganizationId",
                table: "organization_memberships",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // This key uses NoAction instead of Restrict. It links organizations to LoanPolicies,
            // and the reverse key from LoanPolicies to organizations is re-created above, so the
            // two tables reference each other.
            migrationBuilder.AddForeignKey(
                name: "FK_organizations_LoanPolicies_LoanPolicyId",
                table: "organizations",
                column: "LoanPolicyId",
                principalTable: "LoanPolicies",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);

            migrationBuilder.AddForeignKey(
                name: "FK_photos_AspNetUsers_UploadedById",
                table: "photos",
                column: "UploadedById",
                principalTable: "AspNetUsers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // This key also uses NoAction. Photos attached to a listing do not make the database
            // clear or remove anything when the listing is deleted.
            migrationBuilder.AddForeignKey(
                name: "FK_photos_marketplace_listings_MarketplaceListingId",
                table: "photos",
                column: "MarketplaceListingId",
                principalTable: "marketplace_listings",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);

            migrationBuilder.AddForeignKey(
                name: "FK_photos_organizations_OrganizationId",
                table: "photos",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_PublicPagePhotos_photos_PhotoId",
                table: "PublicPagePhotos",
                column: "PhotoId",
                principalTable: "photos",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_PublicRailroadPages_organizations_OrganizationId",
                table: "PublicRailroadPages",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_qr_scans_organizations_OrganizationId",
                table: "qr_scans",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_qr_scans_rolling_stocks_RollingStockId",
                table: "qr_scans",
                column: "RollingStockId",
                principalTable: "rolling_stocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_QrCodes_organizations_OrganizationId",
                table: "QrCodes",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_QrCodes_rolling_stocks_RollingStockId",
                table: "QrCodes",
                column: "RollingStockId",
                principalTable: "rolling_stocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // This one uses SetNull. Deleting a location clears LocationId on the rolling_stocks
            // rows that pointed at it instead of refusing the delete, so that column must allow
            // nulls.
            migrationBuilder.AddForeignKey(
                name: "FK_rolling_stocks_locations_LocationId",
                table: "rolling_stocks",
                column: "LocationId",
                principalTable: "locations",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            migrationBuilder.AddForeignKey(
                name: "FK_rolling_stocks_organizations_OrganizationId",
                table: "rolling_stocks",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // The self-reference on rolling_stocks through ParentItemId uses NoAction, like the
            // key from organizations to LoanPolicies above.
            migrationBuilder.AddForeignKey(
                name: "FK_rolling_stocks_rolling_stocks_ParentItemId",
                table: "rolling_stocks",
                column: "ParentItemId",
                principalTable: "rolling_stocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);

            // The name is built from the new table name, giving
            // FK_user_subscriptions_organizations_OrganizationId on the OrganizationId column.
            migrationBuilder.AddForeignKey(
                name: "FK_user_subscriptions_organizations_OrganizationId",
                table: "user_subscriptions",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Both sides of this key were renamed, so the name becomes
            // FK_user_subscriptions_subscription_plans_SubscriptionPlanId.
            migrationBuilder.AddForeignKey(
                name: "FK_user_subscriptions_subscription_plans_SubscriptionPlanId",
                table: "user_subscriptions",
                column: "SubscriptionPlanId",
                principalTable: "subscription_plans",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ValuationHistories_organizations_OrganizationId",
                table: "ValuationHistories",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ValuationHistories_rolling_stocks_RollingStockId",
                table: "ValuationHistories",
                column: "RollingStockId",
                principalTable: "rolling_stocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_vision_analysis_logs_organizations_OrganizationId",
                table: "vision_analysis_logs",
                column: "OrganizationId",
                principalTable: "organizations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // This key uses SetNull. Deleting a photo clears PhotoId on the vision_analysis_logs
            // rows that pointed at it, so the log rows remain.
            migrationBuilder.AddForeignKey(
                name: "FK_vision_analysis_logs_photos_PhotoId",
                table: "vision_analysis_logs",
                column: "PhotoId",
                principalTable: "photos",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            // This is the last key, and it also uses SetNull. Deleting a rolling_stocks row clears
            // RollingStockId on its vision_analysis_logs rows, while the key from those rows to
            // organizations still uses Restrict.
            migrationBuilder.AddForeignKey(
                name: "FK_vision_analysis_logs_rolling_stocks_RollingStockId",
                table: "vision_analysis_logs",
                column: "RollingStockId",
                principalTable: "rolling_stocks",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }
    }
}
