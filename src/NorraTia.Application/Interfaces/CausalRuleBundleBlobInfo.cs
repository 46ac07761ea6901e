/*
 * Immutable record holding metadata for one uploaded rule bundle blob, including version, hash,
 * uploader and size.
 */
using NorraTia.Domain.Models;

namespace NorraTia.Application.Interfaces;

public sealed record CausalRuleBundleBlobInfo(
    string BlobName,
    string BundleSlug,
    string Version,
    string ContentHash,
    string UploadedBy,
    DateTime UploadedAtUtc,
    long SizeBytes);
