/*
 * Runs a hunger meter stored in RainKitModule.Session and draws it as a row of food pips in the
 * bottom-left of the sub-HUD. Update advances the hunger timer unless it is paused. It removes a
 * pip each time the timer passes hungerTimer and kills the player once the pips drop below zero.
 * It also fades the pips in while the player idles, after food is eaten, or while the last pip is
 * flashing. AteFood is the entry point for food sources. When a loaded room has no controller,
 * Level_OnLoadLevel adds one from the first room in the map that defines it.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using System.Linq;

namespace Celeste.Mod.RainKit
{
    // This is like a controller, but it's also the sprite drawn to the HUD
    [CustomEntity(NAME)]
    [Tracked(false)]
    public class HungerController : Entity
    {
        private const string NAME = "RainKit/HungerController";
        // Settings
        readonly MTexture fullTexture, emptyTexture;

        readonly int maxPips;
        readonly int startingPips;
        readonly float hungerTimer;

        readonly float flashAnimationTime;
        readonly float idleVisibilityTimer;
        readonly float fadeInRate;

        // State
        const int PIXEL_SIZE = 6;
        const float PADDING = 8f;
        const float FLASHING_SHOW_TIME = 1.5f;
        const float ATE_FOOD_SHOW_TIME = 2f;


        private Level level;
        private Player player;

        float uiAlpha = 1f;
        float playerStillTime = 0f;
        float forceShowTimer = 0f;
        float timePaused = 0f;

        public HungerController(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Depth = -1000000;
            // Global keeps the controller alive across room transitions, and SubHUD draws it in
            // screen space.
            AddTag((int)Tags.Global | (int)TagsExt.SubHUD);
            fullTexture = GFX.Game["RainKit/HungerController/foodPipFull"];

            emptyTexture = GFX.Game["RainKit/HungerController/foodPipEmpty"];

            maxPips = data.Int("maxPips", 7);
            startingPips = data.Int("startingPips", 4);
            hungerTimer = data.Float("hungerTimer", 80f);
            flashAnimationTime = data.Float("flashAnimationTime", 15.5f);
            idleVisibilityTimer = data.Float("idleVisibilityTimer", .7f);
            // This is stored as a rate: the default of 0.5 s gives 2 alpha per second.
            fadeInRate = 1f / data.Float("fadeInTime", .5f);
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            level = SceneAs<Level>();

            // Any older controller is removed, so the newest one and its settings drive the meter.
            foreach (HungerController i in Scene.Tracker.GetEntities<HungerController>())
            {
                if (i != this)
                {
                    // There can only be one pip group at a time
                    i.RemoveSelf();
                }
            }

            RainKitModule.Session.MaxFoodPips = maxPips;

            // Negative pips are read as a meter not yet set up, so it starts at startingPips with
            // a fresh timer.
            if (RainKitModule.Session.FoodPips < 0)
            {
                RainKitModule.Session.FoodPips = startingPips;
                RainKitModule.Session.HungerTimer = 0;
            }
        }

        public override void Update()
        {
            base.Update();

            if (!RainKitModule.Session.HungerPaused)
            {
                RainKitModule.Session.HungerTimer += Engine.DeltaTime;
                timePaused = 0f;
            }
            else
            {
                timePaused += Engine.DeltaTime;
            }

            // Game over
            if (RainKitModule.Session.HungerTimer > hungerTimer)
            {
                // Each overrun costs one pip and restarts the timer. The player dies only when a
                // pip is lost with none left, so at 0 pips there is still one more full period.
                RainKitModule.Session.HungerTimer = 0;
                RainKitModule.Session.FoodPips--;
                
                if (RainKitModule.Session.FoodPips < 0)
                {
                    level.Tracker.GetEntity<Player>()?.Die(Vector2.Zero);
                }
            }




            // The player is fetched again when none is cached or the cached one has left the
            // scene.
            if (player?.Scene == null)
            {
                player = level.Tracker.GetEntity<Player>();
            }

            if (player != null && player.Speed.LengthSquared() < 1f)
            {
                playerStillTime += Engine.DeltaTime;
            }
            else
            {
                playerStillTime = 0f;
            }


            // While flashing, the show timer keeps being refreshed, but not once hunger is paused,
            // which lets the meter fade out.
            if (IsFlashing() && timePaused <= 0)
            {
                forceShowTimer = FLASHING_SHOW_TIME;
            }

            // Keep visible if the player is idling or the hunger pips were just counted
            if (playerStillTime >= idleVisibilityTimer || forceShowTimer > 0f)
            {
                uiAlpha += fadeInRate * Engine.DeltaTime;
            }
            else
            {
                // Fading out is 1.5 times faster than fading in, with FLASHING_SHOW_TIME reused as
                // the factor.
                uiAlpha -= FLASHING_SHOW_TIME*fadeInRate * Engine.DeltaTime;
            }

            forceShowTimer -= Engine.DeltaTime;
            uiAlpha = Calc.Clamp(uiAlpha, 0f, 1f);
        }


        public override void Render()
        {
            base.Render();

            // The sub-HUD batch restarts with point sampling so the scaled pips stay sharp; the
            // default batch is restored at the end.
            SubHudRenderer.EndRender();
            SubHudRenderer.BeginRender(null, SamplerState.PointClamp);


            for (int i = 0; i < RainKitModule.Session.MaxFoodPips; i++)
            {
                // Each pip is drawn at 6 times its texture size and spaced by its width plus 3
                // texture pixels, with a 48-pixel margin from the left and bottom of the 1080-high
                // sub-HUD.
                Vector2 pos = new(PIXEL_SIZE * (PADDING + (i * (emptyTexture.Width + PIXEL_SIZE/2))), 1080f - PIXEL_SIZE * (PADDING + emptyTexture.Height));

                // Triangle wave from the set amount of time that the flashing effect will be on, to 0, transitioning to the hunger pause.
                float a = 1f - System.Math.Abs( (flashAnimationTime - hungerTimer) + RainKitModule.Session.HungerTimer) % 1f;
                // The offset puts the phase at 0 exactly when flashing begins, so the wave starts
                // at 1; with the defaults that happens at 64.5 s. |2a-1| folds the 1 s sawtooth
                // into a triangle, and the lerp pushes it toward a steady 1 over the first second
                // of a pause.
                a = Calc.LerpClamp(System.Math.Abs(2*a -1), 1f, timePaused);

                Color flashColor = Color.White;
                // Pips turn red-tinted when empty, or when the last one is about to be lost.
                if (RainKitModule.Session.FoodPips < 1 || (RainKitModule.Session.FoodPips == 1 && IsFlashing()))
                {
                    flashColor = new(1f, a, a);
                }

                emptyTexture.Draw(pos, Vector2.Zero, flashColor * uiAlpha, PIXEL_SIZE);

                if (i < RainKitModule.Session.FoodPips)
                {
                    float alpha = 1f;
                    // Only the last full pip blinks.
                    if (i == RainKitModule.Session.FoodPips - 1 && IsFlashing())
                    {
                        alpha = a;
                    }

                    fullTexture.Draw(pos, Vector2.Zero, flashColor * alpha * uiAlpha, PIXEL_SIZE);
                }
            }

            SubHudRenderer.EndRender();
            SubHudRenderer.BeginRender(null, null);
        }

        public void AteFood(int amount)
        {
            // Overfilling clamps to the maximum and restarts the timer; eating below the maximum
            // leaves the timer running.
            RainKitModule.Session.FoodPips += amount;
            if (RainKitModule.Session.FoodPips > RainKitModule.Session.MaxFoodPips)
            {
                RainKitModule.Session.FoodPips = RainKitModule.Session.MaxFoodPips;
                RainKitModule.Session.HungerTimer = 0;
            }

            forceShowTimer = ATE_FOOD_SHOW_TIME;
        }

        private bool IsFlashing()
        {
            // With the defaults of 80 and 15.5, flashing covers the last 15.5 s before a pip is
            // lost.
            return RainKitModule.Session.HungerTimer >= (hungerTimer - flashAnimationTime);
        }

        /// Spawn a controller in every level, if there isn't one already and the map has one defined
        public static void Load()
        {
            Everest.Events.Level.OnLoadLevel += Level_OnLoadLevel;
        }

        private static void Level_OnLoadLevel(Level level, Player.IntroTypes playerIntro, bool isFromLoader)
        {
            // The controller is global, so one carried over from an earlier room stops another
            // from being added.
            if (level.Tracker.GetEntity<HungerController>() != null)
                return;

            foreach (LevelData levelData in level.Session.MapData.Levels)
            {
                EntityData entityData = levelData.Entities.FirstOrDefault(e => e.Name == NAME);
                if (entityData != null)
                {
                    // This uses the first room whose entity list contains the controller, so its
                    // settings come from there wherever the player starts.
                    level.Add(new HungerController(entityData, level.LevelOffset));
                    return;
                }
            }
        }

        public static void Unload()
        {
            // This must mirror Load, so the handler is not left attached after unloading.
            Everest.Events.Level.OnLoadLevel -= Level_OnLoadLevel;
        }
    }
}
