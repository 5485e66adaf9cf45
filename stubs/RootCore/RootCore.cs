// Stand-in for the RootCore mod (Systems.R00t.CoreModual): its patch onto the card category menu
// groups the Root category, trusting the menu's layout.
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnboundLib.Utils.UI;
using UnityEngine;

namespace RootCore {
    [BepInPlugin("Systems.R00t.CoreModual", "RootCore", "1.0.0")]
    public sealed class RootCorePlugin : BaseUnityPlugin {
        internal static ManualLogSource Log;
        void Awake() {
            Log = Logger;
            new Harmony("Systems.R00t.CoreModual").Patch(AccessTools.Method(typeof(ToggleCardsMenuHandler), "Open"),
                postfix: new HarmonyMethod(typeof(Patches.ToggleCardsMenuPatchNew), nameof(Patches.ToggleCardsMenuPatchNew.Postfix)));
        }
    }
}

namespace RootCore.Patches {
    public static class ToggleCardsMenuPatchNew {
        public static void Postfix() {
            Action group = () => {
                var content = (Transform)AccessTools.Field(typeof(ToggleCardsMenuHandler), "categoryContent").GetValue(ToggleCardsMenuHandler.instance);
                var root = content.Find("Root");
                root.Find("Background").Find("Dropdown Triangle").SetParent(root.Find("Toggle"));
                RootCorePlugin.Log.LogInfo("Grouped the Root cards under their category toggle.");
            };
            group();
        }
    }
}
