/*
 * Covers two entities. The Gorb hovers relative to the player. The ScalableBreakerBox's drawing is
 * checked through the text lines returned by Host.RenderFrame.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.DorsaTra.Entities;
using Xunit;

namespace DorsaTra.Tests;

public class GorbAndBreakerBoxTests : ModTest {
    [Fact]
    public void GorbSweepsToSixtyBesideAndEightyAboveThePlayerThenFlips() {
        Level level = Load("{'name':'DorsaTra/Gorb','x':100,'y':70},{'name':'solid','x':0,'y':150,'width':400,'height':8}");
        Gorb gorb = Get<Gorb>(level);
        Run(level, 0.5f);
        // With no player in the level the Gorb stays where it was placed.
        Assert.Equal((100f, 70f), (gorb.X, gorb.Y));   // no player, no motion

        level.Add(new Player(new(100f, 150f), PlayerSpriteMode.Madeline));
        float lastX = gorb.X;
        // While dir is 1 the Gorb moves right by at most 1.5 px a frame. The 200-frame bound stops
        // the loop if it never turns.
        for (int frame = 0; gorb.dir == 1; frame++) {
            Run(level, 1 / 60f);
            Assert.InRange(gorb.X - lastX, 0f, 1.5f);
            lastX = gorb.X;
            Assert.True(frame < 200);
        }
        // It turns only after reaching 60 px to the right of the player's x of 100.
        Assert.True(gorb.X >= 160f);
        Run(level, 1f);
        Assert.True(gorb.X < lastX);
        Assert.InRange(gorb.Sinner, 0f, MathF.PI * 2f);   // wrapped: over 100 frames at 0.1 a frame
        Run(level, 4f);
        float sumY = 0f;
        // The bob advances 0.1 a frame, so 63 frames is about one full turn of 2π and the sine
        // averages out. What remains is the hover height: the player's y of 150 minus 80 gives 70.
        for (int frame = 0; frame < 63; frame++) {
            Run(level, 1 / 60f);
            sumY += gorb.Y;
        }
        Assert.InRange(sumY / 63f, 69.5f, 70.5f);   // over one turn of the sine bob it hovers 80 above the player
    }

    [Fact]
    public void BreakerBoxDrawsAnOutlineAndNineSlicesWithSymbolAndHandleFromThreeTiles() {
        // The box is 40x32, so it spans five 8 px columns and four rows.
        Level level = Load("{'name':'DorsaTra/ScalableBreakerBox','x':0,'y':0,'width':40,'height':32}");
        List<string> big = Host.RenderFrame(level);
        Assert.Equal(2 + 12 + 8 + 6 + 4 + 2, big.Count);   // the fill and edges run up to the last whole tile
        // The first draw is a black outline 2 px narrower and 2 px taller than the box.
        Assert.Equal("Rect 1,-1 38x34 {R:0 G:0 B:0 A:255}", big[0]);
        // The source rects step by 8 px with a 1 px border. Here [9,9] fills the inner tile at
        // (24,16), [9,17] the bottom edge at (8,24), and [17,1] the top-right corner at (32,0).
        Assert.Contains("Texture objects/DorsaTra/scalableBreakerBox/nineSlice [9,9 8x8] at 24,16", big);
        Assert.Contains("Texture objects/DorsaTra/scalableBreakerBox/nineSlice [9,17 8x8] at 8,24", big);
        Assert.Contains("Texture objects/DorsaTra/scalableBreakerBox/nineSlice [17,1 8x8] at 32,0", big);
        Assert.Contains("Texture objects/DorsaTra/scalableBreakerBox/powerSymbol [0,0 16x16] at 4,7", big);
        Assert.Contains("Texture objects/DorsaTra/scalableBreakerBox/handle [0,0 8x12] at 31,10", big);

        // A box only 16 px tall or 16 px wide draws neither the power symbol nor the handle.
        foreach (string size in new[] { "'width':40,'height':16", "'width':16,'height':40" }) {
            List<string> flat = Host.RenderFrame(Load($"{{'name':'DorsaTra/ScalableBreakerBox','x':0,'y':0,{size}}}"));
            Assert.DoesNotContain(flat, line => line.Contains("powerSymbol") || line.Contains("handle"));
        }
    }
}
