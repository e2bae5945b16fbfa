using System.Drawing;
using DormeVia.Host.Services;
using Xunit;

namespace DormeVia.Tests;

public class FrameDiffEncoderTests
{
    // 150x100 is 3x2 tiles, the last column 22 and the last row 36 pixels wide.
    private const int W = 150, H = 100, Stride = W * 4;

    private static (Rectangle dirty, byte[] payload)? Frame(FrameDiffEncoder enc, bool full, params (int x, int y)[] changed)
    {
        var buf = enc.Buffer(Stride * H);
        System.Array.Clear(buf);
        foreach (var (x, y) in changed) buf[y * Stride + x * 4] = 255;
        return enc.Process(W, H, Stride, full, 65L);
    }

    [Fact]
    public void Sends_the_whole_first_frame_then_only_the_changed_tile()
    {
        var enc = new FrameDiffEncoder();
        var first = Frame(enc, false);
        Assert.Equal(new Rectangle(0, 0, W, H), first!.Value.dirty);
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, first.Value.payload[..2]);

        Assert.Null(Frame(enc, false));

        Assert.Equal(new Rectangle(64, 0, 64, 64), Frame(enc, false, (70, 10))!.Value.dirty);
        // A change in the last tile is clipped at the right and bottom edges.
        Assert.Equal(new Rectangle(128, 64, 22, 36), Frame(enc, false, (70, 10), (149, 99))!.Value.dirty);
        Assert.Equal(new Rectangle(0, 0, W, H), Frame(enc, true, (70, 10), (149, 99))!.Value.dirty);
    }
}
