using NorraTia.Application.Common;

namespace NorraTia.Application.Interfaces
{
    /// <summary>
    /// Service for managing user passwords
    /// </summary>
    public interface IPasswordService
    {
        /// <summary>
        /// Change password for authenticated user
        /// </summary>
        /// <param name="userId">User's ID</param>
        /// <param name="currentPassword">Current password for verification</param>
        /// <param name="newPassword">New password to set</param>
        /// <returns>Result of the operation</returns>
        Task<Result<bool>> ChangePasswordAsync(Guid userId, string currentPassword, string newPassword);

        /// <summary>
        /// Reset password (typically from forgot password flow)
        /// </summary>
        /// <param name="userId">User's ID</param>
        /// <param name="newPassword">New password to set</param>
        /// <returns>Result of the operation</returns>
        Task<Result<bool>> ResetPasswordAsync(Guid userId, string newPassword);

        /// <summary>
        /// Validate password strength and requirements
        /// </summary>
        /// <param name="password">Password to validate</param>
        /// <returns>Validation result with errors if any</returns>
        Task<Result<bool>> ValidatePasswordAsync(string password);
    }
}
