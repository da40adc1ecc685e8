/*
 * A map trigger that raises static flags, which the module's hooks read alongside the settings.
 * Entering sets each flag the trigger's data enables but never clears one. Ending the scene or
 * removing any instance resets both flags to false.
 */
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.DisposableTheo {
    [CustomEntity("DisposableTheoTrigger", "DisposableTheo/DisposableTheoTrigger")]
    internal class DisposableTheoTrigger : Trigger {
        public static bool Disposable;

        public static bool CanLeaveBehind;

        private bool disposable;

        private bool canLeaveBehind;

        public DisposableTheoTrigger(EntityData data, Vector2 offset) : base(data, offset) {
            // Both options default to true when the map data leaves them out.
            this.disposable = data.Bool("disposable", true);
            this.canLeaveBehind = data.Bool("leaveBehind", true);
        }

        public override void OnEnter(Celeste.Player player) {
            base.OnEnter(player);
            if (this.disposable) DisposableTheoTrigger.Disposable = true;
            if (this.canLeaveBehind) DisposableTheoTrigger.CanLeaveBehind = true;
        }

        public override void SceneEnd(Scene scene) {
            base.SceneEnd(scene);
            // The flags are static and shared by every trigger, so this also clears flags that
            // other instances set.
            DisposableTheoTrigger.Disposable = DisposableTheoTrigger.CanLeaveBehind = false;
        }

        public override void Removed(Scene scene) {
            base.Removed(scene);
            DisposableTheoTrigger.Disposable = DisposableTheoTrigger.CanLeaveBehind = false;
        }
    }
}
