/*
 * Holds one blog post for a digest; all six properties are required and fixed once initialized.
 */
namespace NorraTia.Application.Interfaces;

public class BlogDigestItem
{
    public required string Title { get; init; }
    public required string Slug { get; init; }
    public required string Summary { get; init; }
    public required string AuthorName { get; init; }
    public required string Category { get; init; }
    public required DateTime PublishedAt { get; init; }
}
