/*
 * Tests WaterBlock, a Water that also moves like a platform. It carries or shifts a swimming
 * player, curves and ripples its four surfaces, pulls them toward a nearby player, and ages them
 * only while rendering. It also tracks sub-pixel moves with lift and carry speeds, stops moves at
 * solids, water and jump-thrus, and shakes. Block builds a 64x64 block at (100,100) with optional
 * attributes and extra entities.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.DorsaTra.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace DorsaTra.Tests;

public class WaterBlockTests : ModTest {
    /// <summary>
    /// The attributes string goes inside the block's braces and more goes after them, so both must
    /// start with a comma.
    /// </summary>
    private static Level Block(string attributes, string more = "") =>
        Load($"{{'name':'DorsaTra/WaterBlock','x':100,'y':100,'width':64,'height':64{attributes}}}{more}");

    [Fact]
    public void AMovingBlockCarriesASwimmerThroughTheSwimHookOrMovesALegacyRiderDirectly() {
        // Each mode runs once: the swim hook adds the block's speed to the player, while the
        // legacy mode moves the player directly.
        foreach (bool legacy in new[] { false, true }) {
            // The block moves toward the node at (172,132), and the player starts inside it at
            // (132,160), so it is swimming.
            Level level = Block($",'nodes':[[172,132]],'movePlayer':true,'legacyMovePlayer':{legacy.ToString().ToLower()}",
                ",{'name':'player','x':132,'y':160}");
            WaterBlock block = Get<WaterBlock>(level);
            Player player = Get<Player>(level);
            Run(level, 0.75f);

            Assert.Equal(Player.StSwim, player.StateMachine.State);
            Assert.True(block.X > 115f);
            if (legacy) {
                Assert.Equal(0f, player.Speed.X);
                // In legacy mode the player's speed is untouched, and its position shifts by
                // exactly the block's displacement.
                Assert.Equal(block.X - 100f, player.X - 132f);
            } else {
                Assert.Equal(block.playerSpeedAddX, player.Speed.X, 5f);
                Assert.Equal(block.playerSpeedAddY - 60f, player.Speed.Y, 5f);   // rising under water, carried down
                // The player has moved at least 5 px right but no further than the block itself.
                Assert.InRange(player.X - 132f, 5f, block.X - 100f);
            }
        }
    }

    [Fact]
    public void HooksChangeTheSurfacesUpdateAndDisplacementOfWaterBlocksOnly() {
        // A plain water at x 0 and a block at x 100, both 32x32, compare the hooked and unhooked
        // behaviour.
        Level level = Load("{'name':'water','x':0,'y':0,'width':32,'height':32},{'name':'DorsaTra/WaterBlock','x':100,'y':0,'width':32,'height':32}");
        Water water = level.Entities.OfType<Water>().First(entity => entity is not WaterBlock);
        WaterBlock block = Get<WaterBlock>(level);

        Assert.Equal(0f, water.TopSurface.GetSurfaceHeight(16f));
        Assert.Equal(-5f, block.TopSurface.GetSurfaceHeight(16f));
        // Near an end the height eases in over 8 px. Two px from the top's start gives
        // -5·CubeOut(2/8), and 31 px along the 32 px left side is 1 px from its end, giving
        // -5·CubeOut(1/8).
        Assert.Equal(-5f * Ease.CubeOut(2f / 8f), block.TopSurface.GetSurfaceHeight(2f), 4);
        Assert.Equal(-5f * Ease.CubeOut(1f / 8f), block.LeftSurface.GetSurfaceHeight(31f), 4);

        string displacement = new Color(0.5f, 0.5f, 0.25f, 1f).ToString();
        List<string> drawn = Host.RenderFrame(level);
        // Only the plain water at (0,0) draws a rectangle in the displacement colour, and the
        // block draws none.
        Assert.Equal("Rect 0,0 32x32 " + displacement, Assert.Single(drawn, line => line.EndsWith(displacement)));

        // A ripple of strength 1 at the start of the block's top surface gives a ripple to watch
        // age.
        block.TopSurface.DoRipple(block.TopSurface.Position, 1f);
        Run(level, 1 / 60f);
        // One update moves the plain water's ray index to 1, while the block's surfaces are not
        // updated.
        Assert.Equal(1, water.TopSurface.rayStartIndex);
        Assert.Equal(0, block.TopSurface.rayStartIndex);   // rendering updated it up to the rays only
        Assert.Equal(new Vector2(100f, 1f), block.TopSurface.Mesh[0]);
        Assert.Equal(0f, block.TopSurface.Ripples[0].Percent);   // a block's surfaces age only as it renders
        Host.RenderFrame(level);
        // A single render ages the ripple by one frame of 1/60.
        Assert.Equal(1 / 60f, block.TopSurface.Ripples[0].Percent);
    }

    [Fact]
    public void EnteringRipplesTheNearestSideInPlaceOfTheWatersTopRipple() {
        // Each position places the player just inside one side. The block spans 100 to 164, so y
        // 110 is near the top, y 160 near the bottom, x 104 near the left and x 160 near the
        // right.
        foreach ((float x, float y, string side) in new[] { (132f, 110f, "Top"), (132f, 160f, "Bottom"), (104f, 140f, "Left"), (160f, 140f, "Right") }) {
            Level level = Block("", $",{{'name':'player','x':{x},'y':{y}}}");
            WaterBlock block = Get<WaterBlock>(level);
            Run(level, 1 / 60f);
            var ripples = new[] { ("Top", block.TopSurface), ("Bottom", block.BottomSurface), ("Left", block.LeftSurface), ("Right", block.RightSurface) }
                .Select(pair => (pair.Item1, pair.Item2.Ripples.Count));
            // Only the side nearest the entry point gets a ripple.
            Assert.All(ripples, pair => Assert.Equal(pair.Item1 == side ? 1 : 0, pair.Count));
        }
        // Plain water entered from its left side still ripples its top.
        Level plain = Load("{'name':'water','x':100,'y':100,'width':64,'height':64},{'name':'player','x':104,'y':140}");
        Run(plain, 1 / 60f);
        Assert.Single(Get<Water>(plain).TopSurface.Ripples);
    }

    [Fact]
    public void ThePlayerPullsTheSidesWithTensionNearThemUntilItLeaves() {
        // With tension on all four sides, the player starts 20 px below the top.
        Level level = Block(",'topTension':true,'bottomTension':true,'leftTension':true,'rightTension':true", ",{'name':'player','x':132,'y':120}");
        WaterBlock block = Get<WaterBlock>(level);
        Player player = Get<Player>(level);
        Run(level, 1 / 60f);
        // The top gets one tension of strength 1/3, and the bottom, 44 px away, gets none.
        Assert.Equal(1f / 3f, Assert.Single(block.TopSurface.Tensions).Strength, 4);
        Assert.Empty(block.BottomSurface.Tensions);

        player.Position = new Vector2(132f, 160f);
        Run(level, 1 / 60f);
        Assert.Empty(block.TopSurface.Tensions);
        Assert.Equal(1f / 3f, Assert.Single(block.BottomSurface.Tensions).Strength, 4);
        // The bottom tension is the same object kept in the playerBottomTension field.
        Assert.Same(block.playerBottomTension, block.BottomSurface.Tensions[0]);

        // Near one side the left and right surfaces each keep exactly one tension, and the far
        // one's strength is 0. At x 106 the left is 0.5, and at x 161 the right is 0.75.
        foreach ((float x, float left, float right) in new[] { (106f, 0.5f, 0f), (161f, 0f, 0.75f) }) {
            player.Position = new Vector2(x, 140f);
            Run(level, 1 / 60f);
            Assert.Equal((left, right), (Assert.Single(block.LeftSurface.Tensions).Strength, Assert.Single(block.RightSurface.Tensions).Strength));
        }

        // Once the player is out of the block, its tensions are removed.
        player.Position = new Vector2(300f, 160f);
        Run(level, 1 / 60f);
        Assert.Empty(block.BottomSurface.Tensions);
    }

    [Fact]
    public void MovesKeepTheSubPixelRemainderAndSetLiftAndCarrySpeeds() {
        // A 16x16 block at (10,10) with no player isolates the move bookkeeping.
        Level level = Load("{'name':'DorsaTra/WaterBlock','x':10,'y':10,'width':16,'height':16}");
        WaterBlock block = Get<WaterBlock>(level);
        // A move of 0.4 px does not reach a whole pixel, so X stays 10 and no carry speed is set.
        // LiftSpeed still becomes 0.4 × 60 = 24.
        block.MoveH(0.4f);
        Assert.Equal((10f, 0f), (block.X, block.playerSpeedAddX));
        Assert.Equal(24f, block.LiftSpeed.X, 3);
        // The second 0.4 adds up to 0.8, which rounds to one pixel, so X becomes 11 and the carry
        // speed is 24.
        block.MoveH(0.4f);
        Assert.Equal(11f, block.X);
        Assert.Equal(24f, block.playerSpeedAddX, 3);
        block.MoveToX(13f);
        Assert.Equal(13f, block.X);
        // MoveTo with a lift speed sets both the lift speed and the carry speed to (5,7).
        block.MoveTo(new Vector2(20f, 30f), new Vector2(5f, 7f));
        Assert.Equal((20f, 30f, 5f, 7f, 5f, 7f), (block.X, block.Y, block.LiftSpeed.X, block.LiftSpeed.Y, block.playerSpeedAddX, block.playerSpeedAddY));
        // 0.2 px is not a whole pixel, so Y and the carry speed keep their values.
        block.MoveV(0.2f);
        Assert.Equal((30f, 7f), (block.Y, block.playerSpeedAddY));

        // The carry speed survives one frame and is cleared to zero on the next.
        Run(level, 1 / 60f);
        Assert.Equal(7f, block.playerSpeedAddY);
        Run(level, 1 / 60f);
        Assert.Equal((0f, 0f), (block.playerSpeedAddX, block.playerSpeedAddY));
    }

    [Fact]
    public void CollidingMovesStopBeforeSolidsWaterAndJumpThrusAndBreakDashBlocks() {
        // Layout: the 16x16 block at the origin, a solid at x 20, water above spanning y -30 to
        // -22, jump-thrus at y 22 and y -10, and a dash block ending at x -12.
        Level level = Load("{'name':'DorsaTra/WaterBlock','x':0,'y':0,'width':16,'height':16},{'name':'solid','x':20,'y':0,'width':8,'height':16}," +
            "{'name':'water','x':0,'y':-30,'width':16,'height':8},{'name':'jumpThru','x':0,'y':22,'width':16},{'name':'jumpThru','x':0,'y':-10,'width':16},{'name':'dashBlock','x':-20,'y':0,'width':8,'height':40}");
        WaterBlock block = Get<WaterBlock>(level);
        List<(Vector2 Direction, Vector2 Moved, Platform Hit)> hits = new();
        Action<Vector2, Vector2, Platform> onCollide = (direction, moved, hit) => hits.Add((direction, moved, hit));

        // The move stops after 4 px, when the block's right edge reaches the solid at 20. It
        // returns true and reports direction +X, 4 px moved and the solid. Unlike MoveH, a
        // colliding move leaves the carry speed at 0.
        Assert.True(block.MoveHCollideSolids(10f, false, onCollide));
        Assert.Equal((4f, 0f), (block.X, block.playerSpeedAddX));
        Assert.Equal((Vector2.UnitX, Vector2.UnitX * 4f), (hits[0].Direction, hits[0].Moved));
        Assert.IsType<Solid>(hits[0].Hit);

        // Going up, the move passes the jump-thru at -10 and stops at -22, right under the water's
        // bottom. The hit is reported as null.
        Assert.True(block.MoveVCollideSolids(-30f, false, onCollide));   // up through the jump-thru at -10
        Assert.Equal(-22f, block.Y);
        Assert.Null(hits[1].Hit);   // stopped by water
        // From -22 the block moves down until its bottom edge reaches the jump-thru at 22, which
        // leaves Y at 6.
        Assert.True(block.MoveVCollideSolids(40f, false, onCollide));
        Assert.Equal(6f, block.Y);
        Assert.IsType<JumpThru>(hits[2].Hit);

        DashBlock dashBlock = Get<DashBlock>(level);
        // With false the block stops against the dash block at -12. With true it goes the full 30
        // px to -42, returns false and breaks the dash block.
        Assert.True(block.MoveHCollideSolids(-30f, false));
        Assert.Equal(-12f, block.X);
        Assert.False(block.MoveHCollideSolids(-30f, true));
        Assert.Equal(-42f, block.X);
        Assert.False(dashBlock.Collidable);
    }

    [Fact]
    public void ShakesForAGivenTimeOrUntilStoppedAndFindsItsPlayerRider() {
        // The player at (132,140) is inside the block, and the block has movePlayer set.
        Level level = Block(",'movePlayer':true", ",{'name':'player','x':132,'y':140}");
        WaterBlock block = Get<WaterBlock>(level);
        Player player = Get<Player>(level);
        Assert.Same(player, block.GetPlayerRider());
        // Exact moves of -2 and +3 shift the rider from (132,140) to (130,143).
        block.MoveHExact(-2);
        block.MoveVExact(3);
        Assert.Equal(new Vector2(130f, 143f), player.Position);   // the legacy carry moves the rider
        foreach (float y in new[] { 111f, 178f }) {   // overlapping the block only where it is, or only 8 px lower
            player.Y = y;
            Assert.Null(block.GetPlayerRider());
        }
        player.Position = new Vector2(300f, 0f);
        Assert.False(block.HasPlayerRider());

        // Reports whether any of the given frames left a non-zero Shake offset.
        bool ShookWithin(int frames) {
            bool shook = false;
            for (int frame = 0; frame < frames; frame++) {
                Run(level, 1 / 60f);
                shook |= block.Shake != Vector2.Zero;
            }
            return shook;
        }
        // With a time of 0.5 s the shaking shows within 30 frames, and the offset is zero when it
        // ends.
        block.StartShaking(0.5f);
        Assert.True(ShookWithin(30));
        Assert.Equal(Vector2.Zero, block.Shake);
        // With no time given the block still shakes a second later, and it stops only when
        // StopShaking is called.
        block.StartShaking();
        Run(level, 1f);
        Assert.True(ShookWithin(30));   // with no time it shakes until stopped
        block.StopShaking();
        Assert.Equal(Vector2.Zero, block.Shake);
    }
}
