/*
 * A dashboard per tenant and role; the phone shows an empty-state message when its LayoutGrid
 * holds no widgets.
 */
namespace BelroRen.Shared.Metadata;

public sealed record DashboardDefinition
{
    public string TenantId { get; init; } = string.Empty;
    public string DashboardRole { get; init; } = string.Empty;
    public int RefreshIntervalSeconds { get; init; }
    public LayoutGridDefinition LayoutGrid { get; init; } = new();
}
