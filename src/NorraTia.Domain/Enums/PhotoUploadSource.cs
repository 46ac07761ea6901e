namespace NorraTia.Domain.Enums;

/// <summary>
/// Where an uploaded photo came from.
/// </summary>
public enum PhotoUploadSource
{
    Manual = 0,
    BatchCatalog = 1,
    Web = 2,
    TelegramBot = 3,
    Import = 4,
    Mobile = 5,
    BulkImport = 6,
    PaperLens = 7,
    TempInventory = 8
}
