namespace NorraTia.Domain.Entities;

/// <summary>
/// Category of a blog post.
/// </summary>
public enum BlogPostCategory
{
    General = 0
}
