/*
 * Abstract base for envelope bodies; only subclasses such as ColdOpenContent can construct it.
 */
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Models.Content;

public abstract class ContentBody
{
    protected ContentBody() { }
}
