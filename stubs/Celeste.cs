// Stand-in for the game's own classes (namespace Celeste) that the mod builds on: plain and small,
// with the members the mod reaches. Sound, rumble, particles, bloom, displacement and shakes do
// nothing. Player.SwimUpdate, Water.Update, Water.Surface.Update and BreathingMinigame.Routine hold
// the IL shapes the mod's IL hooks look for; the On hooks chain around the bodies named orig_*.
// The breathing challenge completes on its own: Routine sets Completed after 2 s of breathing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod;

namespace Celeste {
    /// <summary>
    /// Drives a level through Monocle's scene. A core mode change on Level reaches the tracked
    /// CoreModeListener components. Player moves itself through Actor and then fires triggers and
    /// PlayerCollider callbacks, where Refill, FlyFeather and Booster react, and each of those
    /// counts its respawn timer down in Update.
    /// </summary>
    public enum PlayerSpriteMode { Madeline }
    public enum RumbleStrength { Light, Medium, Strong, Climb }
    public enum RumbleLength { Short, Medium }

    public class EntityData {
        public string Name;
        public Vector2 Position;
        public Vector2[] Nodes = Array.Empty<Vector2>();
        public Dictionary<string, object> Values = new();

        public int Width => Int("width");
        public int Height => Int("height");

        public int Int(string key, int defaultValue = 0) => Values.TryGetValue(key, out object value) ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : defaultValue;
        public float Float(string key, float defaultValue = 0f) => Values.TryGetValue(key, out object value) ? Convert.ToSingle(value, CultureInfo.InvariantCulture) : defaultValue;
        public bool Bool(string key, bool defaultValue = false) => Values.TryGetValue(key, out object value) ? Convert.ToBoolean(value, CultureInfo.InvariantCulture) : defaultValue;
        public string Attr(string key, string defaultValue = "") => Values.TryGetValue(key, out object value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : defaultValue;
        public Vector2? FirstNodeNullable(Vector2? offset = null) => Nodes.Length == 0 ? null : Nodes[0] + (offset ?? Vector2.Zero);
    }

    public class Session {
        public enum CoreModes { None, Hot, Cold }

        public CoreModes CoreMode;
        public readonly HashSet<string> Flags = new();

        public bool GetFlag(string flag) => Flags.Contains(flag);

        public void SetFlag(string flag, bool setTo = true) {
            if (setTo) {
                Flags.Add(flag);
            } else {
                Flags.Remove(flag);
            }
        }
    }

    public class Level : Scene {
        public Session Session = new();
        public Camera Camera = new();
        public bool Paused;
        public ParticleSystem Particles = new(), ParticlesFG = new();
        public DisplacementRenderer Displacement = new();

        /// <summary>A change is passed on to every CoreModeListener.</summary>
        public Session.CoreModes CoreMode {
            get => Session.CoreMode;
            set {
                if (Session.CoreMode != value) {
                    Session.CoreMode = value;
                    foreach (CoreModeListener listener in Tracker.GetComponents<CoreModeListener>()) {
                        listener.OnChange(value);
                    }
                }
            }
        }

        public void Shake(float time = 0.3f) { }
        public void DirectionalShake(Vector2 dir, float time = 0.3f) { }

        /// <summary>
        /// This stub calls each Water's RenderDisplacement here, after the entities draw. In
        /// Celeste a DisplacementRenderHook on the water draws it during the displacement pass
        /// instead.
        /// </summary>
        public override void Render() {
            base.Render();
            foreach (Water water in Tracker.GetEntities<Water>()) {
                water.RenderDisplacement();
            }
        }
    }

    public static class GFX {
        public static Atlas Game;
        public static SpriteBank SpriteBank;

        /// <summary>Reads the game's content (this assembly's Content folder) and the mod's Graphics folder.</summary>
        public static void Load(string modRoot) {
            string[] roots = { System.IO.Path.Combine(AppContext.BaseDirectory, "Content"), modRoot };
            Game = new Atlas("Gameplay", roots);
            SpriteBank = new SpriteBank(Game, roots);
        }
    }

    public static class Audio {
        public static void Play(string path) { }
        public static void Play(string path, Vector2 position) { }
    }

