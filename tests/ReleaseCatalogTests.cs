using Obrevel;
using Xunit;

public class ReleaseCatalogTests
{
    [Fact]
    public void LoadReturnsTheShippedRelease()
    {
        var release = Assert.Single(ReleaseCatalog.Load());
        Assert.Equal("0.4.6", release.version);
        Assert.NotEmpty(release.changes);
    }
}
