using BBoundry.Services;
using Xunit;

namespace BBoundry.Tests;

public class GeometryUtilTests
{
    [Fact]
    public void LeftEdgeResizeBelowTheMinimumKeepsTheRightEdge()
    {
        // Moving the left edge 90 in would leave it 110 wide, under the 160 minimum, so width
        // stops at 160 and left at 300 - 160 = 140.
        var (left, top, w, h) = GeometryUtil.ResizeRect("L", 100, 50, 200, 150, 90, 0, 160, 90);

        Assert.Equal((140.0, 50.0, 160.0, 150.0), (left, top, w, h));
        Assert.Equal(300, left + w);
    }

    [Fact]
    public void CornerResizeMovesBothEdges()
    {
        var (left, top, w, h) = GeometryUtil.ResizeRect("TopLeft", 100, 100, 200, 150, -20, -30, 140, 90);

        Assert.Equal((80.0, 70.0, 220.0, 180.0), (left, top, w, h));
    }

    [Fact]
    public void SnapTakesTheNearestLineAndLandsTheFarEdgeOnALine()
    {
        double[] lines = { 0, 500 };

        Assert.Equal(0, GeometryUtil.SnapAxis(8, 100, lines, 12));
        // 395 + 100 = 495 lies within 12 of the line at 500, so the box moves to 400.
        Assert.Equal(400, GeometryUtil.SnapAxis(395, 100, lines, 12));
        Assert.Equal(250, GeometryUtil.SnapAxis(250, 100, lines, 12));
    }

    [Fact]
    public void FlowLayoutWrapsToANewRow()
    {
        var sizes = new List<(double W, double H)> { (300, 200), (300, 120), (300, 100), (900, 50) };

        var pos = GeometryUtil.FlowLayout(sizes, 0, 0, 800, 12);

        // Two 300-wide items fit at 12 and 324. The third would pass 800, so it wraps below the
        // 200-high row to 224.
        Assert.Equal((12.0, 12.0), pos[0]);
        Assert.Equal((324.0, 12.0), pos[1]);
        Assert.Equal((12.0, 224.0), pos[2]);
        Assert.Equal((12.0, 336.0), pos[3]);
    }

    [Fact]
    public void FenceOffScreenIsBroughtBack()
    {
        Assert.Equal((1600.0, 760.0), GeometryUtil.EnsureOnScreen(2500, 1500, 320, 240, 0, 0, 1920, 1000));
        Assert.Equal((100.0, 100.0), GeometryUtil.EnsureOnScreen(100, 100, 320, 240, 0, 0, 1920, 1000));
        Assert.Equal((0.0, 0.0), GeometryUtil.EnsureOnScreen(-3000, 50, 2500, 1200, 0, 0, 1920, 1000));
    }

    [Fact]
    public void DragCornersInAnyOrderNormalise()
    {
        Assert.Equal((10, 20, 90, 60), GeometryUtil.NormalizeRect(100, 80, 10, 20));
        Assert.Equal((10, 20, 90, 60), GeometryUtil.NormalizeRect(10, 80, 100, 20));
    }
}
