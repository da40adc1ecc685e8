/*
 * Stores the mod's options. Enabled has a protected setter and is changed only by the custom menu
 * entry below. The three SettingIgnore toggles are hidden from the generated menu and shown
 * instead as the submenu of the On choice.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Celeste.Mod.DisposableTheo;
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections.Generic;

namespace Celeste.Mod.DisposableTheo {
    public class DisposableTheoSettings : EverestModuleSettings {

        public bool Enabled { get; protected set; } = false;

        [SettingIgnore]
        public bool Disposable { get; set; } = true;

        [SettingIgnore]
        public bool CanLeaveBehind { get; set; } = true;

        [SettingIgnore]
        public bool VerticalThrow { get; set; } = false;

        public void CreateEnabledEntry(TextMenu menu, bool inGame) {
            TextMenuExt.OptionSubMenu subMenu = new TextMenuExt.OptionSubMenu("Enabled")
                .Add("Off", null)
                .Add("On", new List<TextMenu.Item>() {
                    new TextMenu.OnOff("Disposable", Disposable).Change(v => Disposable = v),
                    new TextMenu.OnOff("Can Leave Behind", CanLeaveBehind).Change(v => CanLeaveBehind = v),
                    new TextMenu.OnOff("Vertical Throw", VerticalThrow).Change(v => VerticalThrow = v)
                }).Change(v => Enabled = v == 1);
            // Index 1 is the On option, so the submenu opens matching the saved Enabled value.
            menu.Add(subMenu.SetInitialSelection(Enabled ? 1 : 0));
        }
    }
}
