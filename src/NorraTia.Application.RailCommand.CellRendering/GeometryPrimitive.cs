/*
 * Describes the shapes that make up a cell's geometry (lines, quadratic curves, circles,
 * rectangles). Each shape takes its role and variant from the shared abstract base. As records,
 * primitives with equal fields compare equal.
 */
using System.Numerics;

namespace NorraTia.Application.RailCommand.CellRendering;

public abstract record GeometryPrimitive(GeometryRole Role, RoleVariant Variant);

public sealed record LinePrimitive(
    GeometryRole Role,
    RoleVariant Variant,
    float X1,
    float Y1,
    float X2,
    float Y2)
    : GeometryPrimitive(Role, Variant);

/// <summary>
/// As a quadratic Bezier, the curve runs from start to end and bends toward the control point
/// without passing through it.
/// </summary>
public sealed record QuadBezierPrimitive(
    GeometryRole Role,
    RoleVariant Variant,
    float StartX,
    float StartY,
    float ControlX,
    float ControlY,
    float EndX,
    float EndY)
    : GeometryPrimitive(Role, Variant);

public sealed record CirclePrimitive(
    GeometryRole Role,
    RoleVariant Variant,
    float CenterX,
    float CenterY,
    float Radius)
    : GeometryPrimitive(Role, Variant);

public sealed record RectPrimitive(
    GeometryRole Role,
    RoleVariant Variant,
    float X,
    float Y,
    float Width,
    float Height)
    : GeometryPrimitive(Role, Variant);
