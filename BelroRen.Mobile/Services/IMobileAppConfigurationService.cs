/*
 * Declares how the mobile app reads the API base address, either as a Uri or as a string.
 */
namespace BelroRen.Mobile.Services;

public interface IMobileAppConfigurationService
{
    Task<Uri> GetApiBaseAddressAsync(CancellationToken cancellationToken = default);
    Task<string> GetApiBaseUrlAsync(CancellationToken cancellationToken = default);
}
