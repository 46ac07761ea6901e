namespace NorraTia.Infrastructure.Services.TrainController.Models;

public enum RollingStockClassification
{
    Unknown,
    Locomotive,
    Car
}

/// <summary>Which tier of the classifier cascade decided the classification.</summary>
public enum ClassificationTier
{
    YraPath,
    MfcClass,
    TlvTagHeuristic,
    Unclassified
}
