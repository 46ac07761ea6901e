/*
 * Pairs a parsed TlvBlock with its rolling-stock flag, classification, tier, model path and
 * subtype.
 */
using NorraTia.Application.Contracts;

namespace NorraTia.Infrastructure.Services.TrainController.Models;

public record ClassifiedItem(
    TlvBlock Block,
    bool IsRollingStock,
    RollingStockClassification Classification,
    ClassificationTier Tier,
    string YraPath,
    string SubType);
