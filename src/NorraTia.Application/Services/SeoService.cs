using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services;

/// <summary>
/// Title, description and canonical path of one public page.
/// </summary>
public sealed record SeoMetadata(string Title, string Description, string CanonicalPath);

/// <summary>
/// One URL of the sitemap.
/// </summary>
public sealed record SitemapEntry(string Url, DateTime? LastModified = null, string? ChangeFrequency = null, double? Priority = null);

/// <summary>
/// SEO metadata of the public marketing pages: page titles, JSON-LD structured data, sitemap and
/// robots.txt.
/// </summary>
public sealed class SeoService : ISeoService
{
    private const string SiteName = "NorraTia";
    private const string DefaultDescription = "Model railroad operations: layouts, rolling stock, sessions and dispatching.";

    public SeoMetadata GetDefaultMetadata() => new(SiteName, DefaultDescription, "/");

    public SeoMetadata GetPageMetadata(string pageName, Dictionary<string, string> parameters = null)
    {
        // With no parameters, the title is the page name and the default description is used.
        var title = parameters != null && parameters.TryGetValue("title", out var t) ? t : pageName;
        var description = parameters != null && parameters.TryGetValue("description", out var d) ? d : DefaultDescription;
        // The canonical path drops outer slashes and is lowercased, e.g. "/About/" becomes
        // "/about" and "" becomes "/". A null page name throws.
        return new SeoMetadata($"{title} | {SiteName}", description, "/" + pageName.Trim('/').ToLowerInvariant());
    }

    public string GenerateStructuredData(StructuredDataType type, object data)
    {
        // Data that serializes to an array, a primitive or null is replaced by an empty object,
        // leaving only @context and @type. Properties of data with those names are overwritten.
        var node = JsonSerializer.SerializeToNode(data) as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
        node["@context"] = "https://schema.org";
        node["@type"] = type.ToString();
        return node.ToJsonString();
    }

    public string GenerateSitemap(List<SitemapEntry> entries)
    {
        XNamespace ns = "http://www.sitemaps.org/schemas/sitemap/0.9";
        // Null child elements are ignored by XElement, so optional tags are simply left out.
        var urlset = new XElement(ns + "urlset", entries.Select(e => new XElement(ns + "url",
            new XElement(ns + "loc", e.Url),
            e.LastModified is { } m ? new XElement(ns + "lastmod", m.ToString("yyyy-MM-dd")) : null,
            e.ChangeFrequency is { } f ? new XElement(ns + "changefreq", f) : null,
            e.Priority is { } p ? new XElement(ns + "priority", p.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)) : null)));
        // XElement.ToString omits the declaration, so it is written as text ahead of the element.
        return new XDeclaration("1.0", "UTF-8", null) + Environment.NewLine + urlset;
    }

    public string GenerateRobotsTxt() => new StringBuilder()
        .AppendLine("User-agent: *")
        .AppendLine("Allow: /")
        .AppendLine("Disallow: /api/")
        .AppendLine("Sitemap: /sitemap.xml")
        .ToString();
}
