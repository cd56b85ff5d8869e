namespace BelroRen.Shared.Tenancy;

/// <summary>
/// The tenant, user and dashboard role that an operation runs for.
/// </summary>
public sealed record TenantContext(string TenantId, string UserId, string Role);
