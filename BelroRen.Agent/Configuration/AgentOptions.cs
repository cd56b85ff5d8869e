/*
 * Settable settings for the agent: its identity, control-plane address, per-tenant database
 * connections, reconnect backoff and query timeout, each with a default used when nothing else is
 * set.
 */
using BelroRen.Shared.Tenancy;

namespace BelroRen.Agent.Configuration;

public sealed class AgentOptions
{
    public const string SectionName = "Agent";

    public string AgentId { get; set; } = "agent-dev-local";
    public string TenantId { get; set; } = "mfg_client_091";
    public string ControlPlaneUrl { get; set; } = "http://control-plane.example/";
    public string AdventureWorksConnectionString { get; set; } = string.Empty;
    /// <summary>
    /// Keys match without regard to case, so "A" and "a" name the same tenant entry.
    /// </summary>
    public Dictionary<string, CompanyConnectionInfo> TenantConnections { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// With these defaults DataRequestProcessor waits 2, 4, 8, 16 and then 30 seconds between
    /// reconnects, because 32 is capped to the maximum.
    /// </summary>
    public int InitialReconnectDelaySeconds { get; set; } = 2;
    public int MaxReconnectDelaySeconds { get; set; } = 30;
    public int ReconnectBackoffMultiplier { get; set; } = 2;
    public int QueryCommandTimeoutSeconds { get; set; } = 180;
}
