/*
 * Exercises the Disposable Theo module against the stubbed game: it registers the module once,
 * switches it through its menu and replays a fixed scene or throw. Play and Throw return tuples
 * whose baseline values, (false, true, true) and (Vector2.UnitX, the unchanged Y speed), mean no
 * hook changed anything. Settings are static and shared by every test, so Dispose switches the mod
 * off and resets both flags after each test.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.DisposableTheo;
using Microsoft.Xna.Framework;
using Xunit;

namespace DisposableTheo.Tests {
    public class ModuleTests : System.IDisposable {
        private static DisposableTheoSettings Settings => DisposableTheoModule.Settings;

        static ModuleTests() => EverestModule.Register(new DisposableTheoModule());

        /// <summary>
        /// Pressing the submenu again cycles Index back, which turns Enabled off.
        /// </summary>
        public void Dispose() {
            if (Settings.Enabled) Menu().Press();
            (Settings.VerticalThrow, Settings.Disposable) = (false, true);
        }

        private static TextMenuExt.OptionSubMenu Menu() {
            TextMenu menu = new();
            DisposableTheoModule.Instance.CreateModMenuSection(menu, false);
            return (TextMenuExt.OptionSubMenu)Assert.Single(menu.Items);
        }

        /// <summary>
        /// A crystal dies while a player stands at X 400, right of the 320-wide bounds, and then a
        /// second crystal is added before a transition. Lives, HeldBack (clamped to X 320) and
        /// CrystalComes (still in the scene) read the outcome.
        /// </summary>
        private static (bool Lives, bool HeldBack, bool CrystalComes) Play(bool held = false) {
            Level level = new() { Bounds = new(0, 0, 320, 180) };
            TheoCrystal theo = new(), dying = new();
            Player player = new() { Position = new(400, 0), Holding = held ? theo.Hold : null };
            level.Add(player);
            level.Add(dying);
            dying.Die();
            level.Add(theo);
            level.EnforceBounds(player);
            level.TransitionTo(new LevelData(), Vector2.UnitX);
            return (!player.Dead, player.Position.X == 320, level.Entities.Contains(theo));
        }

        /// <summary>
        /// Inputs are reset to 0 after the throw because Input is static and later tests read it.
        /// </summary>
        private static (Vector2, float) Throw(int moveX, int moveY, float speedY) {
            TheoCrystal theo = new();
            Player player = new() { Holding = theo.Hold, Speed = new(0, speedY) };
            (Input.MoveX, Input.MoveY) = (moveX, moveY);
            player.Throw();
            Input.MoveX = Input.MoveY = 0;
            Assert.Null(player.Holding);
            return (theo.Speed, player.Speed.Y);
        }

        [Fact]
        public void UnloadTakesOutEveryHook() {
            Menu().Press();
            Settings.VerticalThrow = true;
            Assert.True(Play().Lives);
            DisposableTheoModule.Instance.Unload();
            Assert.Equal((false, true, true), Play());
            // Unhooked, the throw falls back to the game's forward release, with the Y speed left
            // at -100.
            Assert.Equal((Vector2.UnitX, -100f), Throw(0, -1, -100));
            // Reloads the hooks so that later tests still see the mod.
            DisposableTheoModule.Instance.Load();
        }

        [Fact]
        public void VerticalThrowNeedsBothSettings() {
            Menu().Press();
            Settings.VerticalThrow = true;
            // Holding up sends the crystal up and cuts Speed.Y from -100 to -20. Holding down
            // gives -160 from 50 and -170 from -50, while any X input keeps the forward throw.
            Assert.Equal((-Vector2.UnitY, -20f), Throw(0, -1, -100));
            Assert.Equal((Vector2.UnitY, -160f), Throw(0, 1, 50));
            Assert.Equal((Vector2.UnitY, -170f), Throw(0, 1, -50));
            Assert.Equal((Vector2.UnitX, -100f), Throw(1, -1, -100));
            Settings.VerticalThrow = false;
            Assert.Equal((Vector2.UnitX, -100f), Throw(0, -1, -100));
        }

        [Fact]
        public void DisposableCrystalSparesThePlayer() {
            Menu().Press();
            Assert.True(Play().Lives);
            Menu().Press();
            Assert.False(Play().Lives);
        }

        [Fact]
        public void UnheldCrystalStaysBehind() {
            Assert.Equal((false, true, true), Play());
            Menu().Press();
            Assert.Equal((true, false, false), Play());
            Assert.Equal((true, false, true), Play(true));
        }

        [Fact]
        public void MenuSwitchesTheModOnAndOff() {
            TextMenuExt.OptionSubMenu enabled = Menu();
            Assert.Equal(("Enabled", 0), (enabled.Label, enabled.Index));
            enabled.Press();
            Assert.Equal(1, Menu().Index);
            var toggles = enabled.Menus[1].Items;
            toggles[2].Press();
            toggles[0].Press();
            Assert.Equal((true, false), (Settings.VerticalThrow, Settings.Disposable));
            enabled.Press();
            Assert.False(Settings.Enabled);
        }

        [Fact]
        public void MapTriggerTurnsFlagsOnUntilTheSceneEnds() {
            Level level = new();
            level.LoadLevel(new LevelData { Triggers = {
                new() { Name = "DisposableTheo/DisposableTheoTrigger", Values = { ["disposable"] = true, ["leaveBehind"] = false } },
                new() { Name = "DisposableTheoTrigger" } } });
            Trigger trigger = (Trigger)level.Entities[0], defaults = (Trigger)level.Entities[1];
            trigger.OnEnter(null);
            Assert.Equal((true, true, true), Play());
            // Ending the scene undoes the trigger's flags.
            level.End();
            Assert.Equal((false, true, true), Play());
            defaults.OnEnter(null);
            Assert.Equal((true, false, false), Play());
            level.Remove(trigger);
            Assert.Equal((false, true, true), Play());
        }
    }
}
