/*
 * Activity kinds whose values are implicit from 0, so inserting a member renumbers every later
 * one.
 */
namespace NorraTia.Application.DTOs.Reports;

public enum ActivityType
{
    ItemCreated,
    ItemUpdated,
    ItemDeleted,
    PhotoUploaded,
    PhotoDeleted,
    MaintenanceLogCreated,
    DocumentUploaded,
    MarketplaceListingCreated,
    MarketplaceListingUpdated,
    WirePosted,
    UserInvited,
    ReportExported,
    BulkImport,
    AIAnalysis,
    Other
}
