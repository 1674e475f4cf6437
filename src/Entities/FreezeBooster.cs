using System.Runtime.CompilerServices;
using Monocle;
using MonoMod.Utils;
using Microsoft.Xna.Framework;
using Celeste.Mod;
using Celeste.Mod.Entities;

namespace Celeste.Mod.DorsaTra.Entities {
    [CustomEntity("DorsaTra/FreezeBooster")]
    [TrackedAs(typeof(Booster))]
    public partial class FreezeBooster : Booster {
        private string flag;
        private bool notCoreMode;

        private bool iceMode;

        private Wiggler moveWiggler;
        private Vector2 moveWiggleDir;

        /*
        Normal sprites:
            booster
            boosterRed

        Freeze sprites:
            DorsaTra_freezeBooster
            DorsaTra_freezeBoosterRed
        */

        [MethodImpl(MethodImplOptions.NoInlining)]
        public FreezeBooster(EntityData data, Vector2 offset)
            : this(data.Position + offset, data.Bool("red"), data.Bool("notCoreMode"), data.Attr("flag")) {
            Ch9HubBooster = data.Bool("ch9_hub_booster");
        }

        /// <summary>
        /// Hitbox is a radius-10 circle offset 2 down. With no flag the look follows core mode
        /// changes. With a flag, Update polls it instead, so no core mode listener is added.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FreezeBooster(Vector2 position, bool red, bool notCoreMode, string flag)
            : base(position, red) {
            this.flag = flag;
            this.notCoreMode = notCoreMode;
            this.Collider = new Circle(10f, 0f, 2f);

            Add(new PlayerCollider(OnPlayer, null, null));

            if (flag == "") {
                Add(new CoreModeListener(OnChangeMode));
            }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Added(Scene scene) {
            base.Added(scene);
            // This is the starting look. In flag mode, Update corrects it on the first frame if
            // the flag disagrees.
            iceMode = SceneAs<Level>().CoreMode == Session.CoreModes.Cold || notCoreMode;
            moveWiggler = Wiggler.Create(0.8f, 2f);
            moveWiggler.StartZero = true;
            Add(moveWiggler);

            // Load custom sprites
            Remove(sprite);

            // The base sprite is replaced because the sprite name depends on both red and iceMode.
            if (red)
                sprite = iceMode ? GFX.SpriteBank.Create("DorsaTra_freezeBoosterRed") : GFX.SpriteBank.Create("boosterRed");
            else
                sprite = iceMode ? GFX.SpriteBank.Create("DorsaTra_freezeBooster") : GFX.SpriteBank.Create("booster");
            Add(sprite);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Update() {
            base.Update();
            if (iceMode) sprite.Position = Vector2.Zero; // so that I don't have to edit the sprite files

            if (flag != "") {
                // The look is ice whenever the flag value differs from notCoreMode. With
                // notCoreMode false, a set flag means ice. With notCoreMode true, a set flag means
                // normal.
                bool checkMode = !(SceneAs<Level>().Session.GetFlag(flag) == notCoreMode);
                // if core mode flag (true -> normal mode, false -> ice mode) and notCoreMode is false
                // if core mode flag (false -> normal mode, true -> ice mode) and notCoreMode is true
                if (checkMode != iceMode) OnChangeMode(checkMode);
            }
        }

        /// <summary>
        /// iceMode is always recorded, but the sprite is swapped only while the booster is idle:
        /// not respawning, not in its use cooldown and not carrying the player. Otherwise
        /// Booster_Respawn applies the new look later. Because iceMode changes even while busy,
        /// Update does not call this again every frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnChangeMode(bool mode) {
            iceMode = mode;
            if (respawnTimer <= 0f && cannotUseTimer <= 0f && !BoostingPlayer) {
                Remove(sprite);
                if (red) {
                    sprite = iceMode ? GFX.SpriteBank.Create("DorsaTra_freezeBoosterRed") : GFX.SpriteBank.Create("boosterRed");
                } else {
                    sprite = iceMode ? GFX.SpriteBank.Create("DorsaTra_freezeBooster") : GFX.SpriteBank.Create("booster");
                }
                Add(sprite);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnChangeMode(Session.CoreModes mode) {
            iceMode = mode == Session.CoreModes.Cold;
            if (respawnTimer <= 0f && cannotUseTimer <= 0f && !BoostingPlayer) {
                Remove(sprite);
                if (red) {
                    sprite = iceMode ? GFX.SpriteBank.Create("DorsaTra_freezeBoosterRed") : GFX.SpriteBank.Create("boosterRed");
                } else {
                    sprite = iceMode ? GFX.SpriteBank.Create("DorsaTra_freezeBooster") : GFX.SpriteBank.Create("booster");
                }
                Add(sprite);
            }
        }

        /// <summary>
        /// Update pins the ice sprite at zero, so the wiggle of a bounce is applied only while
        /// drawing: the sprite is offset along moveWiggleDir by the wiggler's value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Render() {
            Vector2 position = sprite.Position;
            sprite.Position += moveWiggleDir * moveWiggler.Value * 3f;
            base.Render();
            sprite.Position = position;
        }

        internal static partial class Hooks {
			[MethodImpl(MethodImplOptions.NoInlining)]
			public static void Hook() {
                On.Celeste.Booster.OnPlayer += Booster_OnPlayer;
                On.Celeste.Booster.Respawn += Booster_Respawn;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public static void Unhook() {
                On.Celeste.Booster.OnPlayer -= Booster_OnPlayer;
                On.Celeste.Booster.Respawn -= Booster_Respawn;
			}

			/// <summary>
			/// Runs for every Booster but acts only on an idle FreezeBooster in ice mode: frozen, it can't
			/// be entered, so the player is bounced off its centre and it wiggles away from the player.
			/// Every other case, a busy or respawning one included, goes through orig.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public static void Booster_OnPlayer(On.Celeste.Booster.orig_OnPlayer orig, Booster self, Player player) {
                if (self is FreezeBooster booster && booster.iceMode
                    && booster.respawnTimer <= 0f && booster.cannotUseTimer <= 0f && !booster.BoostingPlayer) {
                    Audio.Play("event:/game/06_reflection/feather_state_bump", booster.Position);
                    player.PointBounce(booster.Center);
                    booster.moveWiggleDir = (booster.Center - player.Center).SafeNormalize(Vector2.UnitY);
                    booster.moveWiggler.Start();
                    return;
                }

                orig(self, player);
            }

			/// <summary>
			/// Runs for every Booster but acts only on FreezeBooster. The sprite is rebuilt before
			/// orig so the respawn plays with the look that matches the current iceMode.
			/// </summary>
			public static void Booster_Respawn(On.Celeste.Booster.orig_Respawn orig, Booster self) {
                if (self is FreezeBooster booster) {
                    booster.Remove(booster.sprite);
                    if (booster.red) {
                        booster.sprite = booster.iceMode ? GFX.SpriteBank.Create("DorsaTra_freezeBoosterRed") : GFX.SpriteBank.Create("boosterRed");
                    } else {
                        booster.sprite = booster.iceMode ? GFX.SpriteBank.Create("DorsaTra_freezeBooster") : GFX.SpriteBank.Create("booster");
                    }
                    booster.Add(booster.sprite);
                }

                orig(self);
            }
		}
    }
}
