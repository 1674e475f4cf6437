/*
 * Runs a rectangular water body with a rippling surface on each of its four sides, which can also
 * glide back and forth toward an optional node, shake, and bend its surfaces toward a nearby
 * player. Each Update watches every WaterInteraction: when one crosses into or out of the block,
 * the side nearest to it ripples, and a player inside it drags tension points along the enabled
 * sides. The Move methods step the block in whole pixels and carry the player in one of two ways:
 * directly when legacyMovePlayer is set, or otherwise by speeds that the Player.SwimUpdate IL hook
 * adds to the swimming player. The nested Hooks class must be registered with Hook and removed
 * with Unhook, and its patches change base Water and Surface behaviour only for WaterBlock and
 * WaterBlockSurface instances.
 */
using Celeste;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Celeste.Mod.Entities;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using static Celeste.Water;
using Mono.Cecil.Cil;
using Celeste.Mod.Helpers;

namespace Celeste.Mod.DorsaTra.Entities
{
    [CustomEntity("DorsaTra/WaterBlock")]
    [TrackedAs(typeof(Water))]
    public class WaterBlock : Water
    {
        public enum SurfaceModes
        {
            None,
            Ripple,
            Tension
        }
        /// <summary>
        /// Adds no members of its own; the hooks test a surface against this type to give only
        /// block surfaces their lowered, end-tapered height and to skip the later part of
        /// Surface.Update.
        /// </summary>
        public class WaterBlockSurface: Surface {
            public WaterBlockSurface(Vector2 position, Vector2 outwards, float width, float bodyHeight) : base(position, outwards, width, bodyHeight) {}
        }
        public Surface LeftSurface;
        public Surface RightSurface;
        public SurfaceModes TopSurfaceMode;
        public SurfaceModes BottomSurfaceMode;
        public SurfaceModes LeftSurfaceMode;
        public SurfaceModes RightSurfaceMode;
        public bool DoTopSurfaceTension;
        public bool DoBottomSurfaceTension;
        public bool DoLeftSurfaceTension;
        public bool DoRightSurfaceTension;
        public Tension playerTopTension;
        public Tension playerBottomTension;
        public Tension playerLeftTension;
        public Tension playerRightTension;
        public Color color;
        public Color surfaceColor;
        public Color fillColor;
        public Vector2 shakeAmount = Vector2.Zero;
        /// <summary>
        /// Optional first map node; when it is present, Added builds a tween that swings the block
        /// between its start position and this point.
        /// </summary>
        private Vector2? node;
        private bool shaking;
        private float shakeTimer;
        /// <summary>
        /// When true, MoveHExact and MoveVExact push the rider directly; when false, motion reaches
        /// a swimming player only through playerSpeedAddX/Y and the SwimUpdate hook.
        /// </summary>
        private bool legacyMovePlayer;
        public bool moveWith;
        /// <summary>
        /// Speed of the block's latest move, set by the Move methods and cleared at the end of each
        /// Update, so it stays non-zero only for frames in which the block moved.
        /// </summary>
        public Vector2 LiftSpeed = Vector2.Zero;
        /// <summary>
        /// Sub-pixel remainder left after rounding moves to whole pixels; it is kept between calls
        /// so that small per-frame moves still add up to full pixels.
        /// </summary>
        private Vector2 movementCounter;
        /// <summary>
        /// Speed added to a swimming player by the SwimUpdate hook, used only when moveWith is set
        /// and legacyMovePlayer is not; Update zeroes it after a frame with no movement.
        /// </summary>
        public float playerSpeedAddX;
        public float playerSpeedAddY;

        /// <summary>
        /// Reads map data; movePlayer and the four tension flags default to false, legacyMovePlayer
        /// defaults to true, and the first node is offset like the position.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WaterBlock(EntityData data, Vector2 offset)
            : this(data.Position + offset, data.Width, data.Height, data.Bool("movePlayer", false), data.FirstNodeNullable(offset), data.Bool("legacyMovePlayer", true), data.Bool("topTension", false), data.Bool("bottomTension", false), data.Bool("leftTension", false), data.Bool("rightTension", false)) {
        }

