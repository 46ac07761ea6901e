/*
 * Chooses the QR code output format; Png is value 0, the default.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.QrCodes;

public enum QrCodeFormat
{
    Png,
    Svg,
    Both
}
