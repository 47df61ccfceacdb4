/*
 * Builds a hanging vine with a fruit at its tip that swings when the player brushes it, can be
 * eaten, and regrows after a delay. The constructor stacks 8-pixel stem images down to Length and
 * adds the fruit image last to images, so images.Last() is the fruit. The eaten state lives in a
 * session counter keyed by the entity id: TakeFruit sets it negative, Update counts it back up
 * once per unpaused frame, and RespawnFruit runs when it reaches zero. Eating also feeds the
 * HungerController, if one is present.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.RainKit
{
    [CustomEntity("RainKit/Danglefruit")]
    [Tracked(false)]
    public class Danglefruit : Entity
    {
        public readonly int Length;
        public List<Image> images = new List<Image>();
        float speed;
        float rotation;
        float soundDelay;
        SoundSource sfx;
        public bool fruitTaken;
        public int id;
        public Color color;
        public int respawnTime; //60 fps frames

        public Danglefruit(EntityData e, Vector2 offset) : base(e.Position + offset)
        {
            Position += Vector2.UnitX * 4f;
            // Height sets the vine length, with 16 as the floor so there is room for at least one
            // stem piece and the fruit.
            Length = Math.Max(16, e.Height);
            color = e.HexColor("color", Color.White);
            respawnTime = (int)(e.Float("respawnTime", 2f) * 60f);
            id = e.ID;
            Depth = 2000;

            var tex = GFX.Game["objects/RainKit/danglefruit"];

            Image img;
            // Stem pieces go every 8 pixels and stop short of the last 8, which the fruit takes;
            // for Length 24, pieces sit at 0 and 8 and the fruit at 16. A negative origin Y pushes
            // each piece down while the pivot stays at the vine top.
            for (var y = 0; y < Length - 8; y += 8)
            {
                Add(img = new Image(tex.GetSubtexture(0, 8 + 8*Random.Shared.Next(2), 8, 8)));
                img.Origin.X = 4;
                img.Origin.Y = -y;
                images.Add(img);
            }

            // The top cap is not added to images, so it does not rotate with the swing.
            Add(img = new Image(tex.GetSubtexture(0, 0, 8, 8)));
            img.Origin.X = 4;

            Add(img = new Image(tex.GetSubtexture(0, 24, 8, 8)));
            img.Origin.X = 4;
            img.Origin.Y = -(Length - 8);
            img.Color = color;
            images.Add(img);

            Add(sfx = new SoundSource());
            
            // The whole vine collides for swinging, but only the bottom 8 pixels, where the fruit
            // is, trigger eating.
            Collider = new Hitbox(8f, Length, -4);

            Add(new PlayerCollider(CollidePlayer, new Hitbox(8f, 8f, -4, Length - 8)));
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            // A counter below zero means the fruit was eaten and is still regrowing, so that state
            // holds when the room is reloaded.
            fruitTaken = (scene as Level).Session.GetCounter(id.ToString()) < 0;
            images.Last().Texture.ClipRect = new Rectangle(0, fruitTaken ? 32 : 24, 8, 8);
        }

        public override void Update()
        {
            base.Update();



            soundDelay -= Engine.DeltaTime;


            var player = Scene.Tracker.GetEntity<Player>();
            if (player != null)
            {
                if (Collider.Collide(player))
                {
                    // The push scales with how far down the vine the player is, so a touch near
                    // the fruit swings harder than a touch near the top.
                    speed = -player.Speed.X * .005f * ((player.Y - Y) / Length);
                    if (Math.Abs(speed) < .1f)
                        speed = 0;
                    else if (soundDelay <= 0)
                    {
                        sfx.Play("event:/RainKit_DangleHit");
                        soundDelay = .25f;
                    }
                }

                if (!player.level.Paused)
                {
                    if (fruitTaken)
                    {
                        // This counts up once per unpaused frame; with respawnTime 2 s the counter
                        // starts at -120 and reaches 0 after 120 frames.
                        player.level.Session.IncrementCounter(id.ToString());
                        
                        if (player.level.Session.GetCounter(id.ToString()) == 0)
                        {
                            RespawnFruit(player);
                        }
                    }
                }
            }

            // The restoring acceleration is stronger (8) while the vine swings outward than while
            // it falls back (6). It is halved below 0.5 rad and halved again below 0.25, which
            // softens the swing near rest.
            var speedmod = (Math.Sign(rotation) == Math.Sign(speed)) ? 8f : 6f;
            if (Math.Abs(rotation) < 0.5f)
                speedmod *= 0.5f;
            if (Math.Abs(rotation) < 0.25f)
                speedmod *= 0.5f;

            var signOld = Math.Sign(rotation);
            speed += -Math.Sign(rotation) * speedmod * Engine.DeltaTime;
            rotation += speed  * Engine.DeltaTime;
            rotation = Calc.Clamp(rotation, -0.4f, 0.4f);

            // Tiny motion snaps to rest; otherwise a sound plays when the vine crosses the
            // vertical fast enough.
            if (Math.Abs(rotation) < 0.02f && Math.Abs(speed) < 0.2f)
                rotation = speed = 0;
            else if (Math.Sign(rotation) != signOld && soundDelay <= 0 && Math.Abs(speed) > 0.5f)
            {
                sfx.Play("event:/RainKit_DangleHit");
                soundDelay = .25f;
            }
            foreach (Image img in images)
                    img.Rotation = rotation;

            // This keeps the sound at the fruit: the angle plus a quarter turn points down the
            // rotated vine.
            sfx.Position = Calc.AngleToVector(rotation + (MathF.PI / 2), Length - 4);
        }

        public void CollidePlayer(Player player)
        {
            if (fruitTaken)
                return;
            
            TakeFruit(player);
        }

        public void TakeFruit(Player player)
        {
            fruitTaken = true;
            images.Last().Texture.ClipRect = new Rectangle(0, 32, 8, 8);
            // The respawn delay is stored as a negative frame count, which Update counts back to
            // zero.
            player.level.Session.SetCounter(id.ToString(), -respawnTime);

            Audio.Play("event:/RainKit_FoodSFX");

            player.level.Displacement.AddBurst(Position + Calc.Rotate(new Vector2(0, Length), rotation), .2f, 8f, 32f, .5f);

            var hunger = Scene.Tracker.GetEntity<HungerController>();
            hunger?.AteFood(1);
        }

        public void RespawnFruit(Player player)
        {
            fruitTaken = false;
            images.Last().Texture.ClipRect = new Rectangle(0, 24, 8, 8);
            player.level.Displacement.AddBurst(Position + Calc.Rotate(new Vector2(0, Length), rotation), .2f, 8f, 32f, .5f);
        }

        public override void Render()
        {
            foreach (Component c in Components)
            {
                if (c is Image i)
                    i.Render();
            }
            base.Render();
        }
    }
}
