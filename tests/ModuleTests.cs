/*
 * Checks every hooked behaviour while the module is loaded, calls Module.Unload, then checks that
 * each one reverts. The covered behaviours are the player's dash fraction, the WaterBlock's curved
 * surface, the challenge text, and the frozen booster refusing the player.
 */
using Celeste;
using Celeste.Mod.DorsaTra.Entities;
using Microsoft.Xna.Framework;
using Xunit;

namespace DorsaTra.Tests;

public class ModuleTests : ModTest {
    [Fact]
    public void LoadInstallsEveryHookSetAndUnloadRemovesTheSame() {
        Level level = Load("{'name':'player','x':40,'y':100},{'name':'DorsaTra/WaterBlock','x':0,'y':0,'width':32,'height':32}");
        WaterBlock block = Get<WaterBlock>(level);
        // The challenge added before unloading shows the hooked behaviour of showing no text.
        FeatherMinigameNonSoftlock challenge = new();
        level.Add(challenge);
        Run(level, 0.5f);
        // Each call loads a fresh level, so the result reflects the hooks in place at the time of
        // the call.
        Func<bool> frozenBoosterTakesThePlayer = () => {
            Level ice = Load("{'name':'player','x':60,'y':96},{'name':'DorsaTra/FreezeBooster','x':60,'y':90,'flag':''}", "{'coreMode':'Cold'}");
            Run(ice, 1 / 60f);
            return Get<FreezeBooster>(ice).BoostingPlayer;
        };

        Assert.Equal(0f, FractionRefill.GetDashFraction(new Player(Vector2.Zero, PlayerSpriteMode.Madeline)));
        Assert.Equal(-5f, block.TopSurface.GetSurfaceHeight(16f));
        Assert.False(challenge.TextShown);
        Assert.False(frozenBoosterTakesThePlayer());

        Module.Unload();
        FeatherMinigameNonSoftlock unhooked = new();
        level.Add(unhooked);
        Run(level, 0.5f);

        // Once unloaded, reading the dash fraction of a new player throws NullReferenceException.
        Assert.Throws<NullReferenceException>(() => FractionRefill.GetDashFraction(new Player(Vector2.Zero, PlayerSpriteMode.Madeline)));
        // Without its hook the block's top surface is flat, like plain water.
        Assert.Equal(0f, block.TopSurface.GetSurfaceHeight(16f));
        Assert.True(unhooked.TextShown);
        Assert.True(frozenBoosterTakesThePlayer());
    }
}