        /// <summary>
        /// Holds the interactions that overlapped the block at the last Update, so a change between
        /// that and the current check marks an entry or exit.
        /// </summary>
        public HashSet<WaterInteraction> containsB = new HashSet<WaterInteraction>();
       
        /// <summary>
        /// Built with fullSurface false, so the base supplies only a top surface; that surface is
        /// swapped for a block surface and three more are added, giving four in Surfaces.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WaterBlock(Vector2 position, float width, float height, bool moveWith, Vector2? node, bool legacyMovePlayer, bool topTension, bool bottomTension, bool leftTension, bool rightTension) : base(position, fullSurface: false, hideBody: false, width, height) {
            // The base top surface is taken out of Surfaces first, so the list never holds both it
            // and its replacement.
            Surfaces.Remove(TopSurface);
            TopSurface = new WaterBlockSurface(Position + new Vector2(width / 2f, 1f), -Vector2.UnitY, width, height);
            Surfaces.Add(TopSurface);

            BottomSurface = new WaterBlockSurface(Position + new Vector2(width / 2f, height - 1f), Vector2.UnitY, width, height);
            Surfaces.Add(BottomSurface);

            // The side surfaces span the block's height and use its width as their body depth,
            // which is the transpose of the top and bottom surfaces.
            LeftSurface = new WaterBlockSurface(Position + new Vector2(1f, height / 2f), -Vector2.UnitX, height, width);
            Surfaces.Add(LeftSurface);

            RightSurface = new WaterBlockSurface(Position + new Vector2(width - 1f, height / 2f), Vector2.UnitX, height, width);
            Surfaces.Add(RightSurface);

            DoTopSurfaceTension = topTension;
            DoBottomSurfaceTension= bottomTension;
            DoRightSurfaceTension = rightTension;
            DoLeftSurfaceTension = leftTension;

            this.node = node;
            color = Color.LightSkyBlue;
            // Must follow the assignment of color, because fillColor and surfaceColor are derived
            // from it.
            UpdateColors();
            this.moveWith = moveWith;
            this.legacyMovePlayer = legacyMovePlayer;

