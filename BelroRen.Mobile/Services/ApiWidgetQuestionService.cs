/*
 * Asks the control-plane API to resolve a question about one dashboard widget and returns the
 * parsed answer. ResolveAsync requires the signed-in user's access token, which it sends as a
 * custom header. It turns 401 and 403 into UnauthorizedAccessException and any other non-success
 * status into InvalidOperationException, and ReadErrorMessageAsync supplies the message for both.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BelroRen.Shared.Metrics;

namespace BelroRen.Mobile.Services;

public sealed class ApiWidgetQuestionService : IWidgetQuestionService
{
    private readonly HttpClient apiClient;
    private readonly ISignedInUserService signedInUserService;
    private readonly IMobileAppConfigurationService configurationService;

    public ApiWidgetQuestionService(
        HttpClient apiClient,
        ISignedInUserService signedInUserService,
        IMobileAppConfigurationService configurationService)
    {
        this.apiClient = apiClient;
        this.signedInUserService = signedInUserService;
        this.configurationService = configurationService;
    }

    public async Task<WidgetQuestionResponse> ResolveAsync(string dashboardRole, string widgetId, string questionText, CancellationToken cancellationToken = default)
    {
        var baseUrl = await configurationService.GetApiBaseUrlAsync(cancellationToken);
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(baseUrl, UriKind.Absolute), "api/v1/widget-queries/resolve"))
        {
            Content = JsonContent.Create(new WidgetQuestionRequest
            {
                DashboardRole = dashboardRole,
                WidgetId = widgetId,
                QuestionText = questionText
            })
        };

        // The token is checked after the request is built but before it is sent, so a missing user
        // or a blank token throws without any network call. The using declaration still disposes
        // the unsent request.
        var signedInUser = await signedInUserService.GetCurrentUserAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(signedInUser?.AccessToken))
        {
            throw new UnauthorizedAccessException("Sign in is required to ask widget questions.");
        }

        request.Headers.Add("X-BelroRen-AccessToken", signedInUser.AccessToken);

        using var response = await apiClient.SendAsync(request, cancellationToken);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new UnauthorizedAccessException(await ReadErrorMessageAsync(response, cancellationToken));
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadErrorMessageAsync(response, cancellationToken));
        }

        return await response.Content.ReadFromJsonAsync<WidgetQuestionResponse>(cancellationToken)
            ?? throw new InvalidOperationException("Widget question API returned no payload.");
    }

    /// <summary>
    /// Picks the message in this order. First comes a string "detail" property of a JSON object
    /// body. Otherwise it returns the raw body, such as a non-JSON page whose parse throws. An
    /// empty or whitespace body gives the status text instead, as in "Widget question API returned
    /// 500 Internal Server Error."
    /// </summary>
    internal static async Task<string> ReadErrorMessageAsync(HttpResponseMessage response, CancellationToken cancellationToken, string apiName = "Widget question API")
    {
        var fallbackMessage = $"{apiName} returned {(int)response.StatusCode} {response.ReasonPhrase}.";
        var rawPayload = await response.Content.ReadAsStringAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(rawPayload))
        {
            return fallbackMessage;
        }

        try
        {
            using var document = JsonDocument.Parse(rawPayload);
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("detail", out var detailElement) &&
                detailElement.ValueKind == JsonValueKind.String)
            {
                return detailElement.GetString() ?? fallbackMessage;
            }
        }
        catch (JsonException)
        {
        }

        return rawPayload;
    }
}
