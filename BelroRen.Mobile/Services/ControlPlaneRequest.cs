using System.Net;
using System.Net.Http.Json;

namespace BelroRen.Mobile.Services;

/// <summary>
/// Sends one of the phone app's calls the way ApiWidgetQuestionService does: relative to the
/// configured base URL, with the access token header when there is one; 401 and 403 surface as
/// UnauthorizedAccessException and any other failure as InvalidOperationException, both with the
/// server's error detail.
/// </summary>
internal static class ControlPlaneRequest
{
    public static async Task<HttpResponseMessage> SendAsync(
        HttpClient apiClient,
        IMobileAppConfigurationService configurationService,
        HttpMethod method,
        string path,
        object? body,
        string? accessToken,
        string apiName,
        CancellationToken cancellationToken)
    {
        var baseAddress = await configurationService.GetApiBaseAddressAsync(cancellationToken);
        using var request = new HttpRequestMessage(method, new Uri(baseAddress, path))
        {
            Content = body is null ? null : JsonContent.Create(body, body.GetType())
        };
        if (accessToken is not null)
        {
            request.Headers.Add("X-BelroRen-AccessToken", accessToken);
        }

        var response = await apiClient.SendAsync(request, cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        using (response)
        {
            var message = await ApiWidgetQuestionService.ReadErrorMessageAsync(response, cancellationToken, apiName);
            throw response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                ? new UnauthorizedAccessException(message)
                : new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// The token of the signed-in user; without one, the call throws before anything is sent.
    /// </summary>
    public static string RequireAccessToken(MobileSignedInUser? signedInUser, string action)
    {
        return string.IsNullOrWhiteSpace(signedInUser?.AccessToken)
            ? throw new UnauthorizedAccessException($"Sign in is required to {action}.")
            : signedInUser.AccessToken;
    }
}
