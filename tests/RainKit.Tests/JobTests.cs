/*
 * Xunit tests that build small maps in the stubbed game, step them frame by frame and check
 * RainKit's fruit, hunger meter, HUD and pause triggers through session values, entity fields and
 * the shared log of draws, sounds and bursts. xUnit makes a new instance for each test, whose
 * constructor creates the session and loads the module, while Dispose unloads it. Play builds a
 * level from lists of entity data and loads room "0", Run sets the player's speed before each
 * frame, and LoadRoom switches rooms as a transition.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Celeste.Mod.RainKit.Tests
{
    // As the game joins RainKit. One class, so one test at a time.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Constructing the module sets the static Instance that Session reads.
        /// </summary>
        readonly RainKitModule module = new();
        /// <summary>
        /// A room with no entities.
        /// </summary>
        static readonly EntityData[] Empty = { };
        static List<string> Recorded => Engine.Recorded;
        static RainKitModuleSession Session => RainKitModule.Session;
        Level level;
        Danglefruit Fruit => level.Tracker.GetEntity<Danglefruit>();
        HungerController Controller => level.Tracker.GetEntity<HungerController>();
        /// <summary>
        /// Row of the last image's clip; the tests expect 24 while the fruit hangs and 32 once it
        /// has been eaten.
        /// </summary>
        int FruitRow => Fruit.images.Last().Texture.ClipRect.Y;
        /// <summary>
        /// Named after ID 1, which Data gives every entity; after eating, it reads -120 with the
        /// default respawn time, and the respawn test runs that many frames to bring the fruit
        /// back.
        /// </summary>
        int Counter => level.Session.GetCounter("1");

        public JobTests()
        {
            // The session must exist before Load, since Session casts it.
            module._Session = (EverestModuleSession)Activator.CreateInstance(module.SessionType);
            module.Load();
            // The log is static and shared, so it is cleared to leave each test only its own
            // records.
            Recorded.Clear();
        }

        public void Dispose() => module.Unload();

        // At x 40, 8 by 32; the player starts at x 16 with its feet at y 32.
        static EntityData Data(string name, params (string, object)[] values) =>
            new() { ID = 1, Name = "RainKit/" + name, Position = new Vector2(40, 0), Width = 8, Height = 32, Values = values.ToDictionary(v => v.Item1, v => v.Item2) };

        // Rooms "0", "1", ..., triggers among the entities; the first is loaded.
        void Play(params EntityData[][] rooms)
        {
            // Rooms are named by their index and all spawn the player at (16, 32).
            var levels = rooms.Select((data, i) => new LevelData { Name = i.ToString(), Spawn = new Vector2(16, 32), Entities = data.ToList() });
            level = new Level { Session = new Session { MapData = new MapData { Levels = levels.ToList() }, Level = "0" } };
            level.LoadLevel(Player.IntroTypes.Respawn, true);
        }

        void Run(float seconds, float speedX = 0f)
        {
            // Rounded to whole frames: Run(80.1f) steps 4806 frames, and Run(1 / 60f) steps
            // exactly one.
            for (var frame = 0; frame < Math.Round(seconds * 60); frame++)
            {
                // Set on every frame, because a death or room load replaces the player entity.
                level.Tracker.GetEntity<Player>().Speed.X = speedX;
                level.Update();
            }
        }

        void LoadRoom(string name)
        {
            level.Session.Level = name;
            level.LoadLevel(Player.IntroTypes.Transition);
        }

        [Fact]
        public void LoadHooksRoomLoadsUntilUnload()
        {
            var room = new[] { Data("HungerController") };
            Assert.Equal(-1, Session.FoodPips);
            Play(Empty, room);
            Assert.NotNull(Controller);
            module.Unload();
            Play(Empty, room);
            Assert.Null(Controller);
        }

        [Fact]
        public void DanglefruitFromMapData()
        {
            var data = Data("Danglefruit", ("color", "ff0000"), ("respawnTime", 0.5f));
            data.Height = 200;
            Play(new[] { data });
            level.Render();
            var draws = Recorded.Distinct().ToList();
            // A respawnTime of 0.5 seconds becomes 30 frames, and the 200-pixel vine gives 26
            // distinct draws.
            Assert.Equal((26, 30), (draws.Count, Fruit.respawnTime));
            Assert.All(new[] { "Y:0 W", "Y:8 W", "Y:16 W" }, row => Assert.Contains(draws, d => d.Contains(row)));
            // Vine rows sit 8 pixels apart in the texture; the fruit row at 24 carries the red
            // tint.
            Assert.Contains(draws, d => d.Contains("Y:24 W") && d.Contains("R:255 G:0 B:0"));
            data.Height = 4;
            data.Values.Clear();
            Play(new[] { data });
            // With no values, the fruit falls back to white and 120 frames, and a height of 4
            // still gives a length of 16.
            Assert.Equal((16, Color.White, 120), (Fruit.Length, Fruit.color, Fruit.respawnTime));
        }

        [Fact]
        public void SwingStaysWithinLimitsAndComesToRest()
        {
            var data = Data("Danglefruit");
            data.Height = 64;
            Play(new[] { data });
            var rotations = new List<float>();
            // Starts at -15 so that a first hit at frame 0 already passes the 15-frame spacing
            // check.
            var hit = -15;
            for (var frame = 0; frame < 600; frame++)
            {
                // Ten frames at 600 pixels a second move the player 10 pixels a frame through the
                // vine at x 40, then it stops.
                Run(1 / 60f, frame < 10 ? 600f : 0f);
                rotations.Add(Fruit.images[0].Rotation);
                if (Recorded.Remove("sound event:/RainKit_DangleHit"))
                {
                    Assert.True(frame - hit >= 15);
                    hit = frame;
                }
            }
            // The swing must never pass -0.4 and must settle at exactly 0 within ten seconds.
            Assert.Equal((-0.4f, 0f), (rotations.Min(), rotations.Last()));
            Assert.True(rotations.Max() > 0f && hit >= 0);
        }

        [Fact]
        public void EatFeedsTheController()
        {
            Play(new[] { Data("HungerController"), Data("Danglefruit") });
            while (!Fruit.fruitTaken)
                Run(1 / 60f, 90f);
            // The controller starts at 4 pips, so one fruit makes 5, and the counter holds the
            // default 120-frame respawn as -120.
            Assert.Equal((32, -120, 5), (FruitRow, Counter, Session.FoodPips));
            Assert.Equal("sound event:/RainKit_FoodSFX", Recorded[0]);
            Assert.StartsWith("burst", Recorded[1]);
        }

        [Fact]
        public void RespawnWaitsWhilePausedAndSurvivesRoomLoads()
        {
            Play(new[] { Data("Danglefruit", ("respawnTime", 1f)) });
            Run(0.5f, 90f);
            var counter = Counter;
            level.Paused = true;
            // While the level is paused, the respawn counter must not move.
            Run(1f);
            Assert.Equal(counter, Counter);
            level.Paused = false;
            LoadRoom("0");
            Assert.Equal(32, FruitRow);
            // Runs exactly the frames left on the counter, so the fruit should reappear on the
            // last one; the two bursts are the eating and the respawn.
            Run(-counter / 60f);
            Assert.Equal(24, FruitRow);
            Assert.Equal(2, Recorded.Count(l => l.StartsWith("burst")));
        }

        [Fact]
        public void HungerMeterKillsPastZeroAndStartsAgain()
        {
            Play(new[] { Data("HungerController") });
            var player = level.Tracker.GetEntity<Player>();
            Assert.Equal((4, 7), (Session.FoodPips, Session.MaxFoodPips));
            // Pips drop every 80 seconds: 4 to 3 at 80 s, reaching 0 at 320 s, then past zero at
            // 400 s of the 401.1 s in all, which kills the player, and the reload starts again at
            // 4.
            Run(80.1f);
            Assert.Equal((3, false), (Session.FoodPips, player.Dead));
            Run(321f);
            Assert.Equal((4, true), (Session.FoodPips, player.Dead));
            // No player, as while one dies.
            level.Tracker.GetEntity<Player>().RemoveSelf();
            (Session.FoodPips, Session.HungerTimer) = (0, 80f);
            level.Update();
            // Without a player, a timer run out at 0 pips leaves FoodPips at -1.
            Assert.Equal(-1, Session.FoodPips);
        }

        [Fact]
        public void EatingWhenFullRestartsTheTimer()
        {
            Play(new[] { Data("HungerController", ("startingPips", 7)), Data("Danglefruit") });
            Run(0.5f, 90f);
            Assert.Equal(7, Session.FoodPips);
            // Already at the maximum of 7, eating keeps 7 but restarts the timer, so less than 0.4
            // seconds of the 0.5 has built up.
            Assert.True(Session.HungerTimer < 0.4f);
        }

        [Fact]
        public void HudDrawsPipsFadesAndFlashesTheLastOne()
        {
            Play(new[] { Data("HungerController", ("startingPips", 1), ("hungerTimer", 20f)) });
            Run(1f, 90f);
            level.Render();
            // One pip of seven gives seven Empty draws and one Full draw; the third draw is
            // expected at (114, 984), with alpha 0 at scale 6.
            Assert.Equal((7, 1), (Recorded.Count(d => d.Contains("Empty")), Recorded.Count(d => d.Contains("Full"))));
            Assert.Matches("Empty .* at {X:114 Y:984} .* A:0} scale 6", Recorded[2]);
            Recorded.Clear();
            Run(4.1f, 90f);
            level.Render();
            // After about five seconds on a 20-second timer, the last pip is drawn red, not white,
            // and the next draw is not fully opaque.
            Assert.Contains("R:255 G:", Recorded[0]);
            Assert.DoesNotContain("G:255", Recorded[0]);
            Assert.DoesNotContain("A:255", Recorded[1]);
            Recorded.Clear();
            Session.HungerPaused = true;
            Run(1.1f);
            level.Render();
            // With hunger paused, every draw is plain opaque white.
            Assert.All(Recorded, d => Assert.Contains("R:255 G:255 B:255 A:255", d));
        }

        [Fact]
        public void OneControllerMapWide()
        {
            Play(Empty);
            Assert.Null(Controller);
            // The controller data in room 2, with 2 starting pips, is used while room 0 loads, and
            // that instance survives loading room 1; room 3, with its own controller, must end
            // with a single controller that is a different one.
            Play(Empty, Empty, new[] { Data("HungerController", ("startingPips", 2)) }, new[] { Data("HungerController") });
            var first = Controller;
            Assert.Equal(2, Session.FoodPips);
            LoadRoom("1");
            Assert.Same(first, Controller);
            LoadRoom("3");
            Assert.NotSame(first, Assert.Single(level.Tracker.GetEntities<HungerController>()));
        }

        [Fact]
        public void PauseTriggerStopsAndRestartsTheTimer()
        {
            var unpause = Data("HungerPauseTrigger", ("unpause", true));
            // The pause trigger spans x 40 to 48 and this one x 80 to 88. Walking at 1.5 pixels a
            // frame, the player's hitbox passes the first within 0.5 s, is at x 66 to 74 after 0.1
            // s more with the timer frozen, and crosses x 80 in the last 0.5 s, so the timer runs
            // again.
            unpause.Position.X = 80;
            Play(new[] { Data("HungerController"), Data("HungerPauseTrigger"), unpause });
            Run(0.5f, 90f);
            var timer = Session.HungerTimer;
            Run(0.1f, 90f);
            Assert.Equal(timer, Session.HungerTimer);
            Run(0.5f, 90f);
            Assert.True(Session.HungerTimer > timer);
        }
    }
}