            playerSpeedAddX = 0;
            playerSpeedAddY = 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Added(Scene scene)
        {
            base.Added(scene);
            // The tween eases in and out over distance / 36 seconds per leg and loops back and
            // forth; a node 72 pixels away gives a two-second leg.
            if (node is { } target) {
                Vector2 start = Position;
                Vector2 end = target;
                float duration = Vector2.Distance(start, end) / 36;
                Tween tween = Tween.Create(Tween.TweenMode.YoyoLooping, Ease.SineInOut, duration, true);
                tween.OnUpdate = (t) => {
                    // Goes through MoveTo instead of setting Position, so each step records
                    // LiftSpeed, carries any rider and keeps the sub-pixel counter in step.
                    MoveTo(Vector2.Lerp(start, end, t.Eased));
                };
                Add(tween);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateColors() {
            fillColor = color * 0.3f;
            surfaceColor = color * 0.8f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Update()
        {
            base.Update();
            // Entries and exits are detected by comparing the stored containsB membership with a
            // fresh Check on every frame.
            foreach (WaterInteraction component in Scene.Tracker.GetComponents<WaterInteraction>()) {

                Vector2 pos = component.AbsoluteCenter;
                Entity entity = component.Entity;
                bool wasInside = containsB.Contains(component);
                bool isInside = component.Check(this);
                  
                // On a crossing, offsets from the centre are divided by width and height, and the
                // larger one decides between a vertical and a horizontal side; for a 32x16 block,
                // an offset of (4, -10) gives 0.125 against 0.625, so the top ripples, and equal
                // ratios ripple nothing.
                if (wasInside != isInside){
                    float diffX = Math.Abs((pos.X - Center.X) / Width);
                    float diffY = Math.Abs((pos.Y - Center.Y) / Height);
                    if (pos.Y <= Center.Y && diffX < diffY && TopSurface is not null){
                        TopSurface.DoRipple(pos, 1.0f);
                    } else if (pos.Y > Center.Y && diffX < diffY && BottomSurface is not null){
                        BottomSurface.DoRipple(pos, 1.0f);
                    }
                    if (pos.X <= Center.X && diffX > diffY && LeftSurface is not null){
                        LeftSurface.DoRipple(pos, 1.0f);
                    } else if (pos.X > Center.X && diffX > diffY && RightSurface is not null){
                        RightSurface.DoRipple(pos, 1.0f);
                    }
                    // Flips the stored membership so the same crossing does not ripple again on
                    // the next frame.
                    if (wasInside) {
                        containsB.Remove(component);
                    } else {
                        containsB.Add(component);                        
                    }
                }
                // Only the player bends the surfaces; other interactions stop after the ripple
                // check.
                if (entity is not Player) {
                    continue;
                }
                // Bottom tension begins 8 pixels above Bottom: strength maps entity Y from 0 at
                // Bottom - 8 to 1 at Bottom + 4, so Bottom - 2 gives 0.5; the tension is created
                // once and then slides along with the player.
                if (DoBottomSurfaceTension && isInside && entity.Y > Bottom - 8.0f) {
                    if (playerBottomTension == null) {
                        playerBottomTension = BottomSurface.SetTension(entity.Position, 0);
                    }
                    playerBottomTension.Position = BottomSurface.GetPointAlong(entity.Position);
                    playerBottomTension.Strength = Calc.ClampedMap(entity.Y, Bottom - 8.0f, Bottom + 4.0f);
                } else if (playerBottomTension != null) {
                    BottomSurface.RemoveTension(playerBottomTension);
                    playerBottomTension = null;
                }
                // The top band covers Y below Top + 24; strength rises from 0 at Top + 24 to 1 at
                // Top + 12, so Top + 18 gives 0.5.
                if (DoTopSurfaceTension && isInside && entity.Y < Top + 8.0f + 16.0f) {
                    if (playerTopTension == null) {
                        playerTopTension = TopSurface.SetTension(entity.Position, 0);
                    }
                    playerTopTension.Position = TopSurface.GetPointAlong(entity.Position);
                    playerTopTension.Strength = Calc.ClampedMap(entity.Y, Top + 8.0f + 16.0f, Top - 4.0f + 16.0f);
                } else if (playerTopTension != null) {
                    TopSurface.RemoveTension(playerTopTension);
                    playerTopTension = null;
                }
                // Left strength falls from 1 at the left edge to 0 twelve pixels in, and the
                // tension point is placed along the side from a point 8 pixels above the entity's
                // position.
                if (DoLeftSurfaceTension && isInside && entity.X > Left - 8.0f) {
                    if (playerLeftTension == null) {
                        playerLeftTension = LeftSurface.SetTension(entity.Position, 0);
                    }
                    playerLeftTension.Position = LeftSurface.GetPointAlong(entity.Position + new Vector2(0, -8));
                    playerLeftTension.Strength = Calc.ClampedMap(entity.X, Left + 8.0f + 4.0f, Left - 4.0f + 4.0f);
                } else if (playerLeftTension != null) {
                    LeftSurface.RemoveTension(playerLeftTension);
                    playerLeftTension = null;
                }
                // Mirrors the left case: strength goes from 0 at Right - 12 to 1 at the right
                // edge, again using a point 8 pixels above the entity.
                if (DoRightSurfaceTension && isInside && entity.X < Right + 8.0f) {
                    if (playerRightTension == null) {
                        playerRightTension = RightSurface.SetTension(entity.Position, 0);
                    }
                    playerRightTension.Position = RightSurface.GetPointAlong(entity.Position + new Vector2(0, -8));
                    playerRightTension.Strength = Calc.ClampedMap(entity.X, Right - 8.0f - 4.0f, Right + 4.0f - 4.0f);
                } else if (playerRightTension != null) {
                    RightSurface.RemoveTension(playerRightTension);
                    playerRightTension = null;
                }
            }
            // A frame with no recorded movement clears the speeds handed to the swim hook, so the
            // player is not pushed by a block that has stopped.
            if (LiftSpeed == Vector2.Zero) {
                playerSpeedAddX = 0;
                playerSpeedAddY = 0;
            }
            LiftSpeed = Vector2.Zero;

            // A fresh random offset is picked every 0.04 seconds; a zero timer means the shake
            // runs until StopShaking is called, and a positive one counts down and stops it.
            if (shaking) {
                if (Scene.OnInterval(0.04f)) {
                    shakeAmount = Calc.Random.ShakeVector();
                }
                if (shakeTimer > 0.0f) {
                    shakeTimer -= Engine.DeltaTime;
                    if (shakeTimer <= 0.0f) {
                        shaking = false;
                        StopShaking();
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Render() {
            Vector2 position = Position;
            // The shake is applied to Position only while drawing, and Position is restored on
            // both the culled path and the normal one.
            Position += Shake;
            Camera camera = SceneAs<Level>().Camera;
            // Culls against the camera with an 8-pixel margin, so surfaces bulging slightly past
            // the edges still draw.
            if (Right + 8f < camera.Left || Left - 8f > camera.Right ||
                Bottom + 8f < camera.Top || Top - 8f > camera.Bottom) {
                Position = position;
                return;
            }
            // The gameplay batch is ended while the surfaces draw and begun again before the fill
            // rectangle is drawn.
            GameplayRenderer.End();
            foreach (Surface surface in Surfaces)
            {
                Vector2 pos = surface.Position;
                // Surfaces are advanced here and not in Update, so their waves freeze while the
                // level is paused; each frame the four anchors are rebuilt from the shaken
                // Position so they follow the moving block.
                if (!SceneAs<Level>().Paused) {
                    surface.Position += Shake;
                    TopSurface.Position = Position + new Vector2(Width / 2f, 1f);
                    BottomSurface.Position = Position + new Vector2(Width / 2f, Height - 1f);
                    LeftSurface.Position = Position + new Vector2(1f, Height / 2f);
                    RightSurface.Position = Position + new Vector2(Width - 1f, Height / 2f);
                    surface.Update();
                }
                surface.Render(camera);
                surface.Position = pos;
            }
            GameplayRenderer.Begin();
            // The fill is inset by one pixel on each side, inside the surface lines.
            Draw.Rect(X + 1f, Y + 1f, Width - 2f, Height - 2f, fillColor);
            Components.Render();
            Position = position;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartShaking(float time = 0f) {
            shaking = true;
            shakeTimer = time;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopShaking() {
            shaking = false;
            if (shakeAmount != Vector2.Zero) {
                shakeAmount = Vector2.Zero;
            }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public Player GetPlayerRider() {
            Player player = Scene.Tracker.GetEntity<Player>();
            if (player == null)
            {
                return null;
            }
            if (CollideCheck(player, Position) && CollideCheck(player, Position + Vector2.UnitY * 8f))
            {
                return player;
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasPlayerRider() {
            return GetPlayerRider() != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveH(float moveH) {
            if (Engine.DeltaTime == 0f) {
                LiftSpeed.X = 0;
            } else {
                LiftSpeed.X = moveH / Engine.DeltaTime;
            }
            movementCounter.X += moveH;
            int move = (int)Math.Round((double)movementCounter.X);
            if (move != 0) {
                movementCounter.X -= move;
                MoveHExact(move);
                // playerSpeedAddX changes only on frames where a whole pixel moved, so sub-pixel
                // frames keep the previous value until Update clears it.
                playerSpeedAddX = moveH / Engine.DeltaTime;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveH(float moveH, float liftSpeedH) {
            LiftSpeed.X = liftSpeedH;
            movementCounter.X += moveH;
            int move = (int)Math.Round((double)movementCounter.X);
            if (move != 0) {
                movementCounter.X -= move;
                MoveHExact(move);
                playerSpeedAddX = liftSpeedH;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveV(float moveV) {
            if (Engine.DeltaTime == 0f) {
                LiftSpeed.Y = 0;
            } else {
                LiftSpeed.Y = moveV / Engine.DeltaTime;
            }
            movementCounter.Y += moveV;
            int move = (int)Math.Round((double)movementCounter.Y);
            if (move != 0) {
                movementCounter.Y -= move;
                MoveVExact(move);
                playerSpeedAddY = moveV / Engine.DeltaTime;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveV(float moveV, float liftSpeedV) {
            LiftSpeed.Y = liftSpeedV;
            movementCounter.Y += moveV;
            int move = (int)Math.Round((double)movementCounter.Y);
            if (move != 0) {
                movementCounter.Y -= move;
                MoveVExact(move);
                playerSpeedAddY = liftSpeedV;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveToX(float x) {
            // Subtracts the pending sub-pixel remainder so the target is absolute: from X 10 with
            // counter 0.3, MoveToX(12) asks MoveH for 1.7, which brings the total to 2.
            MoveH((float)((double)x - (double)Position.X - (double)movementCounter.X));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveToX(float x, float liftSpeedX) {
            MoveH((float)((double)x - (double)Position.X - (double)movementCounter.X), liftSpeedX);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveToY(float y) {
            MoveV((float)((double)y - (double)Position.Y - (double)movementCounter.Y));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveToY(float y, float liftSpeedY) {
            MoveV((float)((double)y - (double)Position.Y - (double)movementCounter.Y), liftSpeedY);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveTo(Vector2 position) {
            MoveToX(position.X);
            MoveToY(position.Y);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveTo(Vector2 position, Vector2 liftSpeed) {
            MoveToX(position.X, liftSpeed.X);
            MoveToY(position.Y, liftSpeed.Y);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MoveHCollideSolids(float moveH, bool thruDashBlocks, Action<Vector2, Vector2, Celeste.Platform> onCollide = null){
            if (Engine.DeltaTime == 0f) {
                LiftSpeed.X = 0;
            } else {
                LiftSpeed.X = moveH / Engine.DeltaTime;
            }
            movementCounter.X += moveH;
            int move = (int)Math.Round((double)movementCounter.X);
            if (move != 0) {
                movementCounter.X -= move;
                bool result = MoveHExactCollideSolids(move, thruDashBlocks, onCollide);
                playerSpeedAddX = result ? 0 : moveH / Engine.DeltaTime;
                return result;
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MoveVCollideSolids(float moveV, bool thruDashBlocks, Action<Vector2, Vector2, Celeste.Platform> onCollide = null) {
            if (Engine.DeltaTime == 0f) {
                LiftSpeed.Y = 0;
            } else {
                LiftSpeed.Y = moveV / Engine.DeltaTime;
            }
            // Set before the whole-pixel check, so a sub-pixel frame also leaves its speed in
            // playerSpeedAddY.
            playerSpeedAddY =  moveV / Engine.DeltaTime;
            movementCounter.Y += moveV;
            int move = (int)Math.Round((double)movementCounter.Y);
            if (move != 0) {
                movementCounter.Y -= move;
                bool result = MoveVExactCollideSolids(move, thruDashBlocks, onCollide);
                playerSpeedAddY = result ? 0 : moveV / Engine.DeltaTime;
                return result;
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MoveHExactCollideSolids(int moveH, bool thruDashBlocks, Action<Vector2, Vector2, Celeste.Platform> onCollide = null) {
            float oldX = X;
            int sign = Math.Sign(moveH);
            int move = 0;
            Solid solid = null;
            Water water = null;
            while (moveH != 0) {
                if (thruDashBlocks) {
                    foreach (Entity entity in Scene.Tracker.GetEntities<DashBlock>()) {
                        DashBlock block = (DashBlock)entity;
                        if (CollideCheck(block, Position + Vector2.UnitX * (float)sign)) {
                            block.Break(Center, Vector2.UnitX * (float)sign, true, true);
                            SceneAs<Level>().Shake(0.2f);
                            Input.Rumble(RumbleStrength.Light, RumbleLength.Medium);
                        }
                    }
                }
                solid = CollideFirst<Solid>(Position + Vector2.UnitX * (float)sign);
                if (solid != null) {
                    break;
                }
                water = CollideFirst<Water>(Position + Vector2.UnitX * (float)sign);
                if (water != null) {
                    break;
                }
                move += sign;
                moveH -= sign;
                X += (float)sign;
            }
            // X was only moved while probing; it is put back and the found distance is applied
            // through MoveHExact so a rider is moved once, by the full amount.
            X = oldX;
            MoveHExact(move);
            if ((solid != null || water != null) && onCollide != null) {
                // When water stopped the move, the platform passed to onCollide is null.
                onCollide(Vector2.UnitX * (float)sign, Vector2.UnitX * (float)move, solid);
            }
            return solid != null || water != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MoveVExactCollideSolids(int moveV, bool thruDashBlocks, Action<Vector2, Vector2, Celeste.Platform> onCollide = null) {
            float oldY = Y;
            int sign = Math.Sign(moveV);
            int move = 0;
            Platform platform = null;
            Water water = null;
            while (moveV != 0) {
                if (thruDashBlocks) {
                    foreach (Entity entity in Scene.Tracker.GetEntities<DashBlock>()) {
                        DashBlock block = (DashBlock)entity;
                        if (CollideCheck(block, Position + Vector2.UnitY * (float)sign)) {
                            block.Break(Center, Vector2.UnitY * (float)sign, true, true);
                            SceneAs<Level>().Shake(0.2f);
                            Input.Rumble(RumbleStrength.Light, RumbleLength.Medium);
                        }
                    }
                }
                platform = CollideFirst<Solid>(Position + Vector2.UnitY * (float)sign);
                if (platform != null) {
                    break;
                }
                water = CollideFirst<Water>(Position + Vector2.UnitY * (float)sign);
                if (water != null) {
                    break;
                }
                if (moveV > 0) {
                    platform = CollideFirstOutside<JumpThru>(Position + Vector2.UnitY * (float)sign);
                    if (platform != null) {
                        break;
                    }
                }
                move += sign;
                moveV -= sign;
                Y += (float)sign;
            }
            // Y is restored after the probe so that MoveVExact applies the whole distance at once
            // and moves the rider with it.
            Y = oldY;
            MoveVExact(move);
            if ((platform != null || water != null) && onCollide != null) {
                onCollide(Vector2.UnitY * (float)sign, Vector2.UnitY * (float)move, platform);
            }
            return platform != null || water != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveHExact(int move) {
            Player playerRider = GetPlayerRider();
            if (moveWith && playerRider != null) {
                if (legacyMovePlayer){
                    playerRider.MoveHExact(move, null, null);
                }
            }
            X += (float)move;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveVExact(int move) {
            // The player is fetched from the tracker, but GetPlayerRider decides whether it is
            // moved, and only when both legacyMovePlayer and moveWith are set.
            Player playerRider = Scene.Tracker.GetEntity<Player>();
            if (legacyMovePlayer && moveWith && GetPlayerRider() != null) {
                playerRider.MoveVExact(move, null, null);
            } 
            Y += (float)move;
        }
        /// <summary>
        /// Offset applied to Position while rendering; it is zero whenever the block is not
        /// shaking.
        /// </summary>
        public Vector2 Shake {
            get {
                return shakeAmount;
            }
        }

        internal static class Hooks {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Hook() {

                IL.Celeste.Player.SwimUpdate += Player_SwimUpdate;
                IL.Celeste.Water.Surface.Update += Surface_Update;
                IL.Celeste.Water.Update += Water_Update;
                On.Celeste.Water.Surface.GetSurfaceHeight_float += Surface_GetSurfaceHeight;
                On.Celeste.Water.RenderDisplacement += Water_RenderDisplacement;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Unhook()
            {
                IL.Celeste.Player.SwimUpdate -= Player_SwimUpdate;
                IL.Celeste.Water.Update -= Water_Update;
                IL.Celeste.Water.Surface.Update -= Surface_Update;
                On.Celeste.Water.Surface.GetSurfaceHeight_float -= Surface_GetSurfaceHeight;
                On.Celeste.Water.RenderDisplacement -= Water_RenderDisplacement;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private static void Water_RenderDisplacement(On.Celeste.Water.orig_RenderDisplacement orig, Celeste.Water self) {
                // WaterBlocks draw no displacement; every other Water still runs the original
                // method.
                if(self is not WaterBlock) {
                    orig(self);
                }
            }
    

            [MethodImpl(MethodImplOptions.NoInlining)]
            private static float Surface_GetSurfaceHeight(On.Celeste.Water.Surface.orig_GetSurfaceHeight_float orig, Surface self, float position) {
                // For block surfaces only, the height is lowered by 5 and eased to zero within 8
                // pixels of either end with CubeOut; on a 32-wide surface, position 4 gives 1 -
                // 0.5^3 = 0.875 of the lowered height.
                float height = orig(self, position);

                if (self is WaterBlockSurface) {
                    height -= 5f;

                    if (position < 8f) {
                        height = Calc.LerpClamp(0f, height, Ease.CubeOut(position / 8f));
                    }

                    if (position > self.Width - 8) {
                        height = Calc.LerpClamp(0f, height, Ease.CubeOut((self.Width - position) / 8f));
                    }
                }
                return height;
            }
    
            [MethodImpl(MethodImplOptions.NoInlining)]
            private static void Surface_Update(MonoMod.Cil.ILContext il) {

                // A label is placed at the end of the method body, then the code searches backward
                // for the point where rayStartIndex is stored into local 11.
                ILCursor cursor = new ILCursor(il);
                ILLabel targetLabel = il.DefineLabel();
                cursor.Index = -1;
                cursor.MarkLabel(targetLabel);


                cursor.GotoPrevBestFit(MoveType.After,
                    instr => instr.MatchLdarg(0),
                    instr => instr.MatchLdfld<Surface>("rayStartIndex"),
                    instr => instr.MatchStloc(11)
                );
                
                // Inserted after that store: a block surface branches straight to the end label,
                // so it skips the rest of Surface.Update, while other surfaces run it unchanged.
                cursor.EmitLdarg0();
                cursor.EmitDelegate<Func<Celeste.Water.Surface, bool>>(WaterBlockSurfaceCheck);
                cursor.EmitBrtrue(targetLabel);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private static void Player_SwimUpdate(ILContext il)
            {
                ILCursor cursor = new ILCursor(il);

                // mult by velocity for the forces

                while (cursor.TryGotoNextBestFit(MoveType.After,
                       instr => instr.MatchLdloc2(),
                       instr => instr.MatchLdloc1(),
                       instr => instr.MatchLdfld(typeof(Vector2).GetField("X")),
                       instr => instr.MatchMul()
                       )) {
                    cursor.EmitLdarg0();
                    cursor.EmitDelegate<Func<float, Player, float>>(WaterBlocksCoolSwimModifyingILHookX);

                }
                // Only the first -60 constant gets the Y adjustment; the loop below adds it after
                // each multiply of local 3 by the Y of local 1.
                cursor.GotoNextBestFit(MoveType.After,
                        instr => instr.MatchLdcR4(-60f));
                cursor.EmitLdarg0();
                cursor.EmitDelegate<Func<float, Player, float>>(WaterBlocksCoolSwimModifyingILHookY);
                while (cursor.TryGotoNextBestFit(MoveType.After,
                       instr => instr.MatchLdloc3(),
                       instr => instr.MatchLdloc1(),
                       instr => instr.MatchLdfld(typeof(Vector2).GetField("Y")),
                       instr => instr.MatchMul()
                       )) {
                    cursor.EmitLdarg0();
                    cursor.EmitDelegate<Func<float, Player, float>>(WaterBlocksCoolSwimModifyingILHookY);

                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static float WaterBlocksCoolSwimModifyingILHookX(float bruh, Player player)
            {
                float additiveX = 0;
                List<Entity> forceThings = player.CollideAll<Water>().ToList();
                foreach (Entity thing in forceThings)
                {
                    if (thing is WaterBlock block && block.moveWith && !block.legacyMovePlayer)
                    {
                        if (player.CollideCheck(block, player.Position + Vector2.UnitY * -8))
                        {
                            additiveX += block.playerSpeedAddX;
                        }
                    }
                }
                return bruh + additiveX;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static float WaterBlocksCoolSwimModifyingILHookY(float bruh, Player player) {
                float additiveY = 0;
                List<Entity> forceThings = player.CollideAll<Water>().ToList();
                foreach (Entity thing in forceThings) {
                    if (thing is WaterBlock block && block.moveWith && !block.legacyMovePlayer) {
                        if (player.CollideCheck(block, player.Position + Vector2.UnitY * -8)) {
                            additiveY += block.playerSpeedAddY;                            
                        }
                    }
                }
                return bruh + additiveY;
            }


            [MethodImpl(MethodImplOptions.NoInlining)]
            private static void Water_Update(MonoMod.Cil.ILContext il) {

                ILCursor cursor = new(il);

                ILLabel trueLabel = il.DefineLabel();
                ILLabel actualtrueLabel = il.DefineLabel();

                // A label is placed before the first Scene.Tracker access, and an insertion is
                // made right after the Surfaces enumerator is stored in local 0.
                cursor.GotoNextBestFit(MoveType.Before,
                    instr => instr.MatchLdarg(0),
                    instr => instr.MatchCallOrCallvirt<Entity>("get_Scene"),
                    instr => instr.MatchCallOrCallvirt<Scene>("get_Tracker")
                );
                cursor.MarkLabel(actualtrueLabel);

                cursor.GotoPrevBestFit(MoveType.After,
                    instr => instr.MatchLdfld<Water>("Surfaces"),
                    instr => instr.MatchCallOrCallvirt<List<Surface>>("GetEnumerator"),
                    instr => instr.MatchStloc(0)
                );

                // For a WaterBlock this jumps from just after the enumerator is created to the
                // tracker access, skipping the base surface loop; the block advances its surfaces
                // in Render instead.
                cursor.EmitLdarg0();
                cursor.EmitDelegate<Func<Water, bool>>(WaterBlockCheck);
                cursor.EmitBrtrue(actualtrueLabel);


                // dumb interaction fix

                cursor.GotoNextBestFit(MoveType.Before,
                    instr => instr.MatchLdloc(2),
                    instr => instr.MatchLdfld<WaterInteraction>("IsDashing")
                );

                cursor.MarkLabel(trueLabel);

                // Moves back to just after loading locals 4 and 5, then steps past one more
                // instruction before inserting the branch.
                cursor.GotoPrevBestFit(MoveType.After,
                    instr => instr.MatchLdloc(4),
                    instr => instr.MatchLdloc(5)
                );

                cursor.Index += 1;

                // A WaterBlock jumps from there to the IsDashing label, skipping the base
                // instructions in between; other Water instances run them as before.
                cursor.EmitLdarg0();
                cursor.EmitDelegate<Func<Water, bool>>(WaterBlockCheck);
                cursor.EmitBrtrue(trueLabel);
            }
        


            [MethodImpl(MethodImplOptions.NoInlining)]
            private static bool WaterBlockSurfaceCheck(Surface surface) {

                if(surface is WaterBlockSurface) { 
                    return true;
                }
                return false;

            }        

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool WaterBlockCheck(Water water) {
                return water is WaterBlock;
            }
        }
    }
}
