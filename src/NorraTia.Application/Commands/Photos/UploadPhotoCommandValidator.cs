/*
 * Declares the FluentValidation rules that an UploadPhotoCommand must pass before the handler does
 * any work. They bound string lengths and require ids and file names. They restrict the content
 * type and classification fields to fixed case-insensitive sets and limit file data to between 1
 * byte and 10 MB.
 */
using System;
using System.Collections.Generic;
using FluentValidation;

namespace NorraTia.Application.Commands.Photos
{
    /// <summary>
    /// Validator for UploadPhotoCommand
    /// </summary>
    public class UploadPhotoCommandValidator : AbstractValidator<UploadPhotoCommand>
    {
        /// <summary>
        /// 10 * 1024 * 1024 = 10,485,760 bytes, and the error message divides back down to show
        /// "10MB".
        /// </summary>
        private const int MaxFileSizeBytes = 10 * 1024 * 1024; // 10MB

        /// <summary>
        /// Matching ignores case, so "IMAGE/PNG" is accepted; "image/jpg" is listed alongside
        /// "image/jpeg".
        /// </summary>
        private static readonly HashSet<string> AllowedContentTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "image/jpeg", "image/jpg", "image/png", "image/webp",
            "image/gif", "image/bmp", "image/heic", "image/heif", "image/tiff"
        };

        public UploadPhotoCommandValidator()
        {
            RuleFor(x => x.EntityId).NotEmpty();
            RuleFor(x => x.EntityType).NotEmpty().MaximumLength(128);
            RuleFor(x => x.DisplayOrder).GreaterThanOrEqualTo(0);
            RuleFor(x => x.FileName).NotEmpty().MaximumLength(256);

            RuleFor(x => x.ContentType)
                .NotEmpty()
                .Must(ct => AllowedContentTypes.Contains(ct))
                .WithMessage("Unsupported content type. Allowed: jpeg, png, webp, gif, bmp, heic, heif, tiff");

            // The null checks inside both Must rules make a null array report only the NotNull
            // error; a zero-length array passes NotNull and fails with "File is empty".
            RuleFor(x => x.FileData)
                .NotNull()
                .Must(d => d == null || d.Length > 0)
                .WithMessage("File is empty")
                .Must(d => d == null || d.Length <= MaxFileSizeBytes)
                .WithMessage($"File exceeds {MaxFileSizeBytes / 1024 / 1024}MB limit");

            // The length rule is only evaluated when a caption is present, so a null or empty
            // caption is accepted.
            RuleFor(x => x.Caption).MaximumLength(1000).When(x => !string.IsNullOrEmpty(x.Caption));

            // Null or empty values pass this set check, so the category, purpose and condition
            // grade fields are all optional but must match a listed value, ignoring case, when
            // given.
            var allowedCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "RollingStock", "Locomotive", "Structure", "Scenery", "Accessory",
                "Electronics", "Documentation", "Artifact", "Packaging", "MarketplaceListing", "Maintenance", "Other"
            };
            var allowedPurposes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Inventory", "Inspection", "Marketplace", "Documentation", "Provenance", "Promotion", "Maintenance"
            };
            var allowedConditionGrades = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Mint", "Excellent", "Good", "Fair", "Poor", "PartsOnly"
            };

            RuleFor(x => x.SubjectCategory)
                .MaximumLength(50)
                .Must(c => string.IsNullOrEmpty(c) || allowedCategories.Contains(c))
                .WithMessage("Invalid SubjectCategory value");

            RuleFor(x => x.SubjectSubtype)
                .MaximumLength(100);

            RuleFor(x => x.Purpose)
                .MaximumLength(30)
                .Must(p => string.IsNullOrEmpty(p) || allowedPurposes.Contains(p))
                .WithMessage("Invalid Purpose value");

            RuleFor(x => x.ManufacturerOriginal)
                .MaximumLength(120);

            RuleFor(x => x.ManufacturerCanonical)
                .MaximumLength(120);

            // The 15-character cap fits the longest allowed grade, "PartsOnly".
            RuleFor(x => x.ConditionGrade)
                .MaximumLength(15)
                .Must(g => string.IsNullOrEmpty(g) || allowedConditionGrades.Contains(g))
                .WithMessage("Invalid ConditionGrade value");
        }
    }
}
