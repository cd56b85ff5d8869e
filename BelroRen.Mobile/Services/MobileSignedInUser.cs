namespace BelroRen.Mobile.Services;

/// <summary>
/// The user that the control plane signed in, with the token that the app's calls send.
/// </summary>
public sealed record MobileSignedInUser
{
    public string UserName { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
    public string DashboardRole { get; init; } = string.Empty;
    public string AccessToken { get; init; } = string.Empty;
}
