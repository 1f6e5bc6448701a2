/*
 * Tests for TwoWayStitcher: a seeded random page is cut into 200-row frames at chosen offsets, the
 * frames are fed in order, and the stitched image must equal the page byte for byte.
 */
using Garvedex.Core;

namespace Garvedex.Tests;

public class StitchingTests
{
    const int Width = 192, Tall = 200;

    static byte[] Page(int rows)
    {
        var random = new Random(7);
        var page = new byte[rows * Width * 4];
        random.NextBytes(page);
        // Every fourth byte is the alpha of a BGRA pixel and is set opaque.
        for (var i = 3; i < page.Length; i += 4) page[i] = 255;
        return page;
    }

    static Frame At(byte[] page, int top)
    {
        var rows = new byte[Tall * Width * 4];
        Buffer.BlockCopy(page, top * Width * 4, rows, 0, rows.Length);
        return new Frame(Width, Tall, rows);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void APageIsStitchedBackFromItsFrames(bool upward)
    {
        var page = Page(600);
        // The repeated 60 must give an Unchanged outcome; reversing the offsets feeds the page
        // bottom to top.
        int[] tops = [0, 60, 60, 130, 200, 270, 340, 400];
        if (upward) tops = [.. tops.Reverse()];
        var stitcher = new TwoWayStitcher();
        var outcomes = tops.Select(t => stitcher.Add(At(page, t))).ToList();
        Assert.Equal(StitchOutcome.First, outcomes[0]);
        Assert.Contains(StitchOutcome.Unchanged, outcomes);
        Assert.Equal(upward ? TwoWayStitcher.Way.Up : TwoWayStitcher.Way.Down, stitcher.Direction);
        var image = stitcher.Image()!;
        Assert.Equal(600, image.Height);
        Assert.Equal(page, image.Bgra);
    }

    [Fact]
    public void StitchingStopsAtTheHeightCap()
    {
        var page = Page(600);
        var stitcher = new TwoWayStitcher(maxHeight: 300);
        Assert.Equal(StitchOutcome.First, stitcher.Add(At(page, 0)));
        Assert.Equal(StitchOutcome.Added, stitcher.Add(At(page, 80)));
        // Frames at 0 and 80 cover 280 rows; the frame at 200 would reach row 400, past the 300
        // cap, so it is refused and the image stays 280 tall.
        Assert.Equal(StitchOutcome.Full, stitcher.Add(At(page, 200)));
        Assert.Equal(280, stitcher.Image()!.Height);
    }
}
