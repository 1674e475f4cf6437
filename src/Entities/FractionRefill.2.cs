using System;
using System.Runtime.CompilerServices;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Utils;

namespace Celeste.Mod.DorsaTra.Entities;

[CustomEntity("DorsaTra/FractionRefill")]
[Tracked]
public class FractionRefill : Refill
{
    public float DashCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public FractionRefill(EntityData data, Vector2 offset)
        : this(data.Position + offset, data.Float("dashCount"), data.Bool("oneUse", false)) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public FractionRefill(Vector2 position, float dashCount, bool oneUse)
        : base(position, false, oneUse) {
        this.DashCount = dashCount;
        // Swaps out the base refill's pickup handling for the fractional logic.
        this.Get<PlayerCollider>().OnCollide = FractionRefillOnPlayer;
        // logic is done in FractionRefillOnPlayer
    }

    public override void Added(Scene scene) {
        base.Added(scene);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FractionRefillOnPlayer(Player player) {
        if (UseFractionRefill(player, DashCount)) {
            Audio.Play(twoDashes ? "event:/new_content/game/10_farewell/pinkdiamond_touch" : "event:/game/general/diamond_touch", Position);
            Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
            Collidable = false;
            Add(new Coroutine(RefillRoutine(player), true));
            // Respawns after 2.5 seconds, but only after a use that worked.
            respawnTimer = 2.5f;
        }
    }

    // return true if refill worked.
    public static bool UseFractionRefill(Player player, float dashCount) {
        // Example: 1.5 gives 1 full dash with a fraction of 0.5, so Dashes becomes 2 and the
        // fraction is stored as 0.5.
        int maxfullDashes = (int)dashCount;
        float remainingFraction = dashCount - maxfullDashes;
        float currentFraction = GetDashFraction(player) ?? 0f;
        // Applies only if the player has less than dashCount, counting the fraction, or is low on
        // stamina, as vanilla refills require.
        if (player.Dashes + currentFraction < dashCount || player.Stamina < 20f /* Refill requires 20 stamina */) {
            // Order of operations: set dash fraction to what the refill gave us. Cast to dashes the whole part. Refill stamina as vanilla Refills do
            SetDashFraction(player, remainingFraction);
            // Any nonzero fraction is counted as one whole extra dash here.
            player.Dashes = maxfullDashes + (int)Math.Ceiling(remainingFraction);
            player.RefillStamina();
            return true;
        }

        return false;
    }

    public static float? GetDashFraction(Player player) {
        return DynamicData.For(player).Get<float>("DorsaTra_DashFraction");
    }

    public static void SetDashFraction(Player player, float fraction) {
        DynamicData.For(player).Set("DorsaTra_DashFraction", fraction);
    }

    internal static class Hooks {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Hook() {
            On.Celeste.Player.ctor += Player_Ctor;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Unhook() {
            On.Celeste.Player.ctor -= Player_Ctor;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Player_Ctor(On.Celeste.Player.orig_ctor orig, Player self, Vector2 position, PlayerSpriteMode mode) {
            // Every player gets a fraction of 0 when created, so GetDashFraction has a value to
            // read.
            orig(self, position, mode);
            // initialize dash fraction
            SetDashFraction(self, 0f);
        }
    }
}
