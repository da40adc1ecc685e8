// Stand-in for the game, its engine, its mod loader, the hook events and the IL cursor library.
using Celeste.Mod.Entities;
using Game = Celeste;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Cil;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Monocle {
    public class Entity {
        public Scene Scene;
        public Vector2 Position;
        public int Tag;

        public void RemoveTag(int tag) => Tag &= ~tag;

        public bool TagCheck(int tag) => (Tag & tag) != 0;

        public virtual void Removed(Scene scene) { }

        public virtual void SceneEnd(Scene scene) { }
    }

    public class Scene {
        public Tracker Tracker = new();

        public List<Entity> Entities => Tracker.Entities;

        /// <summary>
        /// Adds at once and sets Scene without calling Added. Monocle's Scene.Add queues the entity
        /// and adds it on the next list update.
        /// </summary>
        public void Add(Entity entity) {
            Entities.Add(entity);
            entity.Scene = this;
        }

        /// <summary>
        /// Removes at once and calls Removed. In Monocle, removal waits for the list update.
        /// </summary>
        public void Remove(Entity entity) {
            Entities.Remove(entity);
            entity.Removed(this);
        }

        public void End() => Entities.ToList().ForEach(entity => entity.SceneEnd(this));
    }

    public class Tracker {
        public List<Entity> Entities = new();

        /// <summary>
        /// Both lookups scan every entity by runtime type, subclasses included, with no
        /// registration. The game's Tracker reads lists kept only for types marked Tracked.
        /// </summary>
        public T GetEntity<T>() where T : Entity => Entities.OfType<T>().FirstOrDefault();

        public List<Entity> GetEntities<T>() => Entities.FindAll(entity => entity is T);
    }

    public class Sprite {
        public void Play(string id, bool restart, bool randomizeFrame) { }
    }
}

namespace Celeste {
    public static class Tags {
        public const int TransitionUpdate = 1;
    }

    public enum RumbleStrength { Strong }

    public enum RumbleLength { Short }

    public static class Input {
        /// <summary>
        /// These are plain integers in this stub. In Celeste, MoveX and MoveY are virtual input
        /// axes.
        /// </summary>
        public static int MoveX, MoveY;

        public static void Rumble(RumbleStrength strength, RumbleLength length) { }
    }

    public class Holdable {
        public Entity Entity;

        /// <summary>
        /// Writes the force straight into the crystal's Speed. The game's Holdable clears the
        /// holder and hands the force to the entity's release callback.
        /// </summary>
        public void Release(Vector2 force) => ((TheoCrystal)Entity).Speed = force;
    }

    public class Player : Entity {
        public Vector2 Speed;
        public Holdable Holding;
        public Sprite Sprite = new();
        public bool Dead;

        public Player() => Tag = Tags.TransitionUpdate;

        public void Play(string sound, string param, float value) { }

        // The game's own throw goes forward.
        public void Throw() => On.Celeste.Player.Call(self => {
            self.Holding?.Release(Vector2.UnitX);
            self.Holding = null;
        }, this);
    }

    public class TheoCrystal : Entity {
        public Holdable Hold;
        public Vector2 Speed;

        public TheoCrystal() {
            Tag = Tags.TransitionUpdate;
            Hold = new Holdable { Entity = this };
        }

        public void Die() {
            if (Scene.Tracker.GetEntity<TheoCrystal>() != null) Scene.Tracker.GetEntities<Player>().ForEach(player => ((Player)player).Dead = true);
            Scene.Remove(this);
        }
    }

    public class EntityData {
        public string Name;
        public Dictionary<string, object> Values = new();

        public bool Bool(string key, bool defaultValue) => Values.TryGetValue(key, out object value) ? (bool)value : defaultValue;
    }

    public class LevelData {
        public List<EntityData> Triggers = new();
    }

    public class Trigger : Entity {
        public Trigger(EntityData data, Vector2 offset) { }

        public virtual void OnEnter(Player player) { }
    }

    public class Level : Scene {
        public Rectangle Bounds;

        public void EnforceBounds(Player player) {
            TheoCrystal theo = Tracker.GetEntity<TheoCrystal>();
            if (theo != null && player.Holding != theo.Hold && player.Position.X > Bounds.Right) {
                player.Position.X = Bounds.Right;
            }
        }

        public void TransitionTo(LevelData next, Vector2 direction) => On.Celeste.Level.Call((self, next, direction) => {
            self.Entities.FindAll(entity => !entity.TagCheck(Tags.TransitionUpdate)).ForEach(self.Remove);
            self.LoadLevel(next);
        }, this, next, direction);

        public void LoadLevel(LevelData data) => data.Triggers.ForEach(entity => Add((Entity)Activator.CreateInstance(Mod.EverestModule.Entities[entity.Name], entity, Vector2.Zero)));
    }

    public class TextMenu {
        public List<Item> Items = new();

        public void Add(Item item) => Items.Add(item);

        public abstract class Item {
            public string Label;

            public abstract void Press();
        }

        public class OnOff : Item {
            public bool Value;
            private Action<bool> change;

            public OnOff(string label, bool on) => (Label, Value) = (label, on);

            public OnOff Change(Action<bool> action) {
                change = action;
                return this;
            }

            public override void Press() => change?.Invoke(Value = !Value);
        }
    }

    public static class TextMenuExt {
        public class OptionSubMenu : TextMenu.Item {
            public List<(string Label, List<TextMenu.Item> Items)> Menus = new();
            public int Index;
            private Action<int> change;

