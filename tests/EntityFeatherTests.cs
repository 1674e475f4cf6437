/*
 * Tests build levels from entity lists with the shared Load, Get and Run helpers, then check how
 * an EntityFeather turns a touched entity into an EntityFeatherFlier that carries it and later
 * lets it go. Each test sets Input.Feather or Input.MoveY before running frames, because the flier
 * reads them while it flies. Flier finds the active flier, so a null result marks the end of a
 * flight. Every level comes from Feather, which puts the feather four pixels above the carried
 * entity so that the two already overlap on the first frames.
 */
using Celeste;
using Celeste.Mod.DorsaTra.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace DorsaTra.Tests;

public class EntityFeatherTests : ModTest {
    /// <summary>
    /// The player starts far below at y 300, so it never touches the feather. The feather's list
    /// puts an unrelated name first and then the carried entity's own map name behind "celeste.",
    /// and the tests expect that entry to match. The more and feather strings are spliced in raw,
    /// so they must carry their own commas.
    /// </summary>
    private static Level Feather(string carried, string more = "", string feather = "") => Load(
        $"{{'name':'player','x':0,'y':300}},{{'name':'{carried}','x':100,'y':120}},{more}" +
        $"{{'name':'DorsaTra/EntityFeather','x':100,'y':116,'entities':'nothing.Here,celeste.{carried}'{feather}}}");

    private static EntityFeatherFlier Flier(Level level) => level.Entities.OfType<EntityFeatherFlier>().FirstOrDefault();

    [Fact]
    public void TouchedEntityFliesAlongTheInputAndIsReleasedWithItsSpeedAfterTwoSeconds() {
        // The loop runs once with no vertical input and once holding up (-1). Only the vertical
        // speed given on release should differ between the two runs.
        foreach (int moveY in new[] { 0, -1 }) {
            Level level = Feather("theoCrystal");
            TheoCrystal theo = Get<TheoCrystal>(level);
            EntityFeather feather = Get<EntityFeather>(level);
            Input.Feather.Value = new Vector2(1f, 0.3f);
            Input.MoveY.Value = moveY;
            // Two frames are enough for the overlap to be seen and the flier to be added.
            Run(level, 2 / 60f);

            EntityFeatherFlier flier = Flier(level);
            Assert.Same(theo, flier.entity);
            // While it is carried, the crystal neither updates, draws nor collides, and the spent
            // feather stops colliding too.
            Assert.False(theo.Active || theo.Visible || theo.Collidable || feather.Collidable);
            // The same flier is still there after 2.5 more seconds, and it is gone 0.2 s later, so
            // the release falls between these two checks.
            Run(level, 2.5f);
            Assert.Same(flier, Flier(level));
            Run(level, 0.2f);

            Assert.Null(Flier(level));
            Assert.True(theo.Active && theo.Visible && theo.Collidable);
            // The entity is dropped exactly where the flier ended.
            Assert.Equal(flier.Position, theo.Position);
            // At the end the speed is capped at 140 across; downward speed is dropped, holding up gives -100.
            Assert.Equal(new Vector2(140f, moveY * 100f), theo.Speed);
            // Flying right with input (1, 0.3) carries the crystal more than 300 px past its start
            // at x 100.
            Assert.True(theo.X > 400f);
        }
    }

    [Fact]
    public void FollowersAreIgnoredAndHeldEntitiesAreDropped() {
        Level level = Feather("glider");
        // A glider that already follows a leader is skipped: no flier appears and the feather
        // stays collidable.
        Get<Glider>(level).Add(new Follower { Leader = new Leader() });
        Run(level, 2 / 60f);
        Assert.Null(Flier(level));
        Assert.True(Get<EntityFeather>(level).Collidable);

        level = Feather("glider");
        Player player = Get<Player>(level);
        // The player holds the very glider that the feather touches, so the touch must take it out
        // of the player's hands.
        player.Holding = Get<Glider>(level).Hold;
        Run(level, 2 / 60f);
        Assert.Null(player.Holding);
        Assert.NotNull(Flier(level));

        // An item the player holds that is not the touched one stays held; with no player, the holdable still flies.
        level = Feather("glider");
        player = Get<Player>(level);
        // This Holdable belongs to no entity, so it is not the one the feather touched.
        Holdable other = player.Holding = new Holdable();
        Run(level, 2 / 60f);
        Assert.Same(other, player.Holding);
        Assert.NotNull(Flier(level));

        level = Feather("glider");
        Get<Player>(level).RemoveSelf();
        Run(level, 2 / 60f);
        Assert.NotNull(Flier(level));
    }

