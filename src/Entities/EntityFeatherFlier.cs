/*
 * Carries a hidden entity through feather-style star flight, drawn as a Madeline sprite with hair.
 * The constructor builds the sprite, sounds and hitbox and starts StarFlyCoroutine; Init then
 * hands it an entity, hides that entity and takes its speed. While transforming, Update only
 * brakes to a stop. After the coroutine launches, Update steers by feather input until
 * starFlyTimer runs out, and each frame it moves with collision and pins the entity to the flier.
 * StarFlyEnd restores the entity, passes it the final speed through ReleaseEntity and removes the
 * flier.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.DorsaTra.Entities;

/// <summary>
/// Tracked with subclasses, so EntityFeather can list every flier through the level tracker.
/// </summary>
[Tracked(true)]
public class EntityFeatherFlier : Actor
{
    /// <summary>
    /// Flight tint for sprite and hair; EntityFeather also applies it when it renews a flier.
    /// </summary>
    public static Color starFlyColor = Calc.HexToColor("ffd65c");

    // Regular hair color.
    public static Color NormalHairColor = Calc.HexToColor("AC3232");

    /// <summary>
    /// Starts facing right; Init switches it to left only when the starting X speed is negative,
    /// and it sets the launch direction when no input is held.
    /// </summary>
    private Facings Facing = Facings.Right;

    public PlayerSprite Sprite;

    private PlayerHair Hair;

    /// <summary>
    /// The carried entity stays in the scene but is inactive, invisible and not collidable, and its
    /// position follows the flier.
    /// </summary>
    public Entity entity;

    public Vector2 Speed;

    /// <summary>
    /// Set from construction until the coroutine launches; while it is set, Update only brakes and
    /// the timer does not count down.
    /// </summary>
    private bool starFlyTransforming;

    /// <summary>
    /// Seconds of flight left; it starts at 0, so collisions during transforming just stop motion,
    /// and it is set to 2 at launch or renewal.
    /// </summary>
    public float starFlyTimer;

    private BloomPoint starFlyBloom;

    private SoundSource starFlyLoopSfx;

    private SoundSource starFlyWarningSfx;

    /// <summary>
    /// Last steering direction, reused as the aim when input is neutral.
    /// </summary>
    private Vector2 starFlyLastDir;

    /// <summary>
    /// Ramp from 0 to 1 that raises the target speed from 140 toward 190 over one second of steady
    /// input.
    /// </summary>
    private float starFlySpeedLerp;

    /// <summary>
    /// Delegates are cached once, so the Move calls in Update don't create new ones every frame.
    /// </summary>
    private Collision onCollideH;

    private Collision onCollideV;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public EntityFeatherFlier() : base(Vector2.Zero) {
        Sprite = new PlayerSprite(PlayerSpriteMode.Madeline);
        Sprite.Scale.X = -1f;
        Sprite.Play("startStarFly", false, false);
        Hair = new PlayerHair(Sprite);
        Hair.Color = starFlyColor;
        Hair.Border = Color.Black;
        Hair.SimulateMotion = false;
        Add(Hair);
        Add(Sprite);
        if (starFlyBloom == null) {
            Add(starFlyBloom = new BloomPoint(new Vector2(0f, -6f), 0f, 16f));
        }

        starFlyBloom.Visible = true;
        starFlyBloom.Alpha = 0f;
        Add(new Coroutine(StarFlyCoroutine(), true));
        if (starFlyLoopSfx == null) {
            Add(starFlyLoopSfx = new SoundSource());
            // The sounds survive room transitions instead of being disposed.
            starFlyLoopSfx.DisposeOnTransition = false;
            Add(starFlyWarningSfx = new SoundSource());
            starFlyWarningSfx.DisposeOnTransition = false;
        }

        starFlyTransforming = true;
        starFlyLoopSfx.Play("event:/game/06_reflection/feather_state_loop", "feather_speed", 1f);
        starFlyWarningSfx.Stop();
        onCollideH = OnCollideH;
        onCollideV = OnCollideV;
        // An 8x8 box spanning -4..4 on X and -10..-2 on Y, so Position sits just below it like a
        // player's feet.
        Collider = new Hitbox(8f, 8f, -4f, -10f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public EntityFeatherFlier Init(Entity entity, Vector2 position) {
        this.entity = entity;
        // Freezes the entity right away so it neither updates nor collides while carried.
        DeactivateEntity();
        Speed = EntityFeather.GetEntitySpeed(entity);
        if (Speed.X < 0f) {
            Facing = Facings.Left;
        }

        Hair.Facing = Facing;
        Position = position;

        return this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DeactivateEntity() {
        entity.Active = false;
        entity.Visible = false;
        entity.Collidable = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ActivateEntity() {
        entity.Active = true;
        entity.Visible = true;
        entity.Collidable = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update() {
        base.Update();
        Level level = SceneAs<Level>();
        // The bloom fades in to 0.7 at 2 per second, reaching it in 0.35 seconds.
        starFlyBloom.Alpha = Calc.Approach(starFlyBloom.Alpha, 0.7f, Engine.DeltaTime * 2f);
        Input.Rumble(RumbleStrength.Climb, RumbleLength.Short);
        if (starFlyTransforming) {
            // Braking at 1000 per second stops a 250-speed entity in 0.25 s; StarFlyCoroutine
            // waits for exactly zero.
            Speed = Calc.Approach(Speed, Vector2.Zero, 1000f * Engine.DeltaTime);
        } else {
            Vector2 aim = Input.Feather.Value;
            bool noInput = false;
            if (aim == Vector2.Zero) {
                noInput = true;
                aim = starFlyLastDir;
            }

            Vector2 direction = Calc.SafeNormalize(Speed, Vector2.Zero);
            // The heading turns toward the aim at up to 320 degrees per second, about 5.3 degrees
            // a frame at 60 fps; from rest it jumps straight to the aim.
            Vector2 newDirection = starFlyLastDir =
                direction == Vector2.Zero ? aim : Calc.RotateTowards(direction, Calc.Angle(aim), 320f * (MathF.PI / 180f) * Engine.DeltaTime);
            float targetSpeed;
            // Neutral input cruises at 91; a heading within about 63 degrees of the aim (dot at
            // least 0.45) ramps from 140 to 190; sharper turns hold 140.
            if (noInput) {
                starFlySpeedLerp = 0f;
                targetSpeed = 91f;
            } else if (newDirection != Vector2.Zero && Vector2.Dot(newDirection, aim) >= 0.45f) {
                starFlySpeedLerp = Calc.Approach(starFlySpeedLerp, 1f, Engine.DeltaTime / 1f);
                targetSpeed = MathHelper.Lerp(140f, 190f, starFlySpeedLerp);
            } else {
                starFlySpeedLerp = 0f;
                targetSpeed = 140f;
            }

            starFlyLoopSfx.Param("feather_speed", noInput ? 0f : 1f);
            float speed = Speed.Length();
            speed = Calc.Approach(speed, targetSpeed, 1000f * Engine.DeltaTime);
            Speed = newDirection * speed;
            if (level.OnInterval(0.02f)) {
                level.Particles.Emit(FlyFeather.P_Flying, 1, Center, Vector2.One * 2f, Calc.Angle(-Speed));
            }

            starFlyTimer -= Engine.DeltaTime;
            // On expiry, up input gives a 100 upward kick, downward speed is cancelled and X is
            // capped at 140; this is the speed the entity is released with.
            if (starFlyTimer <= 0f) {
                if (Input.MoveY.Value == -1) {
                    Speed.Y = -100f;
                }

                if (Speed.Y > 0f) {
                    Speed.Y = 0f;
                }

                if (Math.Abs(Speed.X) > 140f) {
                    Speed.X = 140f * Math.Sign(Speed.X);
                }

                Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
                StarFlyEnd();
            }

            // In the last half second the color swaps every 0.05 s, and the hair copies it below.
            if (starFlyTimer < 0.5f && Scene.OnInterval(0.05f)) {
                if (Sprite.Color == starFlyColor) {
                    Sprite.Color = NormalHairColor;
                } else {
                    Sprite.Color = starFlyColor;
                }
            }
        }

        MoveH(Speed.X * Engine.DeltaTime, onCollideH);
        MoveV(Speed.Y * Engine.DeltaTime, onCollideV);
        // The entity's own Update is off, so the flier moves it every frame.
        entity.Position = Position;
        Hair.Facing = Facing;
        Hair.Color = Sprite.Color;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollideV(CollisionData data) {
        // Under 0.2 s of flight left, a hit only stops that axis; otherwise the flier bounces back
        // at half speed with a bump sound.
        if (starFlyTimer < 0.2f) {
            Speed.Y = 0f;
        } else {
            Audio.Play("event:/game/06_reflection/feather_state_bump");
            Input.Rumble(RumbleStrength.Light, RumbleLength.Medium);
            Speed.Y *= -0.5f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollideH(CollisionData data) {
        if (starFlyTimer < 0.2f) {
            Speed.X = 0f;
        } else {
            Audio.Play("event:/game/06_reflection/feather_state_bump");
            Input.Rumble(RumbleStrength.Light, RumbleLength.Medium);
            Speed.X *= -0.5f;
        }
    }

    // mostly based on Player.StarFlyCoroutine()
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator StarFlyCoroutine() {
        // Waits for the start animation and then for Update's braking to reach zero before
        // launching.
        while (Sprite.CurrentAnimationID == "startStarFly") {
            yield return null;
        }

        while (Speed != Vector2.Zero) {
            yield return null;
        }

        yield return 0.1f;
        Sprite.Color = starFlyColor;
        Sprite.HairCount = 7;
        Hair.DrawPlayerSpriteOutline = true;
        SceneAs<Level>().Displacement.AddBurst(Center, 0.25f, 8f, 32f, 1f);
        starFlyTransforming = false;
        starFlyTimer = 2f;
        Vector2 direction = Input.Feather.Value;
        if (direction == Vector2.Zero) {
            // Facings is -1 or 1, so with neutral input the launch is 250 straight left or right.
            direction = Vector2.UnitX * (float)Facing;
        }

        Speed = direction * 250f;
        SceneAs<Level>().Particles.Emit(FlyFeather.P_Boost, 12, Center, Vector2.One * 4f, Calc.Angle(-direction));
        Input.Rumble(RumbleStrength.Strong, RumbleLength.Medium);
        SceneAs<Level>().DirectionalShake(direction);
        // from original code
        while (starFlyTimer > 0.5f) {
            yield return null;
        }

        // The warning sound starts with half a second left, in step with the color blinking in
        // Update.
        starFlyWarningSfx.Play("event:/game/06_reflection/feather_state_warning");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StarFlyEnd() {
        Audio.Play("event:/game/06_reflection/feather_state_end");
        starFlyWarningSfx.Stop();
        starFlyLoopSfx.Stop();
        Hair.DrawPlayerSpriteOutline = false;
        Sprite.Color = Color.White;
        SceneAs<Level>().Displacement.AddBurst(Center, 0.25f, 8f, 32f);
        starFlyBloom.Visible = false;
        SceneAs<Level>().Particles.Emit(FlyFeather.P_Boost, 12, Center, Vector2.One * 4f, Calc.Angle(-Speed));
        // The entity is reactivated before ReleaseEntity writes its speed, and the flier then
        // leaves the scene.
        ActivateEntity();
        ReleaseEntity();
        RemoveSelf();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseEntity() {
        // Each known type gets the flight speed in the same field GetEntitySpeed reads.
        entity.Position = Position;
        if (entity is TheoCrystal crystal) {
            crystal.Speed = Speed;
        } else if (entity is Glider glider) {
            glider.Speed = Speed;
        } else if (entity is Puffer puffer) {
            puffer.hitSpeed = Speed;
        } else if (entity is Seeker seeker) {
            seeker.Speed = Speed;
        } else if (entity is PlayerSeeker playerSeeker) {
            playerSeeker.speed = Speed;
        } else if (entity is Cloud cloud) {
            // A cloud is re-anchored at the drop point and put back into its waiting state with no
            // speed.
            cloud.Position = Position;
            cloud.startY = Y;
            cloud.speed = 0f;
            cloud.waiting = true;
            cloud.returning = false;
        } else if (entity is Booster booster) {
            // A booster carries no speed, so only its outline is moved to the drop point.
            booster.outline.Position = Position;
        }
    }
}
