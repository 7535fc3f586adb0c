using System;
using bXMLManaged;
using Xunit;

public class SmokeTests
{
    [Fact]
    public void Builds()
    {
        using (var w = new bXMLWrapper())
        {
            IntPtr root = w.bXMLElement_SetRootElement("a");
            Assert.Equal(root, w.RootElement());
        }
    }
}
