/*
 * Declares builders for SEO text: default and per-page metadata, structured data of a given type,
 * a sitemap from entries, and robots.txt.
 */
using System.Collections.Generic;
using NorraTia.Application.Services;

namespace NorraTia.Application.Interfaces;

public interface ISeoService
{
    SeoMetadata GetDefaultMetadata();
    /// <summary>
    /// The parameters dictionary defaults to null, so callers may leave it out.
    /// </summary>
    SeoMetadata GetPageMetadata(string pageName, Dictionary<string, string> parameters = null);
    string GenerateStructuredData(StructuredDataType type, object data);
    string GenerateSitemap(List<SitemapEntry> entries);
    string GenerateRobotsTxt();
}
