// Stand-in for the game's engine (namespace Monocle): scenes that update their entities and
// components, a tracker, colliders, coroutines, tweens, wigglers, sprites and an atlas read from
// the Graphics/ folders. Nothing is rasterised: drawing is recorded in Draw.Log.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using MonoMod;

namespace Monocle {
    [AttributeUsage(AttributeTargets.Class)]
    public class Tracked : Attribute {
        public bool Inherited;

        public Tracked(bool inherited = false) {
            Inherited = inherited;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TrackedAs : Attribute {
        public Type TrackedAsType;

        public TrackedAs(Type trackedAsType) {
            TrackedAsType = trackedAsType;
        }
    }

    public enum Facings { Right = 1, Left = -1 }

    public delegate float Easer(float t);

    public static class Ease {
        public static readonly Easer SineInOut = t => -(MathF.Cos(MathF.PI * t) - 1f) / 2f;
        public static readonly Easer CubeOut = t => 1f - MathF.Pow(1f - t, 3f);
    }

    public static class Engine {
        /// <summary>
        /// This is fixed at one sixtieth of a second here. In Monocle the engine recomputes it each
        /// frame from the elapsed time and the time rate.
        /// </summary>
        public static float DeltaTime = 1f / 60f;
        public static Pooler Pooler = new();
    }

    public class Pooler {
        /// <summary>
        /// This always builds a new entity, while Monocle's Pooler hands back recycled instances of
        /// pooled types.
        /// </summary>
        public T Create<T>() where T : Entity, new() => new T();
    }

    public static class Calc {
        /// <summary>
        /// This is seeded with 0, so every run draws the same sequence; Monocle's Calc.Random is
        /// created without a seed.
        /// </summary>
        public static Random Random = new(0);

        public static float Approach(float val, float target, float maxMove) =>
            val > target ? Math.Max(val - maxMove, target) : Math.Min(val + maxMove, target);

        public static Vector2 Approach(Vector2 val, Vector2 target, float maxMove) {
            if (maxMove == 0f || val == target) {
                return val;
            }
            Vector2 diff = target - val;
            return diff.Length() < maxMove ? target : val + Vector2.Normalize(diff) * maxMove;
        }

        public static float ClampedMap(float val, float min, float max, float newMin = 0f, float newMax = 1f) =>
            MathHelper.Clamp((val - min) / (max - min), 0f, 1f) * (newMax - newMin) + newMin;

        public static float LerpClamp(float value1, float value2, float lerp) => MathHelper.Lerp(value1, value2, MathHelper.Clamp(lerp, 0f, 1f));

        public static Color HexToColor(string hex) =>
            new(Convert.ToInt32(hex[..2], 16), Convert.ToInt32(hex[2..4], 16), Convert.ToInt32(hex[4..6], 16));

        public static float Angle(Vector2 vector) => MathF.Atan2(vector.Y, vector.X);

        public static Vector2 AngleToVector(float angle, float length) => new(MathF.Cos(angle) * length, MathF.Sin(angle) * length);

        public static Vector2 SafeNormalize(this Vector2 vec, Vector2 ifZero) => vec == Vector2.Zero ? ifZero : Vector2.Normalize(vec);

        public static Vector2 RotateTowards(this Vector2 vec, float targetAngle, float maxMoveAngle) {
            float angle = Angle(vec);
            float diff = MathHelper.WrapAngle(targetAngle - angle);
            return AngleToVector(angle + Math.Clamp(diff, -maxMoveAngle, maxMoveAngle), vec.Length());
        }

        public static Vector2 ShakeVector(this Random random) => new(random.Next(-1, 2), random.Next(-1, 2));
    }

    public abstract class Collider {
        public Entity Entity;
        public Vector2 Position;

        public abstract float Width { get; set; }
        public abstract float Height { get; set; }

        public float AbsoluteLeft => Entity.X + Position.X + LeftOffset;
        public float AbsoluteTop => Entity.Y + Position.Y + TopOffset;
        protected virtual float LeftOffset => 0f;
        protected virtual float TopOffset => 0f;
        public Vector2 Center => Position + new Vector2(LeftOffset + Width / 2f, TopOffset + Height / 2f);

        public abstract bool Collide(Collider other);
    }

    public class Hitbox : Collider {
        public Hitbox(float width, float height, float x = 0f, float y = 0f) {
            Width = width;
            Height = height;
            Position = new Vector2(x, y);
        }

        public override float Width { get; set; }
        public override float Height { get; set; }

        public override bool Collide(Collider other) {
            if (other is Circle circle) {
                return circle.Collide(this);
            }
            return AbsoluteLeft < other.AbsoluteLeft + other.Width && other.AbsoluteLeft < AbsoluteLeft + Width &&
                AbsoluteTop < other.AbsoluteTop + other.Height && other.AbsoluteTop < AbsoluteTop + Height;
        }
    }

    public class Circle : Collider {
        public float Radius;

        public Circle(float radius, float x = 0f, float y = 0f) {
            Radius = radius;
            Position = new Vector2(x, y);
        }

        public override float Width { get => Radius * 2f; set => Radius = value / 2f; }
        public override float Height { get => Radius * 2f; set => Radius = value / 2f; }
        protected override float LeftOffset => -Radius;
        protected override float TopOffset => -Radius;
        public Vector2 AbsoluteCenter => Entity.Position + Position;

        /// <summary>
        /// The other collider is treated as its bounding rectangle, so two circles collide once one
        /// reaches the other's square, not its round edge as in Monocle. For example, radius-4
        /// circles centred at (0,0) and (6,6) are about 8.5 apart yet collide here. The nearest
        /// point of the second circle's box, (2,2), lies about 2.8 from the first centre, which is
        /// less than 4.
        /// </summary>
        public override bool Collide(Collider other) {
            Vector2 closest = Vector2.Clamp(AbsoluteCenter, new Vector2(other.AbsoluteLeft, other.AbsoluteTop),
                new Vector2(other.AbsoluteLeft + other.Width, other.AbsoluteTop + other.Height));
            return Vector2.DistanceSquared(closest, AbsoluteCenter) < Radius * Radius;
        }
    }

    public class Component {
        public Entity Entity;
        public bool Active = true;
        public bool Visible = true;

        public Component(bool active = true, bool visible = true) {
            Active = active;
            Visible = visible;
        }

        public virtual void Added(Entity entity) => Entity = entity;
        public virtual void Removed(Entity entity) => Entity = null;
        public virtual void Update() { }
        public virtual void Render() { }
        public void RemoveSelf() => Entity?.Remove(this);
    }

    public class ComponentList : IEnumerable<Component> {
        private readonly List<Component> components = new();

        public void Add(Component component) => components.Add(component);
        public void Remove(Component component) => components.Remove(component);

        public void Update() {
            foreach (Component component in components.ToArray()) {
                if (component.Active && component.Entity != null) {
                    component.Update();
                }
            }
        }

        public void Render() {
            foreach (Component component in components.ToArray()) {
                if (component.Visible) {
                    component.Render();
                }
            }
        }

        public IEnumerator<Component> GetEnumerator() => components.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Entity {
        public Vector2 Position;
        public bool Active = true;
        public bool Visible = true;
        public bool Collidable = true;
        public readonly ComponentList Components = new();
        private Collider collider;

        public Entity(Vector2 position) {
            Position = position;
        }

        public Entity() : this(Vector2.Zero) { }

        public Collider Collider {
            get => collider;
            set {
                collider = value;
                if (value != null) {
                    value.Entity = this;
                }
            }
        }

        public Scene Scene { get; private set; }
        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public float Width => collider?.Width ?? 0f;
        public float Height => collider?.Height ?? 0f;
        public float Left => collider?.AbsoluteLeft ?? X;
        public float Top => collider?.AbsoluteTop ?? Y;
        public float Right => Left + Width;
        public float Bottom => Top + Height;
        public Vector2 Center => new(Left + Width / 2f, Top + Height / 2f);
        public Vector2 CenterLeft => new(Left, Top + Height / 2f);
        public Vector2 CenterRight => new(Right, Top + Height / 2f);

        public virtual void Added(Scene scene) => Scene = scene;
        public virtual void Awake(Scene scene) { }
        public virtual void Removed(Scene scene) => Scene = null;
        public virtual void Update() => Components.Update();
        public virtual void Render() => Components.Render();

        public void Add(Component component) {
            Components.Add(component);
            component.Added(this);
        }

        public void Remove(Component component) {
            Components.Remove(component);
            component.Removed(this);
        }

        public T Get<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        public T SceneAs<T>() where T : Scene => (T) Scene;

        public void RemoveSelf() => Scene?.Remove(this);

        public bool CollideCheck(Entity other) =>
            other != this && other.Collidable && collider != null && other.collider != null && collider.Collide(other.collider);

        public bool CollideCheck(Entity other, Vector2 at) {
            Vector2 old = Position;
            Position = at;
            bool result = CollideCheck(other);
            Position = old;
            return result;
        }

        public bool CollideCheck<T>() where T : Entity => CollideFirst<T>() != null;

        public bool CollideCheck<T>(Vector2 at) where T : Entity => CollideFirst<T>(at) != null;

        /// <summary>
        /// This scans every scene entity assignable to T, so T need not be tracked. Monocle reads
        /// the tracker's list for T instead and throws for an untracked type.
        /// </summary>
        public T CollideFirst<T>() where T : Entity => Scene.Entities.OfType<T>().FirstOrDefault(CollideCheck);

        public T CollideFirst<T>(Vector2 at) where T : Entity {
            Vector2 old = Position;
            Position = at;
            T result = CollideFirst<T>();
            Position = old;
            return result;
        }

        /// <summary>The first T hit at the given position that is not already overlapped where the entity is.</summary>
        public T CollideFirstOutside<T>(Vector2 at) where T : Entity =>
            Scene.Entities.OfType<T>().FirstOrDefault(other => !CollideCheck(other) && CollideCheck(other, at));

        public List<Entity> CollideAll<T>() where T : Entity => Scene.Entities.OfType<T>().Where(CollideCheck).Cast<Entity>().ToList();
    }

    public class Scene {
        public readonly List<Entity> Entities = new();
        public Tracker Tracker { get; }
        public float TimeActive;
        private readonly List<Entity> toAdd = new(), toRemove = new();

        public Scene() {
            Tracker = new Tracker(this);
        }

        public void Add(Entity entity) => toAdd.Add(entity);

        public void Remove(Entity entity) => toRemove.Add(entity);

        /// <summary>Adds and removes the entities asked for since the last call; the added ones wake after all are in.</summary>
        public void UpdateLists() {
            Entity[] removed = toRemove.ToArray(), added = toAdd.ToArray();
            toRemove.Clear();
            toAdd.Clear();
            foreach (Entity entity in removed) {
                if (Entities.Remove(entity)) {
                    entity.Removed(this);
                }
            }
            foreach (Entity entity in added) {
                Entities.Add(entity);
                entity.Added(this);
            }
            foreach (Entity entity in added) {
                entity.Awake(this);
            }
        }

        public bool OnInterval(float interval) =>
            (int) ((TimeActive - Engine.DeltaTime) / interval) < (int) (TimeActive / interval);

        public virtual void Update() {
            UpdateLists();
            foreach (Entity entity in Entities.ToArray()) {
                if (entity.Active && entity.Scene == this) {
                    entity.Update();
                }
            }
            TimeActive += Engine.DeltaTime;
        }

        /// <summary>
        /// Entities draw in list order, that is, the order in which they were added, whereas
        /// Monocle sorts them by depth.
        /// </summary>
        public virtual void Render() {
            foreach (Entity entity in Entities.ToArray()) {
                if (entity.Visible) {
                    entity.Render();
                }
            }
        }
    }

    /// <summary>Lists the scene's entities and components by the type they are tracked as.</summary>
    public class Tracker {
        private readonly Scene scene;

        public Tracker(Scene scene) {
            this.scene = scene;
        }

        private static bool TracksAs(Type type, Type asType) {
            if (type.GetCustomAttributes<TrackedAs>(false).Any(attribute => attribute.TrackedAsType == asType)) {
                return true;
            }
            for (Type current = type; current != null; current = current.BaseType) {
                if (current == asType && current.GetCustomAttribute<Tracked>(false) is { } tracked && (current == type || tracked.Inherited)) {
                    return true;
                }
            }
            return false;
        }

        private static void EnsureTracked(Type type) {
            if (type.GetCustomAttribute<Tracked>(true) == null) {
                throw new Exception($"{type.Name} is not tracked");
            }
        }

        public T GetEntity<T>() where T : Entity => (T) GetEntities<T>().FirstOrDefault();

        public List<Entity> GetEntities<T>() where T : Entity {
            EnsureTracked(typeof(T));
            return scene.Entities.Where(entity => TracksAs(entity.GetType(), typeof(T))).ToList();
        }

        public List<Component> GetComponents<T>() where T : Component {
            EnsureTracked(typeof(T));
            return scene.Entities.SelectMany(entity => entity.Components).Where(component => TracksAs(component.GetType(), typeof(T))).ToList();
        }
    }

    /// <summary>
    /// Runs an IEnumerator over frames: null waits one frame, a float waits that many seconds, an
    /// IEnumerator runs nested. An IL-hooked MoveNext runs its edited body.
    /// </summary>
    public class Coroutine : Component {
        private readonly Stack<IEnumerator> enumerators = new();
        private readonly bool removeOnComplete;
        private float waitTimer;

        public Coroutine(IEnumerator functionCall, bool removeOnComplete = true) : base(true, false) {
            enumerators.Push(functionCall);
            this.removeOnComplete = removeOnComplete;
        }

        public override void Update() {
            if (waitTimer > 0f) {
                waitTimer -= Engine.DeltaTime;
                return;
            }
            while (enumerators.Count > 0) {
                IEnumerator now = enumerators.Peek();
                MethodBase moveNext = now.GetType().GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (ILHooks.TryRun(moveNext, out object result, now) ? (bool) result : now.MoveNext()) {
                    if (now.Current is IEnumerator nested) {
                        enumerators.Push(nested);
                        continue;
                    }
                    if (now.Current is float seconds) {
                        waitTimer = seconds;
                    }
                    return;
                }
                enumerators.Pop();
            }
            Active = false;
            if (removeOnComplete) {
                RemoveSelf();
            }
        }
    }

    public class Tween : Component {
        public enum TweenMode { YoyoLooping }

        public Action<Tween> OnUpdate;
        public float Percent;
        public float Eased;
        private Easer easer;
        private float duration, timeLeft;
        private bool reverse;

        /// <summary>
        /// The mode is ignored, and every tween loops back and forth. Monocle's Tween also has
        /// persisting, one-shot and plain looping modes.
        /// </summary>
        public static Tween Create(TweenMode mode, Easer easer = null, float duration = 1f, bool start = false) {
            Tween tween = new() { easer = easer, duration = duration, Active = false };
            if (start) {
                tween.Start();
            }
            return tween;
        }

        public void Start() {
            timeLeft = duration;
            Active = true;
        }

        public override void Update() {
            timeLeft -= Engine.DeltaTime;
            float linear = duration <= 0f ? 1f : Math.Max(0f, timeLeft) / duration;
            Percent = reverse ? linear : 1f - linear;
            Eased = easer?.Invoke(Percent) ?? Percent;
            OnUpdate?.Invoke(this);
            if (timeLeft <= 0f) {
                reverse = !reverse;
                timeLeft = duration;
            }
        }
    }

    /// <summary>A fading oscillation: Value swings between -1 and 1 for duration seconds.</summary>
    public class Wiggler : Component {
        public bool StartZero;
        public float Value;
        private float duration, frequency, timer;

        public static Wiggler Create(float duration, float frequency) => new() { duration = duration, frequency = frequency, Active = false };

        public void Start() {
            timer = 0f;
            Active = true;
        }

        public override void Update() {
            timer += Engine.DeltaTime;
            float phase = timer * frequency * MathHelper.TwoPi;
            Value = (StartZero ? MathF.Sin(phase) : MathF.Cos(phase)) * Math.Max(0f, 1f - timer / duration);
            if (timer >= duration) {
                Value = 0f;
                Active = false;
            }
        }
    }

    public class GraphicsComponent : Component {
        public Vector2 Position;
        public Vector2 Scale = Vector2.One;
        public Color Color = Color.White;

        public GraphicsComponent() : base(false, true) { }

        public Vector2 RenderPosition => (Entity?.Position ?? Vector2.Zero) + Position;
    }

    public class Image : GraphicsComponent {
        public MTexture Texture;

        public Image(MTexture texture) {
            Texture = texture;
        }

        public override void Render() => Texture?.Draw(RenderPosition, Color);
    }

    public class Sprite : Image {
        public class Animation {
            public MTexture[] Frames;
            public float Delay;
            public string Goto;
        }

        public string Path;
        public readonly Dictionary<string, Animation> Animations = new();
        public string CurrentAnimationID = "";
        private int frame;
        private float timer;

        public Sprite(string path = "") : base(null) {
            Path = path;
            Active = true;
        }

        /// <summary>
        /// randomizeFrame is ignored here, so playback always starts at the first frame; in Monocle
        /// it starts at a random frame.
        /// </summary>
        public void Play(string id, bool restart = false, bool randomizeFrame = false) {
            if (CurrentAnimationID == id && !restart) {
                return;
            }
            Animation animation = Animations.TryGetValue(id, out Animation found) ? found : throw new KeyNotFoundException($"No animation {id} in sprite {Path}");
            CurrentAnimationID = id;
            frame = 0;
            timer = animation.Delay;
            Texture = animation.Frames.FirstOrDefault();
        }

        public void SetColor(Color color) => Color = color;

        public override void Update() {
            if (!Animations.TryGetValue(CurrentAnimationID, out Animation animation) || (timer -= Engine.DeltaTime) > 0f) {
                return;
            }
            timer += animation.Delay;
            if (++frame < animation.Frames.Length) {
                Texture = animation.Frames[frame];
            } else if (animation.Goto != null) {
                Play(animation.Goto, true);
            } else {
                frame = animation.Frames.Length - 1;
            }
        }
    }

    public class MTexture {
        public string AtlasPath;
        public Rectangle ClipRect;

        public MTexture(string atlasPath, Rectangle clipRect) {
            AtlasPath = atlasPath;
            ClipRect = clipRect;
        }

        /// <summary>
        /// applyTo is ignored and a new texture is always returned, whereas Monocle fills in and
        /// returns applyTo when one is given.
        /// </summary>
        public MTexture GetSubtexture(int x, int y, int width, int height, MTexture applyTo = null) =>
            new(AtlasPath, new Rectangle(ClipRect.X + x, ClipRect.Y + y, width, height));

        public void Draw(Vector2 position) => Draw(position, Color.White);

        public void Draw(Vector2 position, Color color) =>
            Monocle.Draw.Log.Add($"Texture {AtlasPath} [{ClipRect.X},{ClipRect.Y} {ClipRect.Width}x{ClipRect.Height}] at {position.X},{position.Y}{(color == Color.White ? "" : " " + color)}");
    }

    /// <summary>Textures of the Graphics/Atlases/&lt;name&gt; folders of the given content roots, by path.</summary>
    public class Atlas {
        private readonly Dictionary<string, MTexture> textures = new();

        public Atlas(string name, IEnumerable<string> roots) {
            foreach (string folder in roots.Select(root => System.IO.Path.Combine(root, "Graphics", "Atlases", name)).Where(Directory.Exists)) {
                foreach (string file in Directory.GetFiles(folder, "*.png", SearchOption.AllDirectories)) {
                    string path = System.IO.Path.ChangeExtension(System.IO.Path.GetRelativePath(folder, file), null).Replace('\\', '/');
                    byte[] header = new byte[24];
                    using (FileStream stream = File.OpenRead(file)) {
                        stream.ReadExactly(header);
                    }
                    // A PNG's IHDR holds the width and height as big-endian integers at bytes 16 and 20.
                    int width = header[16] << 24 | header[17] << 16 | header[18] << 8 | header[19];
                    int height = header[20] << 24 | header[21] << 16 | header[22] << 8 | header[23];
                    textures[path] = new MTexture(path, new Rectangle(0, 0, width, height));
                }
            }
        }

        public MTexture this[string path] => textures.TryGetValue(path, out MTexture texture) ? texture : throw new KeyNotFoundException($"No texture {path}");

        /// <summary>The numbered textures path00, path01, ... in order.</summary>
        public List<MTexture> GetAtlasSubtextures(string path) {
            List<MTexture> frames = textures.Where(pair => pair.Key.StartsWith(path) && pair.Key.Length > path.Length && pair.Key[path.Length..].All(char.IsDigit))
                .OrderBy(pair => pair.Key).Select(pair => pair.Value).ToList();
            return frames.Count > 0 ? frames : throw new KeyNotFoundException($"No textures {path}");
        }
    }

    /// <summary>The sprites of the Graphics/Sprites.xml files of the content roots.</summary>
    public class SpriteBank {
        private readonly Atlas atlas;
        private readonly Dictionary<string, XElement> sprites = new();

        public SpriteBank(Atlas atlas, IEnumerable<string> roots) {
            this.atlas = atlas;
            foreach (string file in roots.Select(root => System.IO.Path.Combine(root, "Graphics", "Sprites.xml")).Where(File.Exists)) {
                foreach (XElement sprite in XDocument.Load(file).Root.Elements()) {
                    sprites[sprite.Name.LocalName] = sprite;
                }
            }
        }

        public Sprite Create(string id) {
            XElement xml = sprites.TryGetValue(id, out XElement found) ? found : throw new KeyNotFoundException($"No sprite {id}");
            Sprite sprite = new((string) xml.Attribute("path"));
            foreach (XElement anim in xml.Elements()) {
                sprite.Animations[(string) anim.Attribute("id")] = new Sprite.Animation {
                    Frames = atlas.GetAtlasSubtextures(sprite.Path + (string) anim.Attribute("path")).ToArray(),
                    Delay = (float?) anim.Attribute("delay") ?? 0.1f,
                    Goto = anim.Name.LocalName == "Loop" ? (string) anim.Attribute("id") : (string) anim.Attribute("goto")
                };
            }
            sprite.Play((string) xml.Attribute("start"));
            return sprite;
        }
    }

    /// <summary>Records each drawing call as a line of Log.</summary>
    public static class Draw {
        public static readonly List<string> Log = new();

        public static void Rect(float x, float y, float width, float height, Color color) =>
            Log.Add($"Rect {x},{y} {width}x{height} {color}");
    }

    public class Camera {
        public Vector2 Position;
        public int Width = 320, Height = 180;

        public float Left => Position.X;
        public float Top => Position.Y;
        public float Right => Position.X + Width;
        public float Bottom => Position.Y + Height;
    }
}
