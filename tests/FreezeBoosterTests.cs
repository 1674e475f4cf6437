/*
 * Checks FreezeBooster. In its frozen mode it uses sprites under objects/DorsaTra, bounces the
 * player away and wiggles; otherwise it behaves like an ordinary booster. By default frozen
 * follows a cold core, notCoreMode inverts that, and a non-empty flag replaces the core mode as
 * the switch. Booster puts the booster at (60,90) and passes the session's core mode as Load's
 * second argument.
 */
using Celeste;
using Celeste.Mod.DorsaTra.Entities;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Xunit;

namespace DorsaTra.Tests;

public class FreezeBoosterTests : ModTest {
    /// <summary>
    /// The attributes string is spliced after the empty flag, so it must start with a comma. The
    /// default player at x 200 is out of reach.
    /// </summary>
    private static Level Booster(string attributes, string coreMode = "Cold", string player = "'x':200,'y':100") =>
        Load($"{{'name':'player',{player}}},{{'name':'DorsaTra/FreezeBooster','x':60,'y':90,'flag':''{attributes}}}", $"{{'coreMode':'{coreMode}'}}");

    [Fact]
    public void IceBoosterBouncesThePlayerOffAndWigglesUntilTheCoreTurnsHot() {
        // The player at (68,100) overlaps the booster from the first frame.
        Level level = Booster("", player: "'x':68,'y':100");
        Player player = Get<Player>(level);
        FreezeBooster booster = Get<FreezeBooster>(level);
        Run(level, 3 / 60f);

        Assert.Equal("objects/DorsaTra/freezeBooster/", booster.sprite.Path);
        Assert.False(booster.BoostingPlayer);
        Assert.NotEqual(Player.StBoost, player.StateMachine.State);
        Assert.True(player.Speed.X > 150f);
        // RenderFrame returns one text line per draw, and exactly one of them draws the booster.
        string drawn = Assert.Single(Host.RenderFrame(level), line => line.Contains("freezeBooster"));
        Assert.DoesNotContain("at 60,90", drawn);   // wiggled away from the player

        // Setting CoreMode switches the sprite at once, with no frame run, and the booster then
        // takes the player like a normal one.
        level.CoreMode = Session.CoreModes.Hot;
        Assert.Equal("objects/booster/", booster.sprite.Path);
        player.Position = new Vector2(60f, 100f);
        Run(level, 1 / 60f);
        Assert.True(booster.BoostingPlayer);
        Assert.Equal(Player.StBoost, player.StateMachine.State);

        Assert.Contains("DorsaTra", Get<FreezeBooster>(Booster(",'notCoreMode':true", "Hot")).sprite.Path);   // notCoreMode starts frozen
    }

    [Fact]
    public void FlagModeFollowsTheFlagAgainstNotCoreMode() {
        foreach (bool notCoreMode in new[] { false, true }) {
            // With the flag named frozen, the flag decides the mode and notCoreMode inverts it.
            // The Hot core is only a starting point.
            Level level = Booster($",'flag':'frozen','notCoreMode':{notCoreMode.ToString().ToLower()}", "Hot");
            FreezeBooster booster = Get<FreezeBooster>(level);
            Run(level, 1 / 60f);
            Assert.Equal(notCoreMode, booster.sprite.Path.Contains("DorsaTra"));
            level.CoreMode = Session.CoreModes.Cold;
            Assert.Equal(notCoreMode, booster.sprite.Path.Contains("DorsaTra"));   // no listener in flag mode
            level.Session.SetFlag("frozen");
            Run(level, 1 / 60f);
            // Setting the flag and running one frame flips the mode both ways.
            Assert.Equal(!notCoreMode, booster.sprite.Path.Contains("DorsaTra"));
        }
    }

    [Fact]
    public void ChangeWhileBusyIsShownAtRespawnAndRedUsesRedSprites() {
        // A red booster in a hot core starts under the player and takes it on the first frame.
        Level level = Booster(",'red':true", "Hot", "'x':60,'y':100");
        FreezeBooster booster = Get<FreezeBooster>(level);
        Assert.Equal("objects/boosterRed/", booster.sprite.Path);
        Run(level, 1 / 60f);
        Assert.True(booster.BoostingPlayer);
        // A core change while the booster is busy leaves the red sprite as it is.
        level.CoreMode = Session.CoreModes.Cold;
        Assert.Equal("objects/boosterRed/", booster.sprite.Path);
        // After 0.5 s the booster is respawning, and the player is put back inside it with no
        // speed.
        Run(level, 0.5f);
        Player player = Get<Player>(level);
        player.Position = new Vector2(60f, 96f);
        player.Speed = Vector2.Zero;
        Run(level, 1 / 60f);
        Assert.True(player.Speed.Y > 0f);   // falls: a respawning booster neither bounces nor takes the player
        Assert.False(booster.BoostingPlayer);
        Run(level, 0.8f);
        // After respawning it shows the frozen red sprite chosen during the busy time.
        Assert.Equal("objects/DorsaTra/freezeBoosterRed/", booster.sprite.Path);
    }

    [Fact]
    public void OtherBoostersEnterAsUsualInTheCold() {
        // A vanilla booster in a cold core still takes the player, so the frozen rule reaches
        // FreezeBooster only.
        Level level = Load("{'name':'player','x':60,'y':100},{'name':'booster','x':60,'y':90}", "{'coreMode':'Cold'}");
        Run(level, 1 / 60f);
        Assert.True(Get<Booster>(level).BoostingPlayer);
    }
}
