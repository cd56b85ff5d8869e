namespace BelroRen.Agent.Setup;

/// <summary>
/// Represents the identity of an agent as configured during onboarding.
/// </summary>
internal sealed record AgentIdentity(string TenantId, string AgentId, string ControlPlaneUrl)
{
    /// <summary>
    /// Gets a value indicating whether the identity has a complete set of required properties.
    /// </summary>
    public bool IsComplete => !string.IsNullOrWhiteSpace(TenantId) && !string.IsNullOrWhiteSpace(AgentId);

    /// <summary>
    /// Gets an empty identity instance.
    /// </summary>
    public static AgentIdentity Empty { get; } = new(string.Empty, string.Empty, string.Empty);
}
