/*
 * Both public calls go through SendAsync. It reads the current user again on every call and
 * requires a token before ControlPlaneRequest sends anything, so after a sign-out the next call
 * throws UnauthorizedAccessException without touching the network.
 */
using System.Net.Http.Json;
using BelroRen.Shared.Metadata;

namespace BelroRen.Mobile.Services;

/// <summary>
/// Asks the control plane questions against the signed-in user's database sources.
/// </summary>
public sealed class ApiTalkToDatabaseService : ITalkToDatabaseService
{
    private const string ApiName = "Talk to database API";
    private readonly HttpClient apiClient;
    private readonly ISignedInUserService signedInUserService;
    private readonly IMobileAppConfigurationService configurationService;

    public ApiTalkToDatabaseService(
        HttpClient apiClient,
        ISignedInUserService signedInUserService,
        IMobileAppConfigurationService configurationService)
    {
        this.apiClient = apiClient;
        this.signedInUserService = signedInUserService;
        this.configurationService = configurationService;
    }

    public async Task<bool> HasAllocatedSourcesAsync(string dashboardRole, CancellationToken cancellationToken = default)
    {
        // The role is escaped into the query string, so Sales Ops becomes Sales%20Ops and A&B
        // becomes A%26B instead of splitting the parameter.
        using var response = await SendAsync(
            HttpMethod.Get, $"api/v1/talk-to-database/sources?dashboardRole={Uri.EscapeDataString(dashboardRole)}", body: null, cancellationToken);
        // The body is expected to be a bare JSON boolean.
        return await response.Content.ReadFromJsonAsync<bool>(cancellationToken);
    }

    public async Task<TalkToDatabaseAnswerResponse> AskAsync(string dashboardRole, string questionText, CancellationToken cancellationToken = default)
    {
        // The anonymous body is serialized by JsonContent with web defaults, so its keys become
        // dashboardRole and questionText.
        using var response = await SendAsync(
            HttpMethod.Post, "api/v1/talk-to-database/ask", new { dashboardRole, questionText }, cancellationToken);
        // A JSON null body throws rather than returning a null answer.
        return await response.Content.ReadFromJsonAsync<TalkToDatabaseAnswerResponse>(cancellationToken)
            ?? throw new InvalidOperationException("Talk to database API returned no payload.");
    }

    /// <summary>
    /// The returned response is owned by the caller, which disposes it with using.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        // The lookup may yield no user, and RequireAccessToken turns that into
        // UnauthorizedAccessException.
        var signedInUser = await signedInUserService.GetCurrentUserAsync(cancellationToken);
        var accessToken = ControlPlaneRequest.RequireAccessToken(signedInUser, "talk to the database");
        return await ControlPlaneRequest.SendAsync(
            apiClient, configurationService, method, path, body, accessToken, ApiName, cancellationToken);
    }
}
