/*
 * Checks FractionRefill: touching it gives dashes, stores the fractional part of its dashCount on
 * the player, refills stamina and respawns. The static helpers GetDashFraction, SetDashFraction
 * and UseFractionRefill are also called on a player outside any level, to show when a refill
 * counts as used.
 */
using Celeste;
using Celeste.Mod.DorsaTra.Entities;
using Microsoft.Xna.Framework;
using Xunit;

namespace DorsaTra.Tests;

public class FractionRefillTests : ModTest {
    /// <summary>
    /// The string puts a player standing on a 64 px floor.
    /// </summary>
    private const string Player = "{'name':'player','x':20,'y':100},{'name':'solid','x':0,'y':100,'width':64,'height':8}";

    [Fact]
    public void TouchGivesTheDashesStoresTheFractionRefillsStaminaAndRespawns() {
        // Worked example with dashCount 1.5: from 0 dashes and 50 stamina, one touch leaves 2
        // dashes, a stored 0.5 and 110 stamina.
        Level level = Load(Player + ",{'name':'DorsaTra/FractionRefill','x':20,'y':92,'dashCount':1.5}");
        Player player = Get<Player>(level);
        FractionRefill refill = Get<FractionRefill>(level);
        player.Dashes = 0;
        player.Stamina = 50f;
        Run(level, 1 / 60f);

        Assert.Equal(2, player.Dashes);
        Assert.Equal(0.5f, FractionRefill.GetDashFraction(player));
        Assert.Equal(110f, player.Stamina);
        Assert.False(refill.Collidable);
        // The player is moved away so it does not touch the refill again, and the respawn then
        // lands between 2.4 and 2.5 s.
        player.Position = new Vector2(60f, 100f);
        Run(level, 2.4f);
        Assert.False(refill.Collidable);
        Run(level, 0.1f);
        Assert.True(refill.Collidable);
    }

    [Fact]
    public void RefillRules() {
        // The static helpers work on a player that was never added to a level.
        Player player = new(Vector2.Zero, PlayerSpriteMode.Madeline) { Dashes = 1 };
        FractionRefill.SetDashFraction(player, 0.5f);
        Assert.False(FractionRefill.UseFractionRefill(player, 1.5f));   // 1 dash + the stored 0.5 is full
        player.Stamina = 10f;
        Assert.True(FractionRefill.UseFractionRefill(player, 1.5f));    // low stamina alone is enough
        Assert.Equal((2, 0.5f, 110f), (player.Dashes, FractionRefill.GetDashFraction(player), player.Stamina));
        player.Dashes = 0;
        Assert.True(FractionRefill.UseFractionRefill(player, 2f));      // a whole count gives no extra dash
        // The stored fraction drops back to 0 when the refill's count is whole.
        Assert.Equal((2, 0f), (player.Dashes, FractionRefill.GetDashFraction(player)));
    }
}
