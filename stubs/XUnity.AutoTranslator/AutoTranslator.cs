// Stand-in for the XUnity AutoTranslator mod: reads its ini and its text translations, adds its
// Korean TMP fallback font, and translates a TMP label when its text is set, after running the
// registered callbacks, whose override wins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;

namespace XUnity.AutoTranslator.Plugin.Core {
    /// <summary>
    /// Awake needs the ini's Language and FallbackFontTextMeshPro keys and reads each key=value
    /// line of that language's Text files, split at the first equals sign, so a repeated key keeps
    /// the last value read. Lookups trim the text, and the static flag keeps the setter hook from
    /// translating its own assignment.
    /// </summary>
    public sealed class ComponentTranslationContext {
        internal string translation;
        internal ComponentTranslationContext(object component, string originalText) { Component = component; OriginalText = originalText; }
        public object Component { get; }
        public string OriginalText { get; }
        public void OverrideTranslatedText(string translation) => this.translation = translation;
    }

    public static class AutoTranslator {
        public static AutoTranslationPlugin Default { get; internal set; }
    }

    [BepInPlugin("gravydevsupreme.xunity.autotranslator", "XUnity Auto Translator", "5.4.5")]
    public sealed class AutoTranslationPlugin : BaseUnityPlugin {
        readonly Dictionary<string, string> translations = new Dictionary<string, string>();
        Action<ComponentTranslationContext> onTranslating;
        static bool settingTranslation;

        void Awake() {
            var settings = File.ReadAllLines(Path.Combine(Paths.ConfigPath, "AutoTranslatorConfig.ini"))
                .Select(line => line.Split('=', 2)).Where(pair => pair.Length == 2).ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
            foreach (string file in Directory.GetFiles(Path.Combine(Paths.BepInExRootPath, "Translation", settings["Language"], "Text"), "*.txt"))
                foreach (string line in File.ReadAllLines(file)) {
                    int separator = line.IndexOf('=');
                    if (separator > 0 && !line.StartsWith("//")) translations[line.Substring(0, separator)] = line.Substring(separator + 1);
                }
            TMP_Settings.fallbackFontAssets.Add(new TMP_FontAsset(settings["FallbackFontTextMeshPro"], c => c < 128 || c >= 0x1100));
            new Harmony("gravydevsupreme.xunity.autotranslator").Patch(AccessTools.PropertySetter(typeof(TextMeshProUGUI), "text"),
                postfix: new HarmonyMethod(typeof(AutoTranslationPlugin), nameof(TextChanged)));
            AutoTranslator.Default = this;
            Logger.LogInfo("Loaded " + translations.Count + " translations for " + settings["Language"] + ".");
        }

        public void RegisterOnTranslatingCallback(Action<ComponentTranslationContext> callback) => onTranslating += callback;
        public void UnregisterOnTranslatingCallback(Action<ComponentTranslationContext> callback) => onTranslating -= callback;
        public bool TryTranslate(string text, out string translatedText) => translations.TryGetValue(text.Trim(), out translatedText);

        static void TextChanged(TextMeshProUGUI __instance, string value) {
            var translator = AutoTranslator.Default;
            if (settingTranslation || string.IsNullOrEmpty(value) || translator == null) return;
            var context = new ComponentTranslationContext(__instance, value);
            translator.onTranslating?.Invoke(context);
            string translated = context.translation;
            if (translated == null && !translator.TryTranslate(value, out translated)) return;
            settingTranslation = true;
            try { __instance.text = translated; } finally { settingTranslation = false; }
        }
    }
}
