/*
 * Supplies the base URL for API calls from an environment variable or a built-in constant. It
 * checks that the URL is an absolute http or https URL and ensures it ends in a slash. Both
 * getters compute the value synchronously and return it as a completed task, and
 * GetApiBaseAddressAsync only wraps the string in a Uri.
 */
namespace BelroRen.Mobile.Services;

public sealed class MobileAppConfigurationService : IMobileAppConfigurationService
{
    private const string ControlPlaneBaseUrl = "https://control-plane.example/";

    public async Task<Uri> GetApiBaseAddressAsync(CancellationToken cancellationToken = default)
    {
        var apiBaseUrl = await GetApiBaseUrlAsync(cancellationToken);
        return new Uri(apiBaseUrl, UriKind.Absolute);
    }

    /// <summary>
    /// The environment variable BELROREN_CONTROL_PLANE_URL, when set, comes before the constant.
    /// </summary>
    public Task<string> GetApiBaseUrlAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(NormalizeBaseUrl(Environment.GetEnvironmentVariable("BELROREN_CONTROL_PLANE_URL") ?? ControlPlaneBaseUrl));

    /// <summary>
    /// A variable that is set but empty is not null, so ?? keeps it, and this method throws instead
    /// of falling back to the constant.
    /// </summary>
    private static string NormalizeBaseUrl(string apiBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(apiBaseUrl))
        {
            throw new InvalidOperationException("The mobile control plane URL is not configured.");
        }

        if (!Uri.TryCreate(apiBaseUrl.Trim(), UriKind.Absolute, out var parsedUri))
        {
            throw new InvalidOperationException("The configured mobile control plane URL is not valid.");
        }

        if (!string.Equals(parsedUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(parsedUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The configured mobile control plane URL must start with http:// or https://.");
        }

        var normalized = parsedUri.AbsoluteUri;
        return normalized.EndsWith("/", StringComparison.Ordinal)
            ? normalized
            : $"{normalized}/";
    }
}
