namespace Jalvelin.Editor.Tests;

public class MainWindowTests
{
    [Theory]
    [InlineData(0, 600, new int[0])]
    [InlineData(600, 600, new[] { 0 })]
    [InlineData(1201, 600, new[] { 0, 600, 1200 })]
    [InlineData(720, 360, new[] { 0, 360 })]
    public void QuickJumpSegmentsStartEverySegmentSizeBelowCount(int count, int size, int[] expected)
        => Assert.Equal(expected, QuickJumpStrip.SegmentStarts(count, size));
}
