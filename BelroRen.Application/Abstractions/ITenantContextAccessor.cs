/*
 * Exposes the tenant context for the current scope through one read-only property.
 */
using BelroRen.Shared.Tenancy;

namespace BelroRen.Application.Abstractions;

public interface ITenantContextAccessor
{
    TenantContext Current { get; }
}
