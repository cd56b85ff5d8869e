namespace BelroRen.Shared.Tenancy;

/// <summary>
/// A tenant's ERP database as the agent reaches it.
/// </summary>
public sealed record CompanyConnectionInfo
{
    public string Provider { get; init; } = string.Empty;
    public string ConnectionString { get; init; } = string.Empty;
    public string DataSource { get; init; } = string.Empty;
    public string DatabaseName { get; init; } = string.Empty;
    public bool IntegratedSecurity { get; init; }
}
