/*
 * Defines sign-in, current-user lookup, password change and sign-out for the mobile user.
 */
namespace BelroRen.Mobile.Services;

public interface ISignedInUserService
{
    Task<MobileSignedInUser> GetCurrentUserAsync(CancellationToken cancellationToken = default);

    Task<MobileSignedInUser> SignInAsync(
        string userName,
        string password,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the confirmation as a separate argument, so the implementation does the match check.
    /// </summary>
    Task ChangePasswordAsync(
        string currentPassword,
        string newPassword,
        string confirmNewPassword,
        CancellationToken cancellationToken = default);

    Task SignOutAsync(CancellationToken cancellationToken = default);
}
