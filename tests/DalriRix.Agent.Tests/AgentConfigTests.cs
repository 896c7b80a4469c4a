namespace DalriRix.Agent.Tests;

public sealed class AgentConfigTests
{
    [Fact]
    public void Placeholder() => Assert.True(true);
}
