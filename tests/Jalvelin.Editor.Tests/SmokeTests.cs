using Jalvelin.Pak;

namespace Jalvelin.Editor.Tests;

public class SmokeTests
{
    [Fact]
    public void EmptyImageIsEmpty() => Assert.True(new PakImage().IsEmpty);
}
