/*
 * Outcome of a layout binding check: Ok is one shared passing instance, and Mismatch builds a
 * failure carrying its reason.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.Interfaces;

public sealed record LayoutBindingCheck(bool Agrees, string Reason)
{
    public static readonly LayoutBindingCheck Ok = new(true, "OK");
    public static LayoutBindingCheck Mismatch(string reason) => new(false, reason);
}