    public class VirtualJoystick {
        public Vector2 Value;
    }

    public class VirtualIntegerAxis {
        public int Value;
    }

    public static class Input {
        /// <summary>
        /// These hold whatever the runner writes. In Celeste their Value is refreshed from the
        /// controls every frame.
        /// </summary>
        public static VirtualJoystick Feather = new();
        public static VirtualIntegerAxis MoveY = new();

        public static void Rumble(RumbleStrength strength, RumbleLength length) { }
    }

    public class ParticleType { }

    public class ParticleSystem {
        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange) { }
        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange, float direction) { }
    }

    public class DisplacementRenderer {
        public void AddBurst(Vector2 position, float duration, float radiusFrom, float radiusTo, float alpha = 1f) { }
    }

    public static class SlashFx {
        public static void Burst(Vector2 position, float direction) { }
    }

    public static class GameplayRenderer {
        public static void Begin() { }
        public static void End() { }
    }

    public class SoundSource : Component {
        public bool DisposeOnTransition = true;

        public SoundSource() : base(true, false) { }

        public SoundSource Play(string path, string param = null, float value = 0f) => this;
        public SoundSource Stop(bool allowFadeout = true) => this;
        public SoundSource Param(string param, float value) => this;
    }

    public class BloomPoint : Component {
        public float Alpha;

        public BloomPoint(Vector2 position, float alpha, float radius) : base(false, true) {
            Alpha = alpha;
        }
    }

    public class PlayerSprite : Sprite {
        public int HairCount = 4;

        /// <summary>No textures: startStarFly runs four frames and goes on to starFly.</summary>
        public PlayerSprite(PlayerSpriteMode mode) : base("characters/player/") {
            Animations["startStarFly"] = new Animation { Frames = new MTexture[4], Delay = 0.1f, Goto = "starFly" };
            Animations["starFly"] = new Animation { Frames = new MTexture[1], Delay = 0.1f, Goto = "starFly" };
        }
    }

    public class PlayerHair : Component {
        public Color Color, Border;
        public Facings Facing;
        public bool SimulateMotion = true, DrawPlayerSpriteOutline;

        public PlayerHair(PlayerSprite sprite) : base(true, true) { }
    }

    public class Holdable : Component { }

    public class Leader : Component { }

    public class Follower : Component {
        public Leader Leader;
    }

    [Tracked]
    public class CoreModeListener : Component {
        public Action<Session.CoreModes> OnChange;

        public CoreModeListener(Action<Session.CoreModes> onChange) : base(false, false) {
            OnChange = onChange;
        }
    }

    [Tracked]
    public class PlayerCollider : Component {
        public Action<Player> OnCollide;

        /// <summary>
        /// The collider and featherCollider arguments are ignored, so Check always tests the
        /// entity's own collider. Celeste's PlayerCollider swaps in those colliders during the
        /// check.
        /// </summary>
        public PlayerCollider(Action<Player> onCollide, Collider collider = null, Collider featherCollider = null) : base(false, false) {
            OnCollide = onCollide;
        }

        public void Check(Player player) {
            if (player.CollideCheck(Entity)) {
                OnCollide(player);
            }
        }
    }

    [Tracked]
    public class WaterInteraction : Component {
        public Func<bool> IsDashing;

        public WaterInteraction(Func<bool> isDashing) : base(false, false) {
            IsDashing = isDashing;
        }

        public Vector2 AbsoluteCenter => Entity.Position + Entity.Collider.Center;

        public bool Check(Water water) => Entity.CollideCheck(water);
    }

    public struct CollisionData { }

    public delegate void Collision(CollisionData data);

    public class Platform : Entity {
        public Platform(Vector2 position) : base(position) { }
    }

    public class Solid : Platform {
        public Solid(Vector2 position, float width, float height, bool safe) : base(position) {
            Collider = new Hitbox(width, height);
        }
    }

    public class JumpThru : Platform {
        public JumpThru(Vector2 position, int width, bool safe) : base(position) {
            Collider = new Hitbox(width, 5f);
        }
    }

    [Tracked]
    public class DashBlock : Solid {
        public DashBlock(Vector2 position, float width, float height) : base(position, width, height, true) { }

        /// <summary>
        /// This stub only switches the block off and removes it. Celeste's Break also scatters
        /// debris, plays sounds and remembers a permanent block in the session.
        /// </summary>
        public void Break(Vector2 from, Vector2 direction, bool playSound = true, bool playDebrisSound = true) {
            Collidable = false;
            RemoveSelf();
        }
    }

    public class LightningBreakerBox : Solid {
        public LightningBreakerBox(EntityData data, Vector2 levelOffset) : base(data.Position + levelOffset, 32f, 32f, true) { }
    }

    public class Cloud : JumpThru {
        public float startY, speed;
        public bool waiting, returning;

        public Cloud(Vector2 position, bool fragile) : base(position, 32, false) {
            startY = Y;
        }
    }

    /// <summary>Moves pixel by pixel and stops before a Solid, reporting the hit.</summary>
    public class Actor : Entity {
        private Vector2 movementCounter;

        public Actor(Vector2 position) : base(position) { }

        public bool MoveH(float moveH, Collision onCollide = null, Solid pusher = null) {
            movementCounter.X += moveH;
            int move = (int) Math.Round(movementCounter.X);
            movementCounter.X -= move;
            return MoveHExact(move, onCollide, pusher);
        }

        public bool MoveV(float moveV, Collision onCollide = null, Solid pusher = null) {
            movementCounter.Y += moveV;
            int move = (int) Math.Round(movementCounter.Y);
            movementCounter.Y -= move;
            return MoveVExact(move, onCollide, pusher);
        }

        public bool MoveHExact(int moveH, Collision onCollide = null, Solid pusher = null) => MoveExact(Vector2.UnitX, moveH, onCollide);

        public bool MoveVExact(int moveV, Collision onCollide = null, Solid pusher = null) => MoveExact(Vector2.UnitY, moveV, onCollide);

        /// <summary>
        /// Only Solids stop movement here, and onCollide gets an empty CollisionData. In Celeste an
        /// actor moving down also lands on a JumpThru such as Cloud, and the collision data
        /// describes the hit.
        /// </summary>
        private bool MoveExact(Vector2 axis, int move, Collision onCollide) {
            Vector2 step = axis * Math.Sign(move);
            for (int moved = 0; moved != move; moved += Math.Sign(move)) {
                if (CollideCheck<Solid>(Position + step)) {
                    movementCounter -= movementCounter * axis;
                    onCollide?.Invoke(new CollisionData());
                    return true;
                }
                Position += step;
            }
            return false;
        }
    }

    public class TheoCrystal : Actor {
        public Vector2 Speed;
        public Holdable Hold;

        public TheoCrystal(Vector2 position) : base(position) {
            Collider = new Hitbox(8f, 10f, -4f, -10f);
            Add(Hold = new Holdable());
        }
    }

    public class Glider : Actor {
        public Vector2 Speed;
        public Holdable Hold;

        public Glider(Vector2 position) : base(position) {
            Collider = new Hitbox(8f, 10f, -4f, -10f);
            Add(Hold = new Holdable());
        }
    }

    public class Puffer : Actor {
        public Vector2 hitSpeed;

        public Puffer(Vector2 position) : base(position) {
            Collider = new Hitbox(12f, 10f, -6f, -5f);
        }
    }

    public class Seeker : Actor {
        public Vector2 Speed;

        public Seeker(Vector2 position) : base(position) {
            Collider = new Hitbox(6f, 6f, -3f, -3f);
        }
    }

    public class PlayerSeeker : Actor {
        public Vector2 speed;

        public PlayerSeeker(Vector2 position) : base(position) {
            Collider = new Hitbox(10f, 10f, -5f, -5f);
        }
    }

    /// <summary>
    /// Setting State here only stores the value. Monocle's StateMachine is a component, and it also
    /// runs the old state's end callback, the new state's begin callback and its coroutine.
    /// </summary>
    public class StateMachine {
        private int state;
        public bool Locked;

        /// <summary>A change is refused while locked.</summary>
        public int State {
            get => state;
            set {
                if (!Locked) {
                    state = value;
                }
            }
        }
    }

    /// <summary>
    /// Falls in the normal state, swims through SwimUpdate while in water, is held in place while
    /// boosting or a dummy; enters triggers and touches player colliders after moving. It has no
    /// dash of its own.
    /// </summary>
    [Tracked]
    public class Player : Actor {
        public const int StNormal = 0, StSwim = 3, StBoost = 4, StDummy = 11;
        private static readonly MethodInfo swimUpdate = typeof(Player).GetMethod(nameof(orig_SwimUpdate));

        public Vector2 Speed;
        public int Dashes = 1;
        public float Stamina = 110f;
        public Facings Facing = Facings.Right;
        public StateMachine StateMachine;
        public Holdable Holding;
        private readonly HashSet<Trigger> triggersInside = new();

        public Player(Vector2 position, PlayerSpriteMode spriteMode) : base(position) {
            On.Celeste.Player.Ctor.Chain((self, pos, mode) => self.orig_ctor(pos, mode))(this, position, spriteMode);
        }

        public void orig_ctor(Vector2 position, PlayerSpriteMode spriteMode) {
            Position = position;
            Collider = new Hitbox(8f, 11f, -4f, -11f);
            StateMachine = new StateMachine();
            Add(new WaterInteraction(() => false));
        }

        public void RefillStamina() => Stamina = 110f;

        public void Drop() => Holding = null;

        public void PointBounce(Vector2 from) {
            Speed = (Center - from).SafeNormalize(-Vector2.UnitY) * 220f;
            StateMachine.State = StNormal;
        }

        public override void Update() {
            base.Update();
            float delta = Engine.DeltaTime;
            if (StateMachine.State == StNormal) {
                Speed.X = Calc.Approach(Speed.X, 0f, 400f * delta);
                Speed.Y = Calc.Approach(Speed.Y, 160f, 900f * delta);
                if (CollideCheck<Water>()) {
                    StateMachine.State = StSwim;
                }
            } else if (StateMachine.State == StSwim) {
                StateMachine.State = SwimUpdate();
            }
            if (StateMachine.State == StNormal || StateMachine.State == StSwim) {
                MoveH(Speed.X * delta, _ => Speed.X = 0f);
                MoveV(Speed.Y * delta, _ => Speed.Y = 0f);
            }
            foreach (Trigger trigger in Scene.Tracker.GetEntities<Trigger>()) {
                bool inside = CollideCheck(trigger);
                if (inside && triggersInside.Add(trigger)) {
                    trigger.OnEnter(this);
                } else if (!inside) {
                    triggersInside.Remove(trigger);
                }
            }
            foreach (PlayerCollider collider in Scene.Tracker.GetComponents<PlayerCollider>()) {
                if (collider.Entity?.Collidable == true) {
                    collider.Check(this);
                }
            }
        }

        public int SwimUpdate() => ILHooks.TryRun(swimUpdate, out object state, this) ? (int) state : orig_SwimUpdate();

        /// <summary>
        /// Steers toward the feather input: 60 px/s under water, 80 at the surface; with no vertical
        /// input under water the player rises at 60 px/s.
        /// </summary>
        public int orig_SwimUpdate() {
            bool underwater = CollideCheck<Water>(Position - Vector2.UnitY * 8f);
            Vector2 aim = Input.Feather.Value;
            float maxX = underwater ? 60f : 80f;
            float maxY = 80f;
            Speed.X = Calc.Approach(Speed.X, maxX * aim.X, 600f * Engine.DeltaTime);
            if (underwater && aim.Y == 0f) {
                Speed.Y = Calc.Approach(Speed.Y, -60f, 600f * Engine.DeltaTime);
            } else {
                Speed.Y = Calc.Approach(Speed.Y, maxY * aim.Y, 600f * Engine.DeltaTime);
            }
            return CollideCheck<Water>() ? StSwim : StNormal;
        }
    }

    [Tracked(true)]
    public class Trigger : Entity {
        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset) {
            Collider = new Hitbox(data.Width, data.Height);
        }

        /// <summary>
        /// Only OnEnter exists in this stub. Celeste's Trigger also has OnStay and OnLeave, which
        /// its Player calls while inside and on leaving.
        /// </summary>
        public virtual void OnEnter(Player player) { }
    }

    /// <summary>Gives its dashes and stamina when the player needs them, and respawns 2.5 s later unless one-use.</summary>
    public class Refill : Entity {
        public bool twoDashes, oneUse;
        public float respawnTimer;

        public Refill(Vector2 position, bool twoDashes, bool oneUse) : base(position) {
            this.twoDashes = twoDashes;
            this.oneUse = oneUse;
            Collider = new Hitbox(16f, 16f, -8f, -8f);
            Add(new PlayerCollider(OnPlayer));
        }

        private void OnPlayer(Player player) {
            int dashes = twoDashes ? 2 : 1;
            if (player.Dashes < dashes || player.Stamina < 20f) {
                player.Dashes = dashes;
                player.RefillStamina();
                Collidable = false;
                Add(new Coroutine(RefillRoutine(player)));
                respawnTimer = 2.5f;
            }
        }

        public override void Update() {
            base.Update();
            if (respawnTimer > 0f && (respawnTimer -= Engine.DeltaTime) <= 0f) {
                Collidable = Visible = true;
            }
        }

        public IEnumerator RefillRoutine(Player player) {
            yield return null;
            Visible = false;
            if (oneUse) {
                RemoveSelf();
            }
        }
    }

    /// <summary>Taken by the player (who has no flight of its own here); respawns 3 s later unless single use.</summary>
    [Tracked]
    public class FlyFeather : Entity {
        public static ParticleType P_Collect = new(), P_Flying = new(), P_Boost = new();

        public bool shielded, singleUse;
        public Level level;
        public Sprite sprite;
        public Image outline;
        public float respawnTimer;

        public FlyFeather(Vector2 position, bool shielded, bool singleUse) : base(position) {
            this.shielded = shielded;
            this.singleUse = singleUse;
            Collider = new Hitbox(20f, 20f, -10f, -10f);
            Add(new PlayerCollider(OnPlayer));
            Add(sprite = new Sprite("objects/flyFeather/"));
            Add(outline = new Image(null) { Visible = false });
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            level = SceneAs<Level>();
        }

        private void OnPlayer(Player player) {
            Collidable = false;
            if (!singleUse) {
                outline.Visible = true;
                respawnTimer = 3f;
            }
        }

        public override void Update() {
            base.Update();
            if (respawnTimer > 0f && (respawnTimer -= Engine.DeltaTime) <= 0f) {
                Collidable = sprite.Visible = true;
                outline.Visible = false;
            }
        }
    }

    /// <summary>
    /// Takes the player in, holds it 0.25 s, launches it along the feather input (or its facing) at
    /// 240 px/s and respawns 1 s later through Respawn.
    /// </summary>
    [Tracked]
    public class Booster : Entity {
        public bool red, BoostingPlayer, Ch9HubBooster;
        public Sprite sprite;
        public Entity outline;
        public float respawnTimer, cannotUseTimer;

        public Booster(Vector2 position, bool red) : base(position) {
            this.red = red;
            Collider = new Circle(10f, 0f, 2f);
            Add(sprite = GFX.SpriteBank.Create(red ? "boosterRed" : "booster"));
            Add(new PlayerCollider(OnPlayer));
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            scene.Add(outline = new Entity(Position) { Visible = false });
        }

        public void OnPlayer(Player player) => On.Celeste.Booster.OnPlayerHook.Chain((self, p) => self.orig_OnPlayer(p))(this, player);

        public void orig_OnPlayer(Player player) {
            if (respawnTimer <= 0f && cannotUseTimer <= 0f && !BoostingPlayer) {
                cannotUseTimer = 0.45f;
                BoostingPlayer = true;
                player.StateMachine.State = Player.StBoost;
                player.Speed = Vector2.Zero;
                sprite.Play("inside");
                Add(new Coroutine(BoostRoutine(player)));
            }
        }

        private IEnumerator BoostRoutine(Player player) {
            for (float held = 0f; held < 0.25f; held += Engine.DeltaTime) {
                player.Position = Center + new Vector2(0f, player.Height / 2f);
                yield return null;
            }
            player.StateMachine.State = Player.StNormal;
            player.Speed = Input.Feather.Value.SafeNormalize(Vector2.UnitX * (float) player.Facing) * 240f;
            BoostingPlayer = false;
            sprite.Visible = false;
            outline.Visible = true;
            respawnTimer = 1f;
        }

        public override void Update() {
            base.Update();
            cannotUseTimer -= Engine.DeltaTime;
            if (respawnTimer > 0f && (respawnTimer -= Engine.DeltaTime) <= 0f) {
                Respawn();
            }
        }

        public void Respawn() => On.Celeste.Booster.RespawnHook.Chain(self => self.orig_Respawn())(this);

        public void orig_Respawn() {
            sprite.Visible = true;
            sprite.Play("loop", true);
            outline.Visible = false;
        }
    }

    public class BreathingRumbler : Entity { }

    /// <summary>
    /// The breathing challenge. Routine fades the background in, shows its text when winnable,
    /// stores whether it may pause, and completes after 2 s of breathing: it sets Completed.
    /// </summary>
    public class BreathingMinigame : Entity {
        public bool winnable, Pausing, Completed, TextShown;
        public float bgAlpha;

        public BreathingMinigame(bool winnable = true, BreathingRumbler rumbler = null) {
            this.winnable = winnable;
            Add(new Coroutine(Routine()));
        }

        public IEnumerator Routine() {
            while (bgAlpha < 1f) {
                bgAlpha = Calc.Approach(bgAlpha, 1f, Engine.DeltaTime * 4f);
                yield return null;
            }
            if (winnable) {
                TextShown = true;
            }
            Pausing = winnable;
            yield return 2f;
            Completed = true;
        }
    }

    /// <summary>
    /// A body of water with a top surface (and a bottom one when fullSurface). Entities with a
    /// WaterInteraction ripple the top surface when they enter or leave it.
    /// </summary>
    [Tracked]
    public class Water : Entity {
        private static readonly MethodInfo update = typeof(Water).GetMethod(nameof(orig_Update));

        public Surface TopSurface, BottomSurface;
        public List<Surface> Surfaces = new();
        private readonly HashSet<WaterInteraction> contains = new();
        private readonly bool hideBody;

        public Water(Vector2 position, bool fullSurface, bool hideBody, float width, float height) : base(position) {
            Collider = new Hitbox(width, height);
            this.hideBody = hideBody;
            Surfaces.Add(TopSurface = new Surface(Position + new Vector2(width / 2f, 8f), -Vector2.UnitY, width, height));
            if (fullSurface) {
                Surfaces.Add(BottomSurface = new Surface(Position + new Vector2(width / 2f, height - 8f), Vector2.UnitY, width, height));
            }
        }

        public override void Update() {
            if (!ILHooks.TryRun(update, out _, this)) {
                orig_Update();
            }
        }

        public void orig_Update() {
            base.Update();
            List<Surface>.Enumerator surfaces = Surfaces.GetEnumerator();
            while (surfaces.MoveNext()) {
                surfaces.Current.Update();
            }
            foreach (WaterInteraction component in Scene.Tracker.GetComponents<WaterInteraction>()) {
                Vector2 center = component.AbsoluteCenter;
                bool wasInside = contains.Contains(component);
                bool inside = component.Check(this);
                if (wasInside != inside) {
                    TopSurface.DoRipple(center, 1f);
                    if (wasInside) {
                        contains.Remove(component);
                    } else {
                        contains.Add(component);
                    }
                }
                if (component.IsDashing() && inside) {
                    TopSurface.DoRipple(center, 0.5f);
                }
            }
        }

        public override void Render() {
            foreach (Surface surface in Surfaces) {
                surface.Render(SceneAs<Level>().Camera);
            }
            if (!hideBody) {
                Draw.Rect(X, Y, Width, Height, Color.LightSkyBlue * 0.3f);
            }
        }

        public void RenderDisplacement() => On.Celeste.Water.RenderDisplacementHook.Chain(self => self.orig_RenderDisplacement())(this);

        public void orig_RenderDisplacement() => Draw.Rect(X, Y, Width, Height, new Color(0.5f, 0.5f, 0.25f, 1f));

        public class Tension {
            public float Position, Strength;
        }

        /// <summary>
        /// One side of the water: a line of Width centred on Position, facing Outwards. Its height at
        /// a point along it sums the ripples and the tensions; Update ages the ripples, lays the mesh
        /// out and moves the light rays on from rayStartIndex.
        /// </summary>
        public class Surface {
            private static readonly MethodInfo update = typeof(Surface).GetMethod(nameof(orig_Update));

            public class Ripple {
                public float Position, Height, Percent;
            }

            public Vector2 Position, Outwards;
            public float Width, Extent;
            public readonly List<Ripple> Ripples = new();
            public readonly List<Tension> Tensions = new();
            public readonly Vector2[] Mesh;
            public readonly float[] Rays = new float[6];
            public int rayStartIndex;

            public Surface(Vector2 position, Vector2 outwards, float width, float bodyHeight) {
                Position = position;
                Outwards = outwards;
                Width = width;
                Mesh = new Vector2[(int) (width / 4f) + 2];
            }

            private Vector2 Along => new(-Outwards.Y, Outwards.X);

            public float GetPointAlong(Vector2 position) => MathHelper.Clamp(Vector2.Dot(position - (Position - Along * (Width / 2f)), Along), 0f, Width);

            public void DoRipple(Vector2 position, float multiplier) =>
                Ripples.Add(new Ripple { Position = GetPointAlong(position), Height = 4f * multiplier });

            public Tension SetTension(Vector2 position, float strength) {
                Tension tension = new() { Position = GetPointAlong(position), Strength = strength };
                Tensions.Add(tension);
                return tension;
            }

            public void RemoveTension(Tension tension) => Tensions.Remove(tension);

            public float GetSurfaceHeight(float position) =>
                On.Celeste.Water.Surface.GetSurfaceHeightHook.Chain((self, at) => self.orig_GetSurfaceHeight(at))(this, position);

            /// <summary>A ripple spreads 32 px over its second of life; a tension pulls the surface in by up to 6 px within 16 px.</summary>
            public float orig_GetSurfaceHeight(float position) {
                float height = 0f;
                foreach (Ripple ripple in Ripples) {
                    float spread = 4f + ripple.Percent * 32f, distance = Math.Abs(position - ripple.Position);
                    if (distance < spread) {
                        height += ripple.Height * (1f - ripple.Percent) * MathF.Cos(distance / spread * MathHelper.PiOver2);
                    }
                }
                foreach (Tension tension in Tensions) {
                    height -= tension.Strength * 6f * Math.Max(0f, 1f - Math.Abs(position - tension.Position) / 16f);
                }
                return height;
            }

            public void Update() {
                if (!ILHooks.TryRun(update, out _, this)) {
                    orig_Update();
                }
            }

            public void orig_Update() {
                float delta = Engine.DeltaTime;
                int index;
                Ripple ripple;
                for (index = Ripples.Count - 1; index >= 0; index--) {
                    ripple = Ripples[index];
                    ripple.Percent += delta;
                    if (ripple.Percent >= 1f) {
                        Ripples.RemoveAt(index);
                    }
                }
                Vector2 along = Along;
                Vector2 start = Position - along * (Width / 2f);
                int count = Mesh.Length;
                float spacing = Width / (count - 1);
                float distance;
                float height;
                float lowest = 0f;
                float highest = 0f;
                for (index = 0; index < count; index++) {
                    distance = index * spacing;
                    height = GetSurfaceHeight(distance);
                    Mesh[index] = start + along * distance + Outwards * height;
                    lowest = Math.Min(lowest, height);
                    highest = Math.Max(highest, height);
                }
                Extent = highest - lowest;
                int rayStart = rayStartIndex;
                for (index = rayStart; index < Rays.Length; index++) {
                    Rays[index] = (Rays[index] + delta) % 1f;
                }
                rayStartIndex = (rayStart + 1) % Rays.Length;
            }

            /// <summary>
            /// This stub only records a line in Draw.Log. Celeste's surface draws its mesh and
            /// light rays.
            /// </summary>
            public void Render(Camera camera) =>
                Draw.Log.Add($"Surface {Position.X},{Position.Y} outwards {Outwards.X},{Outwards.Y} width {Width} ripples {Ripples.Count} tensions {Tensions.Count}");
        }
    }
}
