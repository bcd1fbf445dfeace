using ColonyAddonCreator;
using Xunit;

public class CfgTests
{
    [Fact]
    public void Placeholder() { Assert.Equal("2", Cfg.Num(2.0)); }
}
