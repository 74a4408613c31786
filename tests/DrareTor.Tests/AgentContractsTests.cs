/*
 * Checks that the catalog has 42 tools, that its identity carries that count and a 16-character
 * fingerprint, that Parse accepts the fingerprint in lower case, and that dropping a tool changes
 * the fingerprint.
 */
using DrareTor.Agent.Contracts;

namespace DrareTor.Tests;

public sealed class AgentContractsTests
{
    [Fact]
    public void CatalogListsTheToolsAndIdentityFingerprintsThem()
    {
        var catalog = AgentToolCatalog.Build();
        Assert.Equal(42, catalog.Count);

        var identity = AgentContractIdentity.Of(catalog);
        Assert.Equal(42, identity.ToolCount);
        Assert.Equal(16, identity.Fingerprint.Length);
        Assert.Equal(identity, AgentContractIdentity.Parse("42", identity.Fingerprint.ToLowerInvariant()));
        Assert.NotEqual(identity.Fingerprint, AgentContractIdentity.Of(catalog.Skip(1)).Fingerprint);
    }
}
