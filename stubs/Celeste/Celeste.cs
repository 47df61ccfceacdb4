// Stand-in for Celeste and Everest, written from RainKit's calls alone. Draws, sounds and bursts are recorded in Engine.Recorded.
using Celeste.Mod;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Monocle
{
    public static class Engine
    {
        /// <summary>
        /// A fixed sixtieth of a second; Monocle measures DeltaTime each frame and scales it by the
        /// time rates.
        /// </summary>
        public static float DeltaTime = 1f / 60f;
        public static readonly List<string> Recorded = new();
    }

    public static class Calc
    {
        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
        public static Vector2 AngleToVector(float angle, float length) => new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * length;
        public static Vector2 Rotate(Vector2 vec, float angle) => AngleToVector(MathF.Atan2(vec.Y, vec.X) + angle, vec.Length());
        public static float LerpClamp(float value1, float value2, float lerp) => MathHelper.Lerp(value1, value2, Clamp(lerp, 0f, 1f));
    }

    public class TrackedAttribute : Attribute
    {
        public TrackedAttribute(bool inherited) { }
    }

    public class Entity
    {
        public Vector2 Position;
        public int Depth, Tag;
        public Scene Scene;
        public readonly List<Component> Components = new();
        Collider collider;

        public Entity(Vector2 position) => Position = position;

        public float Y => Position.Y;
        public Collider Collider { get => collider; set => (collider = value).Entity = this; }

        public void Add(Component component)
        {
            component.Entity = this;
            Components.Add(component);
        }

        public void AddTag(int tag) => Tag |= tag;
        public T SceneAs<T>() where T : Scene => Scene as T;
        public virtual void Added(Scene scene) => Scene = scene;
        public virtual void Update() => Components.ForEach(c => c.Update());
        public virtual void Render() => Components.ForEach(c => c.Render());

        /// <summary>
        /// Removes the entity at once; in Monocle, removal is queued until the scene next updates
        /// its entity lists.
        /// </summary>
        public void RemoveSelf()
        {
            Scene?.Entities.Remove(this);
            Scene = null;
        }
    }

    public class Component
    {
        public Entity Entity;
        public virtual void Update() { }
        public virtual void Render() { }
    }

    public class Scene
    {
        public readonly List<Entity> Entities = new();
        /// <summary>
        /// Built anew from the entity list on every read and ignoring Tracked, so any entity type
        /// can be looked up; Monocle's tracker holds only the types registered as tracked.
        /// </summary>
        public Tracker Tracker => new(Entities);

        /// <summary>
        /// Adds the entity and calls Added at once; Monocle queues new entities and adds them at
        /// the scene's next list update.
        /// </summary>
        public void Add(Entity entity)
        {
            Entities.Add(entity);
            entity.Added(this);
        }

        public void Update()
        {
            foreach (var entity in Entities.ToList())
                if (entity.Scene == this)
                    entity.Update();
        }

        public void Render() => Entities.OrderByDescending(e => e.Depth).ToList().ForEach(e => e.Render());
    }

    public class Tracker
    {
        readonly List<Entity> entities;

        public Tracker(List<Entity> entities) => this.entities = entities;

        public T GetEntity<T>() where T : Entity => entities.OfType<T>().FirstOrDefault();
        public List<Entity> GetEntities<T>() where T : Entity => entities.OfType<T>().ToList<Entity>();
    }

    public class Collider
    {
        public Entity Entity;
        internal Rectangle Box;
        Rectangle Bounds => new(Box.Location + Entity.Position.ToPoint(), Box.Size);
        public bool Collide(Entity entity) => Bounds.Intersects(entity.Collider.Bounds);
    }

    public class Hitbox : Collider
    {
        public Hitbox(float width, float height, float x = 0f, float y = 0f) => Box = new((int)x, (int)y, (int)width, (int)height);
    }

    public static class GFX
    {
        public static readonly Atlas Game = new();
    }

    public class Atlas
    {
        // The mod's PNG beside the program; its size from the header
        public MTexture this[string path] => new(path, Size(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Graphics/Atlases/Gameplay", path + ".png"))));
        static Rectangle Size(byte[] png) => new(0, 0, png[18] << 8 | png[19], png[22] << 8 | png[23]);
    }

    public class MTexture
    {
        readonly string path;
        public Rectangle ClipRect;
        public int Width => ClipRect.Width;
        public int Height => ClipRect.Height;

        public MTexture(string path, Rectangle clipRect) => (this.path, ClipRect) = (path, clipRect);

        public MTexture GetSubtexture(int x, int y, int width, int height) => new(path, new(ClipRect.X + x, ClipRect.Y + y, width, height));
        public void Draw(Vector2 position, Vector2 origin, Color color, float scale) => Draw(position, origin, color, new Vector2(scale), 0f);
        public void Draw(Vector2 position, Vector2 origin, Color color, Vector2 scale, float rotation) =>
            Engine.Recorded.Add($"draw {path} clip {ClipRect} at {position} origin {origin} color {color} scale {scale.X} rotation {rotation:0.000}");
    }

    public class Image : Component
    {
        public MTexture Texture;
        public Vector2 Origin;
        public float Rotation;
        public Color Color = Color.White;

        public Image(MTexture texture) => Texture = texture;

        public override void Render() => Texture.Draw(Entity.Position, Origin, Color, Vector2.One, Rotation);
    }
}

namespace Celeste
{
    public enum Tags { Global = 1 }
    public enum TagsExt { SubHUD = 2 }

    public class EntityData
    {
        public int ID, Width, Height;
        public string Name;
        public Vector2 Position;
        public Dictionary<string, object> Values = new();

        public int Int(string key, int defaultValue) => Get(key, defaultValue);
        public float Float(string key, float defaultValue) => Get(key, defaultValue);
        public bool Bool(string key, bool defaultValue) => Get(key, defaultValue);
        T Get<T>(string key, T defaultValue) => Values.TryGetValue(key, out var value) ? (T)Convert.ChangeType(value, typeof(T)) : defaultValue;

        public Color HexColor(string key, Color defaultValue)
        {
            if (!Values.ContainsKey(key))
                return defaultValue;
            var rgb = Convert.ToInt32(Get(key, ""), 16);
            return new Color(rgb >> 16, rgb >> 8 & 255, rgb & 255);
        }
    }

    public class LevelData
    {
        public string Name;
        public Vector2 Position, Spawn;
        public List<EntityData> Entities = new(), Triggers = new();
    }

    public class MapData
    {
        public List<LevelData> Levels = new();
    }

    public class Session
    {
        public MapData MapData;
        public string Level;
        readonly Dictionary<string, int> counters = new();

        public int GetCounter(string counter) => counters.GetValueOrDefault(counter);
        public void SetCounter(string counter, int value) => counters[counter] = value;
        public void IncrementCounter(string counter) => counters[counter] = GetCounter(counter) + 1;
    }

    public class DisplacementRenderer
    {
        public void AddBurst(Vector2 position, float duration, float radiusFrom, float radiusTo, float alpha) =>
            Engine.Recorded.Add($"burst at {position}");
    }

    public class Level : Scene
    {
        public Session Session;
        /// <summary>
        /// Nothing in this stub reads Paused, so a paused level still updates every entity;
        /// Celeste's Level skips most entity updates while paused.
        /// </summary>
        public bool Paused;
        public readonly DisplacementRenderer Displacement = new();
        LevelData Data => Session.MapData.Levels.First(l => l.Name == Session.Level);
        public Vector2 LevelOffset => Data.Position;

        public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false)
        {
            Entities.FindAll(e => (e.Tag & (int)Tags.Global) == 0).ForEach(e => e.RemoveSelf());
            foreach (var data in Data.Entities.Concat(Data.Triggers))
            {
                var type = Everest.Mods.SelectMany(a => a.GetTypes()).FirstOrDefault(t => t.GetCustomAttribute<CustomEntityAttribute>()?.IDs.Contains(data.Name) == true);
                if (type != null)
                    Add((Entity)Activator.CreateInstance(type, data, LevelOffset));
            }
            Add(new Player(LevelOffset + Data.Spawn) { level = this });
            Everest.Events.Level.OnLoadLevel?.Invoke(this, playerIntro, isFromLoader);
        }
    }

    public class Player : Entity
    {
        public enum IntroTypes { Transition, Respawn }

        public Vector2 Speed;
        public Level level;
        public bool Dead;

        public Player(Vector2 position) : base(position) => Collider = new Hitbox(8f, 11f, -4f, -11f);

        public override void Update()
        {
            Position += Speed * Engine.DeltaTime;
            foreach (var entity in Scene.Entities.ToList())
            {
                foreach (var collider in entity.Components.OfType<PlayerCollider>())
                    collider.Check(this);
                if (entity is Trigger trigger)
                {
                    var inside = trigger.Collider.Collide(this);
                    if (inside && !trigger.PlayerIsInside)
                        trigger.OnEnter(this);
                    trigger.PlayerIsInside = inside;
                }
            }
        }

        // The game loads the room again after the death animation.
        public void Die(Vector2 direction)
        {
            Dead = true;
            RemoveSelf();
            Engine.Recorded.Add("player died");
            level.LoadLevel(IntroTypes.Respawn);
        }
    }

    public class PlayerCollider : Component
    {
        readonly Action<Player> onCollide;
        readonly Collider collider;

        public PlayerCollider(Action<Player> onCollide, Collider collider) => (this.onCollide, this.collider) = (onCollide, collider);

        internal void Check(Player player)
        {
            collider.Entity = Entity;
            if (collider.Collide(player))
                onCollide(player);
        }
    }

    public class Trigger : Entity
    {
        internal bool PlayerIsInside;

        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset) => Collider = new Hitbox(data.Width, data.Height);

        public virtual void OnEnter(Player player) { }
    }

    public class SoundSource : Component
    {
        public Vector2 Position;
        public void Play(string path) => Audio.Play(path);
    }

    public static class Audio
    {
        public static void Play(string path) => Engine.Recorded.Add($"sound {path}");
    }
}

namespace Celeste.Mod
{
    public class EverestModuleSession { }

    public abstract class EverestModule
    {
        public EverestModuleSession _Session;
        public virtual Type SessionType => null;

        protected EverestModule() => Everest.Mods.Add(GetType().Assembly);

        public abstract void Load();
        public abstract void Unload();
    }

    public static class Everest
    {
        internal static readonly HashSet<Assembly> Mods = new();

        public static class Events
        {
            public static class Level
            {
                public static Action<global::Celeste.Level, Player.IntroTypes, bool> OnLoadLevel;
            }
        }
    }
}

namespace Celeste.Mod.Entities
{
    public class CustomEntityAttribute : Attribute
    {
        public readonly string[] IDs;
        public CustomEntityAttribute(params string[] ids) => IDs = ids;
    }
}

namespace Celeste.Mod.UI
{
    public static class SubHudRenderer
    {
        public static void BeginRender(BlendState blendState, SamplerState samplerState) { }
        public static void EndRender() { }
    }
}
