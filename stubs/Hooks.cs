// Stand-in for the hook events that the hooking library generates from the game (On.Celeste.*,
// IL.Celeste.*): only the ones the mod uses. An On event's handlers run as a chain around the
// stand-in's own body; an IL event registers an IL hook on the stand-in method holding the body.
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace MonoMod {
    public class OnHook<THook, TOrig> where THook : Delegate where TOrig : Delegate {
        private readonly List<THook> handlers = new();
        private readonly Func<THook, TOrig, TOrig> link;

        public OnHook(Func<THook, TOrig, TOrig> link) {
            this.link = link;
        }

        public void Add(THook handler) => handlers.Add(handler);

        public void Remove(THook handler) => handlers.Remove(handler);

        /// <summary>The body wrapped by each handler; the one added last runs first.</summary>
        public TOrig Chain(TOrig body) {
            foreach (THook handler in handlers) {
                body = link(handler, body);
            }
            return body;
        }
    }

    public class ILEvent {
        private readonly MethodBase target;
        private readonly Dictionary<ILContext.Manipulator, ILHook> hooks = new();

        /// <summary>
        /// The target is looked up by name among instance methods only. A static method gives null
        /// here, and an overloaded name throws AmbiguousMatchException, whereas a generated event
        /// is bound to one exact method.
        /// </summary>
        public ILEvent(Type type, string method) {
            target = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        public void Add(ILContext.Manipulator manipulator) => hooks[manipulator] = new ILHook(target, manipulator);

        public void Remove(ILContext.Manipulator manipulator) {
            if (hooks.Remove(manipulator, out ILHook hook)) {
                hook.Dispose();
            }
        }
    }
}

namespace On.Celeste {
    public static class Player {
        public delegate void orig_ctor(global::Celeste.Player self, Vector2 position, global::Celeste.PlayerSpriteMode mode);
        public delegate void hook_ctor(orig_ctor orig, global::Celeste.Player self, Vector2 position, global::Celeste.PlayerSpriteMode mode);
        public static readonly MonoMod.OnHook<hook_ctor, orig_ctor> Ctor = new((h, next) => (self, position, mode) => h(next, self, position, mode));
        public static event hook_ctor ctor { add => Ctor.Add(value); remove => Ctor.Remove(value); }
    }

    public static class Booster {
        public delegate void orig_OnPlayer(global::Celeste.Booster self, global::Celeste.Player player);
        public delegate void hook_OnPlayer(orig_OnPlayer orig, global::Celeste.Booster self, global::Celeste.Player player);
        public static readonly MonoMod.OnHook<hook_OnPlayer, orig_OnPlayer> OnPlayerHook = new((h, next) => (self, player) => h(next, self, player));
        public static event hook_OnPlayer OnPlayer { add => OnPlayerHook.Add(value); remove => OnPlayerHook.Remove(value); }

        public delegate void orig_Respawn(global::Celeste.Booster self);
        public delegate void hook_Respawn(orig_Respawn orig, global::Celeste.Booster self);
        public static readonly MonoMod.OnHook<hook_Respawn, orig_Respawn> RespawnHook = new((h, next) => self => h(next, self));
        public static event hook_Respawn Respawn { add => RespawnHook.Add(value); remove => RespawnHook.Remove(value); }
    }

    public static class Water {
        public delegate void orig_RenderDisplacement(global::Celeste.Water self);
        public delegate void hook_RenderDisplacement(orig_RenderDisplacement orig, global::Celeste.Water self);
        public static readonly MonoMod.OnHook<hook_RenderDisplacement, orig_RenderDisplacement> RenderDisplacementHook = new((h, next) => self => h(next, self));
        public static event hook_RenderDisplacement RenderDisplacement { add => RenderDisplacementHook.Add(value); remove => RenderDisplacementHook.Remove(value); }

        public static class Surface {
            public delegate float orig_GetSurfaceHeight_float(global::Celeste.Water.Surface self, float position);
            public delegate float hook_GetSurfaceHeight_float(orig_GetSurfaceHeight_float orig, global::Celeste.Water.Surface self, float position);
            public static readonly MonoMod.OnHook<hook_GetSurfaceHeight_float, orig_GetSurfaceHeight_float> GetSurfaceHeightHook = new((h, next) => (self, position) => h(next, self, position));
            public static event hook_GetSurfaceHeight_float GetSurfaceHeight_float { add => GetSurfaceHeightHook.Add(value); remove => GetSurfaceHeightHook.Remove(value); }
        }
    }
}

namespace IL.Celeste {
    public static class Player {
        private static readonly MonoMod.ILEvent swimUpdate = new(typeof(global::Celeste.Player), "orig_SwimUpdate");
        public static event ILContext.Manipulator SwimUpdate { add => swimUpdate.Add(value); remove => swimUpdate.Remove(value); }
    }

    public static class Water {
        private static readonly MonoMod.ILEvent update = new(typeof(global::Celeste.Water), "orig_Update");
        public static event ILContext.Manipulator Update { add => update.Add(value); remove => update.Remove(value); }

        public static class Surface {
            private static readonly MonoMod.ILEvent update = new(typeof(global::Celeste.Water.Surface), "orig_Update");
            public static event ILContext.Manipulator Update { add => update.Add(value); remove => update.Remove(value); }
        }
    }
}
