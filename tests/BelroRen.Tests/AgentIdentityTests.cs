/*
 * Checks IsComplete: a tenant and agent id suffice even with an empty third value, while a blank
 * agent id or the Empty identity fail.
 */
using BelroRen.Agent.Setup;

namespace BelroRen.Tests;

public sealed class AgentIdentityTests
{
    [Fact]
    public void Identity_is_complete_only_with_a_tenant_and_an_agent_id()
    {
        Assert.True(new AgentIdentity("mfg_client_091", "agent-1", string.Empty).IsComplete);
        Assert.False(new AgentIdentity("mfg_client_091", " ", "http://127.0.0.1:5080/").IsComplete);
        Assert.False(AgentIdentity.Empty.IsComplete);
    }
}
