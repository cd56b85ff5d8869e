/*
 * Sign-in posts the credentials without a token, and the returned payload becomes the current
 * user. Password change sends that user's token. Sign-out only forgets the user locally and makes
 * no server call.
 */
using System.Net.Http.Json;

namespace BelroRen.Mobile.Services;

/// <summary>
/// Signs in against the control plane and keeps the signed-in user in memory until sign-out.
/// </summary>
public sealed class ApiSignedInUserService : ISignedInUserService
{
    private const string ApiName = "Sign-in API";
    private readonly HttpClient apiClient;
    private readonly IMobileAppConfigurationService configurationService;
    /// <summary>
    /// Held only in this field, so a new instance starts signed out.
    /// </summary>
    private MobileSignedInUser? currentUser;

    public ApiSignedInUserService(HttpClient apiClient, IMobileAppConfigurationService configurationService)
    {
        this.apiClient = apiClient;
        this.configurationService = configurationService;
    }

    /// <summary>
    /// Null while nobody is signed in; the callers test for that.
    /// </summary>
    public Task<MobileSignedInUser> GetCurrentUserAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(currentUser!);

    public async Task<MobileSignedInUser> SignInAsync(string userName, string password, CancellationToken cancellationToken = default)
    {
        // A failure status throws inside ControlPlaneRequest before currentUser is touched, so a
        // rejected sign-in keeps any previous user.
        using var response = await ControlPlaneRequest.SendAsync(
            apiClient, configurationService, HttpMethod.Post, "api/v1/auth/sign-in",
            new { userName, password }, accessToken: null, ApiName, cancellationToken);
        // A JSON null body throws here rather than storing a null user.
        currentUser = await response.Content.ReadFromJsonAsync<MobileSignedInUser>(cancellationToken)
            ?? throw new InvalidOperationException("Sign-in API returned no payload.");
        return currentUser;
    }

    public async Task ChangePasswordAsync(string currentPassword, string newPassword, string confirmNewPassword, CancellationToken cancellationToken = default)
    {
        // If nobody is signed in or the token is blank, this throws UnauthorizedAccessException
        // before any request is sent.
        var accessToken = ControlPlaneRequest.RequireAccessToken(currentUser, "change the password");
        // The response is disposed unread; reaching this point means the server accepted the
        // change.
        using var _ = await ControlPlaneRequest.SendAsync(
            apiClient, configurationService, HttpMethod.Post, "api/v1/auth/change-password",
            new { currentPassword, newPassword, confirmNewPassword }, accessToken, ApiName, cancellationToken);
    }

    public Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        // The token is only dropped locally; the server is not told.
        currentUser = null;
        return Task.CompletedTask;
    }
}
