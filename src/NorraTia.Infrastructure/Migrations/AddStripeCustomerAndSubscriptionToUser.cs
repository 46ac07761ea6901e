/*
 * Rolls the database schema back through Entity Framework Core's MigrationBuilder when this
 * migration is reverted. Down removes the StripeCustomerId and StripeSubscriptionId columns from
 * AspNetUsers along with dozens of tables, indexes, constraints and columns. It then changes
 * column types, adds columns, and rebuilds indexes and foreign keys. The steps run in a fixed
 * order: foreign keys, tables, indexes and constraints, columns, type changes, new columns, new
 * indexes, new foreign keys. Each step relies on an earlier one having cleared or created what it
 * touches, and every dropped table or column loses its data.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorraTia.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddStripeCustomerAndSubscriptionToUser : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys go first because SQL Server will not drop a table that another table's
            // constraint still references. Removing the keys from Documents and Photos to Archives
            // lets the Archives table be dropped further down, while the ArchiveId columns are
            // still present.
            migrationBuilder.DropForeignKey(
                name: "FK_Documents_Archives_ArchiveId",
                table: "Documents");

            // This constraint is recreated under the same name on LoanPolicyId near the end of
            // Down. A newly added constraint is checked against existing Organizations rows, so
            // any non-null LoanPolicyId that matches no LoanPolicies row makes that final step
            // fail.
            migrationBuilder.DropForeignKey(
                name: "FK_Organizations_LoanPolicies_LoanPolicyId",
                table: "Organizations");

            migrationBuilder.DropForeignKey(
                name: "FK_Photos_Archives_ArchiveId",
                table: "Photos");

            // DuplicateGroups and PrototypeEquipment are both dropped as tables below, so their
            // keys on RollingStocks must be removed before those drops. The matching indexes and
            // columns on RollingStocks are removed later still.
            migrationBuilder.DropForeignKey(
                name: "FK_RollingStocks_DuplicateGroups_DuplicateGroupId",
                table: "RollingStocks");

            migrationBuilder.DropForeignKey(
                name: "FK_RollingStocks_PrototypeEquipment_PrototypeId",
                table: "RollingStocks");

            // These two keys are named for FollowedUserId and FollowerUserId. The replacement keys
            // added at the end of Down are on FollowedProfileId and FollowerProfileId, and they
            // restrict deletes.
            migrationBuilder.DropForeignKey(
                name: "FK_UserFollows_UserProfiles_FollowedUserId",
                table: "UserFollows");

            migrationBuilder.DropForeignKey(
                name: "FK_UserFollows_UserProfiles_FollowerUserId",
                table: "UserFollows");

            // PromptTemplates holds keys to both PromptExperiments and PromptVersions. Releasing
            // them here lets those three tables be dropped as the last group in the table list,
            // with PromptExperiments and PromptVersions first and PromptTemplates last.
            migrationBuilder.DropForeignKey(
                name: "FK_PromptTemplates_PromptExperiments_ExperimentId",
                table: "PromptTemplates");

            migrationBuilder.DropForeignKey(
                name: "FK_PromptTemplates_PromptVersions_ActiveVersionId",
                table: "PromptTemplates");

            // Table drops run only after every foreign key this method removes explicitly. When a
            // table listed here is referenced by another table's foreign key, the referencing
            // table has to be dropped earlier, or SQL Server rejects the drop. Keep any reordering
            // consistent with that rule. All rows in these tables are discarded.
            migrationBuilder.DropTable(
                name: "ActivityMedia");

            // Archives can be dropped this early only because the Documents and Photos keys to it
            // were removed at the top. The ArchiveId columns and their indexes stay until the
            // index and column sections.
            migrationBuilder.DropTable(
                name: "Archives");

            migrationBuilder.DropTable(
                name: "AssetMergeFieldChanges");

            migrationBuilder.DropTable(
                name: "AssetTemplates");

            // Billing transaction rows are discarded with the table, and Down keeps no copy of
            // them.
            migrationBuilder.DropTable(
                name: "BillingTransactions");

            migrationBuilder.DropTable(
                name: "Categories");

            migrationBuilder.DropTable(
                name: "ChatMessages");

            migrationBuilder.DropTable(
                name: "ClubChatMessages");

            migrationBuilder.DropTable(
                name: "ClubMemberSearchSettings");

            migrationBuilder.DropTable(
                name: "CollectionItems");

            migrationBuilder.DropTable(
                name: "CommunityProductCatalog");

            migrationBuilder.DropTable(
                name: "Conditions");

            migrationBuilder.DropTable(
                name: "ContentFlags");

            migrationBuilder.DropTable(
                name: "DailyPuzzleAttempts");

            migrationBuilder.DropTable(
                name: "DCCDecoders");

            migrationBuilder.DropTable(
                name: "DirectMessages");

            // DuplicateGroups is dropped while RollingStocks still has its DuplicateGroupId and
            // IsDuplicateGroupParent columns. That is allowed because the key between them was
            // removed first.
            migrationBuilder.DropTable(
                name: "DuplicateGroups");

            migrationBuilder.DropTable(
                name: "EmailLogs");

            migrationBuilder.DropTable(
                name: "EmailTemplateVersions");

            migrationBuilder.DropTable(
                name: "Eras");

            migrationBuilder.DropTable(
                name: "Events");

            migrationBuilder.DropTable(
                name: "Exhibits");

            migrationBuilder.DropTable(
                name: "ExperimentMetrics");

            migrationBuilder.DropTable(
                name: "ExportJobs");

            // ForumReplies is dropped well before ForumThreads and ForumCategories, which are in
            // the later block. Under this order, any key from replies to threads, or from threads
            // to categories, still points at an existing table when each drop runs.
            migrationBuilder.DropTable(
                name: "ForumReplies");

            migrationBuilder.DropTable(
                name: "FoundingMembers");

            migrationBuilder.DropTable(
                name: "FoundingMemberSlots");

            migrationBuilder.DropTable(
                name: "GiftSubscriptions");

            migrationBuilder.DropTable(
                name: "LoanPayments");

            migrationBuilder.DropTable(
                name: "LoginAudits");

            migrationBuilder.DropTable(
                name: "Manufacturers");

            migrationBuilder.DropTable(
                name: "MasterProductCatalog");

            migrationBuilder.DropTable(
                name: "ModerationActions");

            migrationBuilder.DropTable(
                name: "ModerationLogs");

            migrationBuilder.DropTable(
                name: "ModerationQueue");

            migrationBuilder.DropTable(
                name: "NotificationPreferences");

            migrationBuilder.DropTable(
                name: "Notifications");

            migrationBuilder.DropTable(
                name: "Offers");

            migrationBuilder.DropTable(
                name: "OrganizationIntegrations");

            migrationBuilder.DropTable(
                name: "OrganizationInvitations");

            migrationBuilder.DropTable(
                name: "PlayerReports");

            // PostComments, PostLikes and PostShares are dropped here, ahead of UserPosts in the
            // later block. The same spacing holds for PromotionalCodeUsage, which is dropped
            // before PromotionalCodes.
            migrationBuilder.DropTable(
                name: "PostComments");

            migrationBuilder.DropTable(
                name: "PostLikes");

            migrationBuilder.DropTable(
                name: "PostShares");

            migrationBuilder.DropTable(
                name: "PromotionalCodeUsage");

            migrationBuilder.DropTable(
                name: "PromptTests");

            // PrototypeEquipment can go because its key from RollingStocks was dropped at the top.
            // The PrototypeId column and its index on RollingStocks are removed in later sections.
            migrationBuilder.DropTable(
                name: "PrototypeEquipment");

            migrationBuilder.DropTable(
                name: "PushSubscriptions");

            migrationBuilder.DropTable(
                name: "RailroadProfiles");

            migrationBuilder.DropTable(
                name: "Railroads");

            migrationBuilder.DropTable(
                name: "RequestMetrics");

            migrationBuilder.DropTable(
                name: "Scales");

            migrationBuilder.DropTable(
                name: "SecurityEvents");

            migrationBuilder.DropTable(
                name: "SecuritySettings");

            // StripeConnectedAccounts and StripeKeyRotationAudits are dropped with all their rows,
            // and nothing in Down copies or rebuilds them.
            migrationBuilder.DropTable(
                name: "StripeConnectedAccounts");

            migrationBuilder.DropTable(
                name: "StripeKeyRotationAudits");

            migrationBuilder.DropTable(
                name: "SubscriptionChangeHistories");

            migrationBuilder.DropTable(
                name: "SystemSettings");

            migrationBuilder.DropTable(
                name: "ThreadLikes");

            migrationBuilder.DropTable(
                name: "Transactions");

            migrationBuilder.DropTable(
                name: "UserAchievements");

            migrationBuilder.DropTable(
                name: "UserActivityLogs");

            migrationBuilder.DropTable(
                name: "UserBans");

            migrationBuilder.DropTable(
                name: "UserBlocks");

            migrationBuilder.DropTable(
                name: "UserColumnPreferences");

            migrationBuilder.DropTable(
                name: "UserDashboardLayouts");

            migrationBuilder.DropTable(
                name: "UserPoints");

            migrationBuilder.DropTable(
                name: "UserPreferences");

            migrationBuilder.DropTable(
                name: "UserReports");

            migrationBuilder.DropTable(
                name: "VisionBatches");

            migrationBuilder.DropTable(
                name: "VisionPricingConfigs");

            migrationBuilder.DropTable(
                name: "WishlistItemPrices");

            // This second block holds tables that are dropped only after the earlier list has
            // gone. For example, AssetMergeHistory follows AssetMergeFieldChanges, and Collections
            // follows CollectionItems. A key from an earlier table into one of these would
            // otherwise block its drop.
            migrationBuilder.DropTable(
                name: "AssetMergeHistory");

            migrationBuilder.DropTable(
                name: "Collections");

            migrationBuilder.DropTable(
                name: "OperationsDailies");

            migrationBuilder.DropTable(
                name: "EmailTemplates");

            migrationBuilder.DropTable(
                name: "UserPosts");

            migrationBuilder.DropTable(
                name: "PromotionalCodes");

            migrationBuilder.DropTable(
                name: "ForumThreads");

            migrationBuilder.DropTable(
                name: "Listings");

            migrationBuilder.DropTable(
                name: "Achievements");

            migrationBuilder.DropTable(
                name: "ContentReports");

            // WishlistItems sits between WishlistItemPrices, dropped earlier, and Wishlists,
            // dropped two steps later. Any chain of keys from prices to items to lists therefore
            // never points at an already-dropped table during the sequence.
            migrationBuilder.DropTable(
                name: "WishlistItems");

            migrationBuilder.DropTable(
                name: "ForumCategories");

            migrationBuilder.DropTable(
                name: "Wishlists");

            // The prompt tables end the list. With the PromptTemplates keys gone,
            // PromptExperiments and PromptVersions can be dropped before PromptTemplates without a
            // constraint error.
            migrationBuilder.DropTable(
                name: "PromptExperiments");

            migrationBuilder.DropTable(
                name: "PromptVersions");

            migrationBuilder.DropTable(
                name: "PromptTemplates");

            // Index and constraint removals come before the column section because SQL Server
            // refuses to drop a column that an index, unique constraint or check constraint still
            // uses. These two UserSession indexes are not recreated anywhere in Down.
            migrationBuilder.DropIndex(
                name: "IX_UserSession_CreatedAt",
                table: "UserSession");

            migrationBuilder.DropIndex(
                name: "IX_UserSession_UserId_IsActive",
                table: "UserSession");

            // The alternate key made UserId unique on UserProfiles. It is replaced near the end by
            // IX_UserProfiles_UserId, a plain index, so after rollback the database accepts two
            // profiles with the same UserId. A foreign key that still referenced this alternate
            // key would make the drop fail.
            migrationBuilder.DropUniqueConstraint(
                name: "AK_UserProfiles_UserId",
                table: "UserProfiles");

            // These RollingStocks and Photos indexes cover columns dropped in the column section:
            // DuplicateGroupId, PrototypeId, ArchiveId, Purpose, SubjectCategory and
            // SubjectSubtype. Each index must be gone before its column.
            migrationBuilder.DropIndex(
                name: "IX_RollingStocks_DuplicateGroupId",
                table: "RollingStocks");

            migrationBuilder.DropIndex(
                name: "IX_RollingStocks_PrototypeId",
                table: "RollingStocks");

            migrationBuilder.DropIndex(
                name: "IX_Photos_ArchiveId",
                table: "Photos");

            migrationBuilder.DropIndex(
                name: "IX_Photos_Purpose",
                table: "Photos");

            migrationBuilder.DropIndex(
                name: "IX_Photos_SubjectCategory",
                table: "Photos");

            migrationBuilder.DropIndex(
                name: "IX_Photos_SubjectSubtype",
                table: "Photos");

            // Both Organizations indexes are removed without a rebuild. The TrialEndDate and
            // AccountStatus indexes created later are new ones, not replacements for these.
            migrationBuilder.DropIndex(
                name: "IX_Organizations_HomeOrganizationUserId",
                table: "Organizations");

            migrationBuilder.DropIndex(
                name: "IX_Organizations_IsHomeOrganization",
                table: "Organizations");

            // The check constraint goes before the OrganizationMemberships column work, where
            // Title, EndReason and Department are altered and CanManageBilling and
            // IsHomeOrganization are dropped. A check constraint that reads a column blocks
            // altering or dropping that column.
            migrationBuilder.DropCheckConstraint(
                name: "CK_OrganizationMemberships_EndDate",
                table: "OrganizationMemberships");

            // With its key already gone, this index is the last thing holding Documents.ArchiveId,
            // which is dropped in the column section.
            migrationBuilder.DropIndex(
                name: "IX_Documents_ArchiveId",
                table: "Documents");

            // Column drops delete the stored value in every row. OrganizationId is removed from
            // eight tables in this section: UserFollows, PrivateMessages, MessageConversations,
            // Likes and the four Activity tables. A separate OrganizationId column is added to
            // AspNetUsers further down.
            migrationBuilder.DropColumn(
                name: "OrganizationId",
                table: "UserFollows");

            // PlanType and TrialDurationDays leave SubscriptionPlans. Trial dates reappear later
            // in Down as TrialStartDate and TrialEndDate on Organizations.
            migrationBuilder.DropColumn(
                name: "PlanType",
                table: "SubscriptionPlans");

            migrationBuilder.DropColumn(
                name: "TrialDurationDays",
                table: "SubscriptionPlans");

            // The long RollingStocks run removes each listed column from every row, including
            // measurements, identifiers, purchase details and condition fields. Down keeps no copy
            // of these values, so they cannot be recovered from the database afterwards.
            migrationBuilder.DropColumn(
                name: "AlternateIdentifiers",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "AppraisalDate",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "AustralianClassNumber",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "AustralianOperatorCode",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "BoxCondition",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "BrakeSystemType",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "CapacityLbs",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "CatalogNumber",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "ChineseSerialNumber",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "ChineseTypeName",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "ChineseTypePrefix",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "ClearancePlate",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "ConditionAssessment",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "ControlStandType",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "CountryCode",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "CrewFiguresIncluded",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "CustomIdentifier",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "CustomModifications",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "CustomPaintwork",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "DecalsApplied",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "DitchLights",
                table: "RollingStocks");

            // DuplicateGroupId can be dropped here only because its foreign key and
            // IX_RollingStocks_DuplicateGroupId were both removed earlier. Dropping the column
            // while either still existed would fail.
            migrationBuilder.DropColumn(
                name: "DuplicateGroupId",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "DynamicBrakeType",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "EavesHeightFt",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "EavesWidthFt",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "ElectricalPickupType",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "EuropeanVehicleNumber",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "ExceedsClearance",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "ExtremeHeightFt",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "ExtremeWidthFt",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "FactoryUpgrades",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "FrameMaterial",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "GaugeType",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "GaugeWidthMm",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "GrabIronType",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "GrossRailLoadLbs",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "GrossWeightKg",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "HasPrototypeMatch",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "HeadlightType",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "HeightMm",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "IdentificationSystem",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "IndianHindiAbbreviation",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "IndianSerialNumber",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "IndianZonalCode",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "InsideHeightFt",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "InsideLengthFt",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "InsideWidthFt",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "InsuranceNotes",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "InteriorDetailLevel",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "InteriorLightingType",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "InteroperabilityCode",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "InvoiceNumber",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "IsDraft",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "IsDuplicateGroupParent",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "JapaneseClassCode",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "JapaneseSeriesNumber",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "JapaneseUnitNumber",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "LastEditedAt",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "LengthMm",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "LightWeightLbs",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "LimitedEditionNumber",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "LoadLimitLbs",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "MarkerLightsType",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "MaxAxleLoadTonnes",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "MsrpOriginal",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "OriginalOwner",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "OsjdCode",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "PackagingType",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "PaintSchemeVariant",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "PayloadCapacityKg",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "PreferredMeasurementSystem",
                table: "RollingStocks");

            // PrototypeId follows the same rule as DuplicateGroupId: both its key and
            // IX_RollingStocks_PrototypeId were dropped above.
            migrationBuilder.DropColumn(
                name: "PrototypeId",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "PrototypeMatchConfidence",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "PrototypeMatchedAt",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "PullingCapacity2Percent",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "PullingCapacity4Percent",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "PullingCapacityLevel",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "PurchaseMethod",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "ReplacementParts",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "RoofType",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "RoofWalkwayType",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "RotatingBeacon",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "SellerName",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "Status",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "TareWeightKg",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "TopSpeedScaleMph",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "TruckManufacturer",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "UpcBarcode",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "UrvisIdentifier",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "VehicleKeeperMarking",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "VolumeCubicFeet",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "VolumeCubicMeters",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "WeatheringPattern",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "WeightDistribution",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "WheelDiameter",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "WheelManufacturer",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "WheelProfile",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "WidthMm",
                table: "RollingStocks");

            migrationBuilder.DropColumn(
                name: "OrganizationId",
                table: "PrivateMessages");

            // Photos loses its AI analysis and classification fields here. Their values are
            // deleted with the columns.
            migrationBuilder.DropColumn(
                name: "AiConfidence",
                table: "Photos");

            migrationBuilder.DropColumn(
                name: "AiPromptUsed",
                table: "Photos");

            migrationBuilder.DropColumn(
                name: "AnalysisType",
                table: "Photos");

            // ArchiveId on Photos has no key or index left by this point. Both were dropped in the
            // earlier sections, which is what lets this drop succeed.
            migrationBuilder.DropColumn(
                name: "ArchiveId",
                table: "Photos");

            migrationBuilder.DropColumn(
                name: "ClassificationVersion",
                table: "Photos");

            migrationBuilder.DropColumn(
                name: "ConditionGrade",
                table: "Photos");

            migrationBuilder.DropColumn(
                name: "IdentificationSystemHint",
                table: "Photos");

            migrationBuilder.DropColumn(
                name: "ManufacturerCanonical",
                table: "Photos");

            migrationBuilder.DropColumn(
                name: "ManufacturerOriginal",
                table: "Photos");

            // Purpose, SubjectCategory and SubjectSubtype each had an index that was dropped
            // above. Reordering those index drops below these columns would break Down.
            migrationBuilder.DropColumn(
                name: "Purpose",
                table: "Photos");

            migrationBuilder.DropColumn(
                name: "SubjectCategory",
                table: "Photos");

            migrationBuilder.DropColumn(
                name: "SubjectSubtype",
                table: "Photos");

            migrationBuilder.DropColumn(
                name: "VisionBatchId",
                table: "Photos");

            // CanManageBilling and IsHomeOrganization come off OrganizationMemberships after the
            // check constraint on that table has already been removed.
            migrationBuilder.DropColumn(
                name: "CanManageBilling",
                table: "OrganizationMemberships");

            migrationBuilder.DropColumn(
                name: "IsHomeOrganization",
                table: "OrganizationMemberships");

            migrationBuilder.DropColumn(
                name: "OrganizationId",
                table: "MessageConversations");

            migrationBuilder.DropColumn(
                name: "OrganizationId",
                table: "Likes");

            migrationBuilder.DropColumn(
                name: "ArchiveId",
                table: "Documents");

            // Dropping StripeCustomerId and StripeSubscriptionId from AspNetUsers discards every
            // user's Stripe identifiers. Organizations keeps its own StripeSubscriptionId, which
            // is only widened below.
            migrationBuilder.DropColumn(
                name: "StripeCustomerId",
                table: "AspNetUsers");

            migrationBuilder.DropColumn(
                name: "StripeSubscriptionId",
                table: "AspNetUsers");

            migrationBuilder.DropColumn(
                name: "OrganizationId",
                table: "ActivityShares");

            migrationBuilder.DropColumn(
                name: "OrganizationId",
                table: "ActivityLikes");

            migrationBuilder.DropColumn(
                name: "OrganizationId",
                table: "ActivityFeedItems");

            migrationBuilder.DropColumn(
                name: "OrganizationId",
                table: "ActivityComments");

            // Only the default changes here. With oldDefaultValue true and no new default, the
            // database stops filling IsActive with true. Because the column stays NOT NULL, an
            // insert that omits IsActive fails instead of defaulting.
            migrationBuilder.AlterColumn<bool>(
                name: "IsActive",
                table: "UserSession",
                type: "bit",
                nullable: false,
                oldClrType: typeof(bool),
                oldType: "bit",
                oldDefaultValue: true);

            // Going from nvarchar(45) to nvarchar(max) cannot truncate anything. SQL Server does
            // not accept nvarchar(max) as an index key column, so IpAddress could not be put into
            // an index afterwards without narrowing it again.
            migrationBuilder.AlterColumn<string>(
                name: "IpAddress",
                table: "UserSession",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(45)",
                oldMaxLength: 45,
                oldNullable: true);

            // DeviceInfo widens from 500 characters to unbounded on the same terms. Existing text
            // is kept as is, and the column stays nullable.
            migrationBuilder.AlterColumn<string>(
                name: "DeviceInfo",
                table: "UserSession",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(500)",
                oldMaxLength: 500,
                oldNullable: true);

            // Two nullable Guid columns are added to UserFollows, and existing rows get null in
            // both. At the end of Down they are indexed and given keys to UserProfiles.Id. No
            // onDelete is passed, so the provider default of no action applies.
            migrationBuilder.AddColumn<Guid>(
                name: "UserProfileId",
                table: "UserFollows",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "UserProfileId1",
                table: "UserFollows",
                type: "uniqueidentifier",
                nullable: true);

            // decimal(10,2) to decimal(18,2) keeps two decimal places and raises the digits before
            // the point from 8 to 16, so no stored Length can overflow or lose precision.
            // BrakeCompensation below likewise goes from 3 to 16 integer digits.
            migrationBuilder.AlterColumn<decimal>(
                name: "Length",
                table: "Trains",
                type: "decimal(18,2)",
                nullable: true,
                oldClrType: typeof(decimal),
                oldType: "decimal(10,2)",
                oldPrecision: 10,
                oldScale: 2,
                oldNullable: true);

            migrationBuilder.AlterColumn<decimal>(
                name: "BrakeCompensation",
                table: "Trains",
                type: "decimal(18,2)",
                nullable: true,
                oldClrType: typeof(decimal),
                oldType: "decimal(5,2)",
                oldPrecision: 5,
                oldScale: 2,
                oldNullable: true);

            // This change also lowers the scale from 4 to 2, and SQL Server rounds on conversion.
            // For example, a BounceRate of 0.4567 is stored as 0.46, and that precision does not
            // come back. Integer digits rise from 1 to 16, so nothing overflows.
            migrationBuilder.AlterColumn<decimal>(
                name: "BounceRate",
                table: "PublicPageAnalytics",
                type: "decimal(18,2)",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "decimal(5,4)",
                oldPrecision: 5,
                oldScale: 4);

            // StripeSubscriptionId on Organizations widens from 100 characters to nvarchar(max),
            // and OperationsTier below widens from 50. Both stay nullable, so no row's value
            // changes.
            migrationBuilder.AlterColumn<string>(
                name: "StripeSubscriptionId",
                table: "Organizations",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(100)",
                oldMaxLength: 100,
                oldNullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "OperationsTier",
                table: "Organizations",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(50)",
                oldMaxLength: 50,
                oldNullable: true);

            // SubscriptionPlanId is added as nullable, so existing organizations start with null.
            migrationBuilder.AddColumn<string>(
                name: "SubscriptionPlanId",
                table: "Organizations",
                type: "nvarchar(max)",
                nullable: true);

            // SubscriptionTier is NOT NULL, so SQL Server needs the default to fill rows that
            // already exist. Each current organization gets Basic, and the default constraint also
            // gives Basic to later inserts that omit the column.
            migrationBuilder.AddColumn<string>(
                name: "SubscriptionTier",
                table: "Organizations",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "Basic");

            // TrialEndDate must exist before IX_organizations_AccountStatus_TrialEndDate and
            // IX_Organizations_TrialEndDate are created further down. Both trial date columns
            // start as null in existing rows.
            migrationBuilder.AddColumn<DateTime>(
                name: "TrialEndDate",
                table: "Organizations",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "TrialStartDate",
                table: "Organizations",
                type: "datetime2",
                nullable: true);

            // Title, EndReason and Department on OrganizationMemberships lose their length limits
            // of 100, 50 and 100 characters. They stay nullable, so stored text is kept.
            migrationBuilder.AlterColumn<string>(
                name: "Title",
                table: "OrganizationMemberships",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(100)",
                oldMaxLength: 100,
                oldNullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "EndReason",
                table: "OrganizationMemberships",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(50)",
                oldMaxLength: 50,
                oldNullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "Department",
                table: "OrganizationMemberships",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(100)",
                oldMaxLength: 100,
                oldNullable: true);

            // ClockRatio goes from decimal(10,4) to decimal(18,2), cutting the scale from 4 to 2
            // with rounding: 3.3333 becomes 3.33, and 0.0049 becomes 0.00. The layout columns that
            // follow, including DefaultClockRatio, lose their last two decimal places the same
            // way.
            migrationBuilder.AlterColumn<decimal>(
                name: "ClockRatio",
                table: "OperationsTimetables",
                type: "decimal(18,2)",
                nullable: true,
                oldClrType: typeof(decimal),
                oldType: "decimal(10,4)",
                oldPrecision: 10,
                oldScale: 4,
                oldNullable: true);

            // Rotation stays NOT NULL. With six integer digits before and sixteen after, only
            // rounding can change a value; for example, 45.1250 becomes 45.13.
            migrationBuilder.AlterColumn<decimal>(
                name: "Rotation",
                table: "LayoutTurnouts",
                type: "decimal(18,2)",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "decimal(10,4)",
                oldPrecision: 10,
                oldScale: 4);

            migrationBuilder.AlterColumn<decimal>(
                name: "CenterY",
                table: "LayoutTurnouts",
                type: "decimal(18,2)",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "decimal(10,4)",
                oldPrecision: 10,
                oldScale: 4);

            migrationBuilder.AlterColumn<decimal>(
                name: "CenterX",
                table: "LayoutTurnouts",
                type: "decimal(18,2)",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "decimal(10,4)",
                oldPrecision: 10,
                oldScale: 4);

            // Track segment coordinates StartX, StartY, EndX and EndY, plus the nullable CenterX,
            // CenterY and Radius, are all rounded to two places. For example, 10.0050 becomes
            // 10.01 and 10.0049 becomes 10.00, so values that differed in the fourth place can end
            // up 0.01 apart. Others, such as 10.0001 and 10.0049, become equal.
            migrationBuilder.AlterColumn<decimal>(
                name: "StartY",
                table: "LayoutTrackSegments",
                type: "decimal(18,2)",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "decimal(10,4)",
                oldPrecision: 10,
                oldScale: 4);

            migrationBuilder.AlterColumn<decimal>(
                name: "StartX",
                table: "LayoutTrackSegments",
                type: "decimal(18,2)",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "decimal(10,4)",
                oldPrecision: 10,
                oldScale: 4);

            migrationBuilder.AlterColumn<decimal>(
                name: "Radius",
                table: "LayoutTrackSegments",
                type: "decimal(18,2)",
                nullable: true,
                oldClrType: typeof(decimal),
                oldType: "decimal(10,4)",
                oldPrecision: 10,
                oldScale: 4,
                oldNullable: true);

            migrationBuilder.AlterColumn<decimal>(
                name: "EndY",
                table: "LayoutTrackSegments",
                type: "decimal(18,2)",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "decimal(10,4)",
                oldPrecision: 10,
                oldScale: 4);

            migrationBuilder.AlterColumn<decimal>(
                name: "EndX",
                table: "LayoutTrackSegments",
                type: "decimal(18,2)",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "decimal(10,4)",
                oldPrecision: 10,
                oldScale: 4);

            migrationBuilder.AlterColumn<decimal>(
                name: "CenterY",
                table: "LayoutTrackSegments",
                type: "decimal(18,2)",
                nullable: true,
                oldClrType: typeof(decimal),
                oldType: "decimal(10,4)",
                oldPrecision: 10,
                oldScale: 4,
                oldNullable: true);

            migrationBuilder.AlterColumn<decimal>(
                name: "CenterX",
                table: "LayoutTrackSegments",
                type: "decimal(18,2)",
                nullable: true,
                oldClrType: typeof(decimal),
                oldType: "decimal(10,4)",
                oldPrecision: 10,
                oldScale: 4,
                oldNullable: true);

            migrationBuilder.AlterColumn<decimal>(
                name: "DefaultClockRatio",
                table: "Layouts",
                type: "decimal(18,2)",
                nullable: true,
                oldClrType: typeof(decimal),
                oldType: "decimal(10,4)",
                oldPrecision: 10,
                oldScale: 4,
                oldNullable: true);

            // AverageSessionRating keeps scale 2, going from decimal(5,2) to decimal(18,2), so
            // only its range grows. MaxCarLength and BlockLength below behave the same way from
            // decimal(10,2).
            migrationBuilder.AlterColumn<decimal>(
                name: "AverageSessionRating",
                table: "Layouts",
                type: "decimal(18,2)",
                nullable: true,
                oldClrType: typeof(decimal),
                oldType: "decimal(5,2)",
                oldPrecision: 5,
                oldScale: 2,
                oldNullable: true);

            migrationBuilder.AlterColumn<decimal>(
                name: "MaxCarLength",
                table: "LayoutIndustries",
                type: "decimal(18,2)",
                nullable: true,
                oldClrType: typeof(decimal),
                oldType: "decimal(10,2)",
                oldPrecision: 10,
                oldScale: 2,
                oldNullable: true);

            migrationBuilder.AlterColumn<decimal>(
                name: "BlockLength",
                table: "LayoutBlocks",
                type: "decimal(18,2)",
                nullable: true,
                oldClrType: typeof(decimal),
                oldType: "decimal(10,2)",
                oldPrecision: 10,
                oldScale: 2,
                oldNullable: true);

            // Block marker Position and CalculatedPosition also drop from four decimal places to
            // two, so a stored 0.1250 becomes 0.13.
            migrationBuilder.AlterColumn<decimal>(
                name: "Position",
                table: "LayoutBlockMarkers",
                type: "decimal(18,2)",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "decimal(10,4)",
                oldPrecision: 10,
                oldScale: 4);

            migrationBuilder.AlterColumn<decimal>(
                name: "CalculatedPosition",
                table: "LayoutBlockMarkers",
                type: "decimal(18,2)",
                nullable: true,
                oldClrType: typeof(decimal),
                oldType: "decimal(10,4)",
                oldPrecision: 10,
                oldScale: 4,
                oldNullable: true);

            // OrganizationId on AspNetUsers is nullable, so existing users start unlinked. It is
            // indexed and tied to Organizations.Id below.
            migrationBuilder.AddColumn<Guid>(
                name: "OrganizationId",
                table: "AspNetUsers",
                type: "uniqueidentifier",
                nullable: true);

            // This non-unique index takes over lookups by UserId now that the unique
            // AK_UserProfiles_UserId is gone. It does not stop duplicate UserId values.
            migrationBuilder.CreateIndex(
                name: "IX_UserProfiles_UserId",
                table: "UserProfiles",
                column: "UserId");

            // Indexes on FollowedProfileId and FollowerProfileId back the Restrict keys added at
            // the end. When a profile is deleted, SQL Server's check of UserFollows can seek on
            // these instead of scanning.
            migrationBuilder.CreateIndex(
                name: "IX_UserFollows_FollowedProfileId",
                table: "UserFollows",
                column: "FollowedProfileId");

            migrationBuilder.CreateIndex(
                name: "IX_UserFollows_FollowerProfileId",
                table: "UserFollows",
                column: "FollowerProfileId");

            migrationBuilder.CreateIndex(
                name: "IX_UserFollows_UserProfileId",
                table: "UserFollows",
                column: "UserProfileId");

            migrationBuilder.CreateIndex(
                name: "IX_UserFollows_UserProfileId1",
                table: "UserFollows",
                column: "UserProfileId1");

            // The composite index orders by AccountStatus and then TrialEndDate, which serves
            // lookups that fix a status and range over trial end dates.
            // IX_Organizations_TrialEndDate covers TrialEndDate on its own, which the composite
            // cannot lead with.
            migrationBuilder.CreateIndex(
                name: "IX_organizations_AccountStatus_TrialEndDate",
                table: "Organizations",
                columns: new[] { "AccountStatus", "TrialEndDate" });

            migrationBuilder.CreateIndex(
                name: "IX_Organizations_TrialEndDate",
                table: "Organizations",
                column: "TrialEndDate");

            // The index on AspNetUsers.OrganizationId lets the foreign key check on organization
            // deletes, and lookups of an organization's users, seek by that column.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetUsers_OrganizationId",
                table: "AspNetUsers",
                column: "OrganizationId");

            // Adding a key checks current rows, and this one passes because every
            // AspNetUsers.OrganizationId was just created as null. No onDelete is given, so
            // deleting an organization that still has linked users is rejected.
            migrationBuilder.AddForeignKey(
                name: "FK_AspNetUsers_Organizations_OrganizationId",
                table: "AspNetUsers",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "Id");

            // Recreated without onDelete, so deleting a LoanPolicies row that an organization
            // still names is refused by the database.
            migrationBuilder.AddForeignKey(
                name: "FK_Organizations_LoanPolicies_LoanPolicyId",
                table: "Organizations",
                column: "LoanPolicyId",
                principalTable: "LoanPolicies",
                principalColumn: "Id");

            // Restrict prevents deleting a UserProfiles row while any UserFollows row names it as
            // followed or follower, so the follow rows must be removed first. Adding this key also
            // fails if an existing FollowedProfileId matches no profile.
            migrationBuilder.AddForeignKey(
                name: "FK_UserFollows_UserProfiles_FollowedProfileId",
                table: "UserFollows",
                column: "FollowedProfileId",
                principalTable: "UserProfiles",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_UserFollows_UserProfiles_FollowerProfileId",
                table: "UserFollows",
                column: "FollowerProfileId",
                principalTable: "UserProfiles",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // These two keys to UserProfiles.Id pass the existing-row check because UserProfileId
            // and UserProfileId1 were added as all null above. They keep the default no-action
            // delete behaviour.
            migrationBuilder.AddForeignKey(
                name: "FK_UserFollows_UserProfiles_UserProfileId",
                table: "UserFollows",
                column: "UserProfileId",
                principalTable: "UserProfiles",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_UserFollows_UserProfiles_UserProfileId1",
                table: "UserFollows",
                column: "UserProfileId1",
                principalTable: "UserProfiles",
                principalColumn: "Id");
        }
    }
}