            public OptionSubMenu(string label) => Label = label;

            public OptionSubMenu Add(string label, List<TextMenu.Item> items) {
                Menus.Add((label, items));
                return this;
            }

            public OptionSubMenu Change(Action<int> action) {
                change = action;
                return this;
            }

            public OptionSubMenu SetInitialSelection(int index) {
                Index = index;
                return this;
            }

            public override void Press() => change?.Invoke(Index = (Index + 1) % Menus.Count);
        }
    }
}

namespace Celeste.Mod {
    public class EverestModuleSettings { }

    public class SettingIgnoreAttribute : Attribute { }

    public static class Logger {
        public static void Log(string tag, string message) => Console.WriteLine($"[{tag}] {message}");
    }

    public abstract class EverestModule {
        internal static Dictionary<string, Type> Entities = new();

        public EverestModuleSettings _Settings;

        public abstract Type SettingsType { get; }

        public abstract void Load();

        public abstract void Unload();

        public static void Register(EverestModule module) {
            module._Settings = (EverestModuleSettings)Activator.CreateInstance(module.SettingsType);
            foreach (Type type in module.GetType().Assembly.GetTypes()) {
                foreach (string id in type.GetCustomAttribute<CustomEntityAttribute>()?.IDs ?? []) Entities[id] = type;
            }
            module.Load();
        }

        public void CreateModMenuSection(TextMenu menu, bool inGame) {
            // Only properties with a matching Create...Entry method get menu items in this stub.
            // Everest also builds default items for properties without one.
            foreach (PropertyInfo setting in SettingsType.GetProperties().Where(p => p.GetCustomAttribute<SettingIgnoreAttribute>() == null)) {
                SettingsType.GetMethod($"Create{setting.Name}Entry")?.Invoke(_Settings, [menu, inGame]);
            }
        }
    }
}

namespace Celeste.Mod.Entities {
    public class CustomEntityAttribute : Attribute {
        public string[] IDs;

        public CustomEntityAttribute(params string[] ids) => IDs = ids;
    }
}

namespace On.Celeste {
    public static class Player {
        public delegate void orig_Throw(Game.Player self);

        public delegate void hook_Throw(orig_Throw orig, Game.Player self);

        public static event hook_Throw Throw;

        /// <summary>
        /// With several handlers subscribed, the multicast event runs each one with the same orig,
        /// so they do not chain as MonoMod hooks do.
        /// </summary>
        internal static void Call(orig_Throw orig, Game.Player self) => (Throw ?? ((o, s) => o(s)))(orig, self);
    }

    public static class Level {
        public delegate void orig_TransitionTo(Game.Level self, Game.LevelData next, Vector2 direction);

        public delegate void hook_TransitionTo(orig_TransitionTo orig, Game.Level self, Game.LevelData next, Vector2 direction);

        public static event hook_TransitionTo TransitionTo;

        internal static void Call(orig_TransitionTo orig, Game.Level self, Game.LevelData next, Vector2 direction) => (TransitionTo ?? ((o, s, n, d) => o(s, n, d)))(orig, self, next, direction);
    }
}

namespace IL.Celeste {
    public static class TheoCrystal {
        private static ILContext.Manipulator die;

        public static event ILContext.Manipulator Die {
            add => ILHook.Patch(typeof(Game.TheoCrystal).GetMethod("Die"), die += value);
            remove => ILHook.Patch(typeof(Game.TheoCrystal).GetMethod("Die"), die -= value);
        }
    }

    public static class Level {
        private static ILContext.Manipulator enforceBounds;

        public static event ILContext.Manipulator EnforceBounds {
            add => ILHook.Patch(typeof(Game.Level).GetMethod("EnforceBounds"), enforceBounds += value);
            remove => ILHook.Patch(typeof(Game.Level).GetMethod("EnforceBounds"), enforceBounds -= value);
        }
    }

    internal static class ILHook {
        private static Harmony harmony = new("IL.Celeste");
        private static Dictionary<MethodBase, ILContext.Manipulator> manipulators = new();

        internal static void Patch(MethodBase method, ILContext.Manipulator manipulator) {
            harmony.Unpatch(method, HarmonyPatchType.Transpiler, harmony.Id);
            if ((manipulators[method] = manipulator) != null) harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ILHook), nameof(Transpiler)));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original) {
            ILContext il = new() { Instrs = instructions.ToList() };
            manipulators[original](il);
            return il.Instrs;
        }
    }
}

namespace MonoMod.Cil {
    public enum MoveType { After }

    public class ILContext {
        public delegate void Manipulator(ILContext il);

        public List<CodeInstruction> Instrs;
    }

    public class ILCursor {
        private ILContext context;

        public int Index;

        public ILCursor(ILContext context) => this.context = context;

        public bool TryGotoNext(MoveType moveType, Func<CodeInstruction, bool> predicate) {
            int found = context.Instrs.FindIndex(Index, i => predicate(i));
            if (found < 0) return false;
            Index = found + 1;
            return true;
        }

        public void EmitDelegate<T>(T callback) where T : Delegate => context.Instrs.Insert(Index++, CodeInstruction.CallClosure(callback));
    }

    public static class ILPatternMatchingExt {
        public static bool MatchCallvirt<T>(this CodeInstruction instr, string name) => instr.opcode == OpCodes.Callvirt && instr.operand is MethodBase method && method.DeclaringType == typeof(T) && method.Name == name;
    }
}
