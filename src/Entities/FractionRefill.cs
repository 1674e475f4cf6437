/*
 * A refill that grants a fractional dash count. The whole part becomes the player's dashes, and
 * the remainder is stored on the player through DynamicData under a custom key. On touch,
 * FractionRefillOnPlayer calls UseFractionRefill and, if that succeeds, plays the feedback,
 * disables collision and starts the respawn routine. The constructor hook writes a zero remainder
 * onto each new Player.
 */
using System;
using System.Runtime.CompilerServices;
using Monocle;
using MonoMod.Utils;
using Microsoft.Xna.Framework;
using Celeste.Mod;
using Celeste.Mod.Entities;

namespace Celeste.Mod.DorsaTra.Entities {
    [CustomEntity("DorsaTra/FractionRefill")]
    [Tracked]
    public class FractionRefill : Refill {
        #region Variables

		public float DashCount;

        #endregion

        #region Constructors

		[MethodImpl(MethodImplOptions.NoInlining)]
		public FractionRefill(EntityData data, Vector2 offset)
			: this(data.Position + offset, data.Float("dashCount"), data.Bool("oneUse")) {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public FractionRefill(Vector2 position, float dashCount, bool oneUse)
			: base(position, false, oneUse) {
            DashCount = dashCount;
			
			// Takes over the base Refill touch callback, so the fractional logic runs instead of
			// the vanilla dash refill.
			Get<PlayerCollider>().OnCollide = FractionRefillOnPlayer;
		}

        #endregion

        #region Event handlers

        public override void Added(Scene scene) {
            base.Added(scene);
        }
		#endregion

		#region Event handlers

        [MethodImpl(MethodImplOptions.NoInlining)]
		public void FractionRefillOnPlayer(Player player) {
            if (UseFractionRefill(player, DashCount)) {
                Audio.Play(twoDashes ? "event:/new_content/game/10_farewell/pinkdiamond_touch" : "event:/game/general/diamond_touch", Position);
                Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
                Collidable = false;
                Add(new Coroutine(RefillRoutine(player), true));
                respawnTimer = 2.5f;
            }
        }

        public static bool UseFractionRefill(Player player, float dashCount) {
            // Splits the count, e.g. 1.5 gives d = 1 and f = 0.5.
            int d = (int) dashCount;
            float f = dashCount - d;
            // The player's current total counts the stored remainder, so 1 dash plus 0.5 reads as
            // 1.5, which is not below 1.5.
            float dashes = player.Dashes + (GetDashFraction(player) ?? 0f);

            // Low stamina alone is enough, as vanilla refills require (they need 20).
            if (dashes < dashCount || player.Stamina < 20f) {
                SetDashFraction(player, f);
                // Ceiling turns any nonzero remainder into one extra real dash: 1.5 yields 2
                // dashes with 0.5 recorded, while 2.0 yields exactly 2.
                player.Dashes = d + (int) System.Math.Ceiling((decimal) f);
                player.RefillStamina();
                return true;
            }

            return false;
        }

        public static float? GetDashFraction(Player player) => DynamicData.For(player).Get<float>("DorsaTra_DashFraction");

        public static void SetDashFraction(Player player, float fraction) {
            DynamicData.For(player).Set("DorsaTra_DashFraction", fraction);
        }

        #endregion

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
                orig.Invoke(self, position, mode);

                // Runs after orig, once the player exists, so the remainder key holds a value from
                // the start.
                SetDashFraction(self, 0f);
            }
		}
    }
}
