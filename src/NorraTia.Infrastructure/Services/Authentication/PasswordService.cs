using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Identity;

namespace NorraTia.Infrastructure.Services.Authentication;

/// <summary>
/// Changes and resets an ApplicationUser's password through ASP.NET Core Identity's UserManager,
/// so its password hasher and the configured password validators apply.
/// </summary>
public class PasswordService : IPasswordService
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<PasswordService> _logger;

    public PasswordService(UserManager<ApplicationUser> userManager, ILogger<PasswordService> logger)
    {
        _userManager = userManager;
        _logger = logger;
    }

    /// <summary>A wrong current password fails with Identity's mismatch error.</summary>
    public async Task<Result<bool>> ChangePasswordAsync(Guid userId, string currentPassword, string newPassword)
    {
        var user = await _userManager.FindByIdAsync(userId.ToString());
        if (user == null)
            return Result<bool>.Failure("User not found");

        return ToResult(await _userManager.ChangePasswordAsync(user, currentPassword, newPassword));
    }

    /// <summary>
    /// The new password is validated before the old one is removed, so a rejected password leaves
    /// the user's current one in place.
    /// </summary>
    public async Task<Result<bool>> ResetPasswordAsync(Guid userId, string newPassword)
    {
        var user = await _userManager.FindByIdAsync(userId.ToString());
        if (user == null)
            return Result<bool>.Failure("User not found");

        var validation = await ValidateAsync(user, newPassword);
        if (!validation.IsSuccess)
            return validation;

        var removed = await _userManager.RemovePasswordAsync(user);
        if (!removed.Succeeded)
            return ToResult(removed);

        var result = ToResult(await _userManager.AddPasswordAsync(user, newPassword));
        if (result.IsSuccess)
            _logger.LogInformation("Password reset for user {UserId}", userId);
        return result;
    }

    public Task<Result<bool>> ValidatePasswordAsync(string password) => ValidateAsync(new ApplicationUser(), password);

    private async Task<Result<bool>> ValidateAsync(ApplicationUser user, string password)
    {
        var errors = new List<IdentityError>();
        foreach (var validator in _userManager.PasswordValidators)
        {
            var result = await validator.ValidateAsync(_userManager, user, password);
            errors.AddRange(result.Errors);
        }

        return ToResult(errors.Count == 0 ? IdentityResult.Success : IdentityResult.Failed(errors.ToArray()));
    }

    private static Result<bool> ToResult(IdentityResult result) =>
        result.Succeeded
            ? Result<bool>.Success(true)
            : Result<bool>.Failure(string.Join(" ", result.Errors.Select(e => e.Description)));
}
