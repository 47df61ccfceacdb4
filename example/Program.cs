// Everest's and the game's part: loads RainKit, plays a small map, drives the player and prints what happens.
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Linq;

namespace Celeste.Mod.RainKit.Example
{
    public static class Program
    {
        public static void Main()
        {
            // Making the module sets RainKitModule.Instance, which the static Session property
            // reads through.
            var module = new RainKitModule();
            // Session casts Instance._Session, so the session object is made from SessionType and
            // stored before it is read; Load runs after the first print, which shows the pips'
            // starting value.
            module._Session = (EverestModuleSession)Activator.CreateInstance(module.SessionType);
            var session = RainKitModule.Session;
            Console.WriteLine($"RainKit loaded, FoodPips {session.FoodPips}");
            module.Load();

            var pantry = new LevelData { Name = "pantry", Spawn = new Vector2(16, 40) };
            pantry.Entities.Add(new EntityData { Name = "RainKit/HungerController", Values = { ["hungerTimer"] = 2f } });
            // The fruit stands at x 64 on a 40-pixel vine and respawns after 5 seconds; the
            // triggers at x 120 and x 200 pause and then unpause the hunger timer.
            pantry.Entities.Add(new EntityData { Name = "RainKit/Danglefruit", Position = new Vector2(64, 0), Height = 40, Values = { ["color"] = "ff6040", ["respawnTime"] = 5f } });
            pantry.Triggers.Add(new EntityData { Name = "RainKit/HungerPauseTrigger", Position = new Vector2(120, 0), Width = 16, Height = 48 });
            pantry.Triggers.Add(new EntityData { Name = "RainKit/HungerPauseTrigger", Position = new Vector2(200, 0), Width = 16, Height = 48, Values = { ["unpause"] = true } });
            var map = new MapData { Levels = { new LevelData { Name = "start" }, pantry } };
            var level = new Level { Session = new Session { MapData = map, Level = "start" } };
            level.LoadLevel(Player.IntroTypes.Respawn, true);
            // The start room has no entity data, so any controller found here was added on room
            // load, not placed in the room.
            var first = level.Tracker.GetEntity<HungerController>();
            Console.WriteLine($"room start: a controller from the map {first != null}, pips {session.FoodPips}/{session.MaxFoodPips}");
            level.Session.Level = "pantry";
            level.LoadLevel(Player.IntroTypes.Transition);
            // LoadLevel removes every entity without the Global tag, so the first controller is
            // still in a scene only if it carries that tag.
            Console.WriteLine($"room pantry: controllers {level.Tracker.GetEntities<HungerController>().Count}, the first kept {first.Scene != null}");

            var pips = session.FoodPips;
            for (var frame = 1; frame <= 840; frame++)
            {
                void Say(string text) => Console.WriteLine($"{frame / 60f:0.00}s {text}");
                // Marks how much of the shared log already exists, so that only this frame's
                // draws, sounds and bursts are printed afterwards.
                var seen = Engine.Recorded.Count;
                // Looked up again each frame, because a room load replaces the fruit entity.
                var fruit = level.Tracker.GetEntity<Danglefruit>();
                // At 1.5 pixels a frame for 150 frames the player goes from x 16 to x 241, past
                // the fruit and both triggers, then stands still.
                level.Tracker.GetEntity<Player>().Speed.X = frame <= 150 ? 90f : 0f;
                // Frames 120 to 180 pause the level for one second; the stub Level updates every
                // entity regardless, so only code that reads Paused notices.
                level.Paused = frame >= 120 && frame <= 180;
                // Reloading the pantry puts a new player at the spawn point and replaces the
                // room's entities, while the session object keeps its values.
                if (frame == 271)
                {
                    level.LoadLevel(Player.IntroTypes.Transition);
                    Say("pantry loaded again");
                }
                level.Update();
                // A single render, whose draws land in the log and are printed on the next line.
                if (frame == 629)
                    level.Render();
                Engine.Recorded.Skip(seen).ToList().ForEach(Say);
                if (session.FoodPips != pips)
                    Say($"pips {pips} -> {pips = session.FoodPips}");
                // Once a second; the counter is read under "0" because every entity here keeps the
                // default ID 0.
                if (frame % 60 == 0)
                    Say($"pips {pips}, timer {session.HungerTimer:0.00}, hunger paused {session.HungerPaused}, level paused {level.Paused}, vine {fruit.images[0].Rotation:0.000}, fruit taken {fruit.fruitTaken} ({level.Session.GetCounter("0")})");
            }

            module.Unload();
            // After Unload, a fresh level on the start room shows whether a controller is still
            // added.
            level = new Level { Session = new Session { MapData = map, Level = "start" } };
            level.LoadLevel(Player.IntroTypes.Respawn, true);
            Console.WriteLine($"RainKit unloaded, room start gets a controller {level.Tracker.GetEntity<HungerController>() != null}");
        }
    }
}
