/*
 * Immutable record holding separate counts for desktop, mobile, tablet and unknown devices.
 */
namespace NorraTia.Application.Interfaces;

public record DeviceBreakdown(int Desktop, int Mobile, int Tablet, int Unknown);
