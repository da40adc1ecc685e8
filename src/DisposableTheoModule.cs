/*
 * Changes how Theo's crystal behaves by hooking four game methods. Two IL patches blank out
 * tracker lookups in TheoCrystal.Die and Level.EnforceBounds. An On hook strips the transition tag
 * from crystals the player isn't holding, and another replaces Player.Throw with vertical throws.
 * Every hook checks the module settings, and all but the throw hook also accept the static flags
 * that DisposableTheoTrigger raises. Load and Unload add and remove the same four handlers in
 * pairs.
 */
using Celeste.Mod;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Cil;
using System;

namespace Celeste.Mod.DisposableTheo {
    public class DisposableTheoModule : EverestModule {
        /// <summary>
        /// Set by the constructor, and read by the static Settings property that every hook uses.
        /// </summary>
        public static DisposableTheoModule Instance;

        public override Type SettingsType => typeof(DisposableTheoSettings);

        public static DisposableTheoSettings Settings => (DisposableTheoSettings)Instance._Settings;

        public DisposableTheoModule() {
            Instance = this;
        }
        public override void Load() {
            IL.Celeste.TheoCrystal.Die += TheoCrystal_Die;
            IL.Celeste.Level.EnforceBounds += Level_EnforceBounds;
            On.Celeste.Level.TransitionTo += Level_TransitionTo;
            On.Celeste.Player.Throw += Player_Throw;
        }



        public override void Unload() {
            IL.Celeste.TheoCrystal.Die -= TheoCrystal_Die;
            IL.Celeste.Level.EnforceBounds -= Level_EnforceBounds;
            On.Celeste.Level.TransitionTo -= Level_TransitionTo;
            On.Celeste.Player.Throw -= Player_Throw;
        }

        /// <summary>
        /// Vertical throws apply only when input is held straight up or straight down with no
        /// horizontal input. Any other direction falls back to the original throw. Holding is
        /// cleared afterwards in every enabled case, even after orig.
        /// </summary>
        private void Player_Throw(On.Celeste.Player.orig_Throw orig, Player self) {
            if (!Settings.Enabled || !Settings.VerticalThrow) {
                orig(self);
            }
            else {
                if (self.Holding != null) {
                    if (Input.MoveY == -1 && Input.MoveX == 0) {
                        Input.Rumble(RumbleStrength.Strong, RumbleLength.Short);
                        self.Holding.Release(-Vector2.UnitY);
                        self.Speed.Y += 80f;
                        self.Play("event:/char/madeline/crystaltheo_throw", null, 0f);
                        self.Sprite.Play("throw", false, false);
                    }
                    else if (Input.MoveY == 1 && Input.MoveX == 0) {
                        Input.Rumble(RumbleStrength.Strong, RumbleLength.Short);
                        self.Holding.Release(Vector2.UnitY);
                        // Throwing down pushes the player upward. A falling player (Speed.Y 50) is
                        // set to -160, while one already rising (Speed.Y -30) gets 120 more,
                        // ending at -150.
                        self.Speed.Y = self.Speed.Y > 0f ? -160f : self.Speed.Y - 120f;
                        self.Play("event:/char/madeline/crystaltheo_throw", null, 0f);
                        self.Sprite.Play("throw", false, false);
                    }
                    else orig(self);
                }
                self.Holding = null;
            }
        }

        private void TheoCrystal_Die(ILContext il) {
            var cursor = new ILCursor(il);
            // After each Tracker.GetEntity call, the delegate takes the returned value and pushes
            // null when disposal is on, so the code that follows sees no entity. Otherwise it
            // pushes the same value back.
            while (cursor.TryGotoNext(MoveType.After, instr => instr.MatchCallvirt<Tracker>("GetEntity"))) {
                Logger.Log("DisposableTheo", $"Adding hook to not kill Player at {cursor.Index} in IL for TheoCrystal.Die");
                cursor.EmitDelegate<Func<TheoCrystal, TheoCrystal>>(theo => (Settings.Enabled && Settings.Disposable) || DisposableTheoTrigger.Disposable ? null : theo);
            }
        }

        private void Level_EnforceBounds(ILContext il) {
            var cursor = new ILCursor(il);
            // Same replacement as in TheoCrystal_Die, switched by the leave-behind flags instead.
            while (cursor.TryGotoNext(MoveType.After, instr => instr.MatchCallvirt<Tracker>("GetEntity"))) {
                Logger.Log("DisposableTheo", $"Adding hook to leave Theo behind at {cursor.Index} in IL for Level.EnforceBounds");
                cursor.EmitDelegate<Func<TheoCrystal, TheoCrystal>>(theo => (Settings.Enabled && Settings.CanLeaveBehind) || DisposableTheoTrigger.CanLeaveBehind ? null : theo);
            }
        }

        private void Level_TransitionTo(On.Celeste.Level.orig_TransitionTo orig, Level self, LevelData next, Vector2 direction) {
            if ((Settings.Enabled && Settings.CanLeaveBehind) || DisposableTheoTrigger.CanLeaveBehind) {
                Player p = self.Tracker.GetEntity<Player>();
                foreach (TheoCrystal theo in self.Tracker.GetEntities<TheoCrystal>()) {
                    // Only crystals the player isn't holding lose the tag. With no player found,
                    // p?.Holding is null and every crystal loses it. This runs before orig, so the
                    // transition starts without them.
                    if (p?.Holding?.Entity != theo) {
                        theo.RemoveTag(Tags.TransitionUpdate);
                    }
                }
            }
            orig(self, next, direction);
        }
    }
}