    [Fact]
    public void RespawnsAfterThreeSecondsUnlessSingleUse() {
        foreach (bool singleUse in new[] { false, true }) {
            // The boolean is written in lowercase so the attribute reads as true or false.
            Level level = Feather("puffer", feather: $",'singleUse':{singleUse.ToString().ToLower()}");
            EntityFeather feather = Get<EntityFeather>(level);
            Run(level, 1 / 60f);
            Assert.False(feather.Collidable);
            // Together with the first frame, 3.05 s passes the three-second respawn, and only a
            // reusable feather comes back.
            Run(level, 3.05f);
            Assert.Equal(!singleUse, feather.Collidable);
        }
    }

    [Fact]
    public void AFlierTouchingAnotherFeatherFliesTwoSecondsMore() {
        Input.Feather.Value = Vector2.UnitX;
        // The second feather sits at x 400 on the flier's path and names its target by the full
        // type name Celeste.Seeker.
        Level level = Feather("seeker", "{'name':'DorsaTra/EntityFeather','x':400,'y':116,'entities':'Celeste.Seeker'},");
        Run(level, 0.8f);
        EntityFeatherFlier flier = Flier(level);
        // Stepping one frame at a time up to x 390 keeps the check close to the moment of the
        // touch.
        while (flier.X < 390f) {
            Run(level, 1 / 60f);
        }
        Run(level, 2 / 60f);
        // A timer still above 1.9 right after the second touch shows it was set back to about two
        // seconds rather than left to run down.
        Assert.True(flier.starFlyTimer > 1.9f);
    }

    [Fact]
    public void BouncesOffWallsAtHalfSpeedThenStopsInItsLastMoments() {
        Input.Feather.Value = Vector2.UnitX;
        // A full-height wall at x 200 lies across the crystal's path to the right.
        Level level = Feather("theoCrystal", "{'name':'solid','x':200,'y':0,'width':8,'height':300},");
        Run(level, 0.8f);
        EntityFeatherFlier flier = Flier(level);
        while (flier.Speed.X > 0f) {
            Run(level, 1 / 60f);
        }
        // The crystal flew right at well over 120 px/s, so a reflected speed between -130 and -60
        // matches a bounce at about half speed.
        Assert.InRange(flier.Speed.X, -130f, -60f);

        // The handlers are called directly with default collision data. With 1 s of flight left, a
        // vertical hit turns Y speed 100 into -50. With 0.1 s left, a horizontal hit sets X speed
        // to 0.
        flier.Speed = new Vector2(100f, 100f);
        flier.starFlyTimer = 1f;
        flier.OnCollideV(default);
        Assert.Equal(-50f, flier.Speed.Y);
        flier.starFlyTimer = 0.1f;
        flier.OnCollideH(default);
        Assert.Equal(0f, flier.Speed.X);
    }

    [Fact]
    public void ACloudStaysWhereItsFlightEnds() {
        // The flier goes straight up, lifting the cloud from y 120 to above the top of the level.
        Input.Feather.Value = -Vector2.UnitY;
        Level level = Feather("cloud");
        Cloud cloud = Get<Cloud>(level);
        Run(level, 3f);
        Assert.Null(Flier(level));
        Assert.True(cloud.Y < 0f);
        Assert.InRange(cloud.startY - cloud.Y, -4f, 4f);   // the flier's last frame still moves the cloud
        // Once released, the cloud is still, waiting and not returning, so it does not sink back
        // to where it started.
        Assert.Equal((0f, true, false), (cloud.speed, cloud.waiting, cloud.returning));
    }
}
