/*
 * A map feather that gives star flight to the entity types listed in its data, not only to the
 * player. The constructor turns comma-separated type names into Types, and Awake collects the
 * scene entities of those exact types. Each frame, Update checks for overlap with those entities
 * and with EntityFeatherFlier carriers already flying one of them. On a touch, OnEntity either
 * renews a flier's timer or hides the entity inside a new flier from the pooler. It then disables
 * the feather and runs the collect effects, unless a followed entity makes it back out first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Celeste.Mod.Entities;
using Celeste.Mod.Helpers;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.DorsaTra.Entities;

[CustomEntity("DorsaTra/EntityFeather")]
[TrackedAs(typeof(FlyFeather))]
public class EntityFeather : FlyFeather
{
    /// <summary>
    /// Reads position plus offset, the singleUse flag (default false) and the list of type names
    /// (default empty).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public EntityFeather(EntityData data, Vector2 offset)
        : this(data.Position + offset, data.Bool("singleUse", false), data.Attr("entities", "")) { }

    /// <summary>
    /// Types resolved from the entities attribute; Player is in it only when it is named.
    /// </summary>
    List<Type> typeList = new List<Type>();

    /// <summary>
    /// Scene entities whose exact type is listed, gathered once in Awake, so entities added later
    /// are not tracked.
    /// </summary>
    List<Entity> entityList = new List<Entity>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public EntityFeather(Vector2 position, bool singleUse, string entities)
        : base(position, false, singleUse) {
        if (entities != "") {
            string[] entityNames = entities.Split(",");
            foreach (string entityName in entityNames) {
                // The lookup ignores case and returns null instead of throwing, so names that
                // don't resolve are dropped.
                Type entityType = FakeAssembly.GetFakeEntryAssembly().GetType(entityName, false, true);
                if (entityType != null) {
                    typeList.Add(entityType);
                }
            }
        }
    }

    public override void Awake(Scene scene) {
        base.Awake(scene);
        foreach (Entity entity in scene.Entities) {
            // Matches the exact runtime type, so a subclass of a listed type is not picked up.
            if (typeList.Contains(entity.GetType())) {
                entityList.Add(entity);
            }
        }

        // Keeping the base PlayerCollider only when Player is listed lets the player still collect
        // the feather the usual way.
        if (!typeList.Contains(typeof(Player))) {
            // I was having issues with the PlayerCollider overlapping the entities I want to carry the feather, so I just got rid of it.
            Remove(Get<PlayerCollider>());
        }
    }

    public override void Update() {
        base.Update();
        // Collidable stays false from a pickup until the base respawn, so nothing can collect the
        // feather in between.
        if (!Collidable) {
            return;
        }

        foreach (Entity entity in entityList) {
            // The player is skipped here because it collects through the base PlayerCollider kept
            // in Awake.
            if (entity is Player) {
                continue;
            }

            if (CollideCheck(entity)) {
                OnEntity(entity);
                // Only the first overlapping entity is handled in this loop.
                break;
            }
        }

        // A carried entity is hidden and not collidable, so the flier itself is tested; this lets
        // another feather renew its flight.
        foreach (EntityFeatherFlier entity in level.Tracker.GetEntities<EntityFeatherFlier>()) {
            if (typeList.Contains(entity.entity.GetType())) {
                if (CollideCheck(entity)) {
                    OnEntity(entity);
                    break;
                }
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEntity(Entity entity) {
        // Read before Init deactivates the entity; a flier isn't a type GetEntitySpeed knows, so
        // it gives zero.
        Vector2 entitySpeed = GetEntitySpeed(entity);
        if (entity is EntityFeatherFlier flier) {
            // Resets the countdown to the same 2 seconds that StarFlyCoroutine sets at launch.
            flier.starFlyTimer = 2f;
            flier.Sprite.SetColor(EntityFeatherFlier.starFlyColor);
            Audio.Play(shielded ? "event:/game/06_reflection/feather_bubble_renew" : "event:/game/06_reflection/feather_renew", Position);
        } else {
            // An entity following a leader is left alone, and the feather stays collectable
            // because this returns before Collidable is cleared.
            if (entity.Get<Follower>() is { Leader: { } }) {
                return;
            }

            if (entity.Get<Holdable>() is { } holdable && level.Tracker.GetEntity<Player>() is { } player && player.Holding == holdable) {
                // A holdable entity the player carries is dropped first so the player no longer
                // carries it while it flies.
                player.Drop();
            }

            Audio.Play(shielded ? "event:/game/06_reflection/feather_bubble_get" : "event:/game/06_reflection/feather_get", Position);
            // Init hides the entity and copies its speed, and the flier starts at the entity's
            // position.
            level.Add(Engine.Pooler.Create<EntityFeatherFlier>().Init(entity, entity.Position));
        }

        Collidable = false;
        Add(new Coroutine(EntityCollectRoutine(entity, entitySpeed), true));
        // A reusable feather shows its outline and returns after 3 seconds through the base
        // respawn timer.
        if (!singleUse) {
            outline.Visible = true;
            respawnTimer = 3f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator EntityCollectRoutine(Entity entity, Vector2 entitySpeed) {
        level.Shake(0.3f);
        sprite.Visible = false;
        yield return 0.05f;
        // With zero speed the slash points from the entity's center toward the feather; otherwise
        // it follows the entity's motion.
        float direction = entitySpeed == Vector2.Zero ? Calc.Angle(Position - entity.Center) : Calc.Angle(entitySpeed);
        level.ParticlesFG.Emit(P_Collect, 10, Position, Vector2.One * 6f);
        SlashFx.Burst(Position, direction);
    }

    /// <summary>
    /// Only these five types report a speed, each from the field it moves by; ReleaseEntity writes
    /// the same fields back.
    /// </summary>
    public static Vector2 GetEntitySpeed(Entity entity) {
        if (entity is TheoCrystal crystal) {
            return crystal.Speed;
        }

        if (entity is Glider glider) {
            return glider.Speed;
        }

        if (entity is Puffer puffer) {
            return puffer.hitSpeed;
        }

        if (entity is Seeker seeker) {
            return seeker.Speed;
        }

        if (entity is PlayerSeeker playerSeeker) {
            return playerSeeker.speed;
        }


        // Everything else (cloud, regular boosters, no entity) isn't moving
        return Vector2.Zero;
    }
}
