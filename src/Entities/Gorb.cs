/*
 * Makes a sprite-drawn entity that, while a Player is in the scene, hovers around a point 80
 * pixels above the player and 60 pixels to one side. It swaps sides each time it reaches that
 * point, so it sweeps back and forth. Its horizontal speed eases toward a capped velocity, and its
 * vertical speed mostly follows a sine wave.
 */
using System;
using System.Runtime.CompilerServices;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.DorsaTra.Entities;

[CustomEntity("DorsaTra/Gorb")]
[Tracked]
public class Gorb : Entity
{
    public const float AccelX = 0.1f;

    public const float AccelY = 0.1f;

    public const float MaxSpeedX = 1.5f;

    public const float MaxSpeedY = 1.5f;

    public Vector2 Speed;

    public Sprite sprite;

    public int dir;

    public float Sinner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Gorb(EntityData data, Vector2 offset)
        : this(data.Position + offset)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Gorb(Vector2 position)
        : base(position)
    {
        Add(sprite = GFX.SpriteBank.Create("DorsaTra_gorb"));
        dir = 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        Player player = Scene.Tracker.GetEntity<Player>();
        if (player != null)
        {
            float targetX = player.X + 60 * dir;
            float targetY = player.Y - 80f;
            // The inner Approach minus X gives the step toward the target clamped to ±1.5, for
            // example 0.4 when 0.4 px away and 1.5 when 10 px away. SpeedX then moves toward that
            // step by at most 0.1 per update.
            SpeedX = Calc.Approach(SpeedX, Calc.Approach(X, targetX, MaxSpeedX) - X, AccelX);
            SpeedY = Calc.Approach(SpeedY, Calc.Approach(Y, targetY, MaxSpeedY) - Y, AccelY);
            // SpeedY becomes 0.9·sin(Sinner) plus 0.1 of the clamped step, so it bobs by about ±1
            // while creeping toward the target height.
            SpeedY = MathHelper.Lerp((float)Math.Sin(Sinner), Calc.Approach(Y, targetY, MaxSpeedY) - Y, 0.1f);
            Position += Speed;

            // Multiplying both sides by dir lets one test cover either direction: with dir = -1 it
            // fires once X is at or left of targetX.
            if (X * dir >= targetX * dir)
            {
                dir *= -1;
            }
            Sinner += 0.1f;
            if (Sinner >= Math.PI * 2.0)
            {
                Sinner = (float)(Sinner % (Math.PI * 2.0));
            }
        }
    }

    public float SpeedX
    {
        get
        {
            return Speed.X;
        }
        set
        {
            Speed.X = value;
        }
    }

    public float SpeedY
    {
        get
        {
            return Speed.Y;
        }
        set
        {
            Speed.Y = value;
        }
    }

    public class Needle
    {
    }
}
