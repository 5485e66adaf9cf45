/*
 * Loads a Korean display dictionary at startup and applies it in two places: AutoTranslator's
 * per-component callback and a Harmony prefix on CardInfoDisplayer.DrawCard. Both routes call
 * TranslateDisplay, which checks a bounded result cache before falling back to TranslateUncached.
 * Lookup keys have markup tags stripped and whitespace collapsed, and are matched against the
 * dictionary ignoring case. Strings that match nothing but contain only numbers and unit letters
 * get their units rewritten. Map and Cache are static and shared by both routes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnboundLib;
using XUnity.AutoTranslator.Plugin.Core;

namespace GartaTia.ExpansionKorean
{
    [BepInPlugin("gartatia.ratpack.expansion.korean", "Ratpack Expansion Korean", "2.1.0")]
    [BepInDependency("gravydevsupreme.xunity.autotranslator")]
    [BepInDependency("com.willis.rounds.unbound")]
    public sealed class Plugin : BaseUnityPlugin
    {
        static readonly Dictionary<string, string> Map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, string> Cache = new Dictionary<string, string>(StringComparer.Ordinal);
        static readonly Regex Tags = new Regex("<[^>]*>");
        static readonly Regex Spaces = new Regex("\\s+");
        /// <summary>
        /// Accepts only signs, digits, separators and the letters of the units handled below, for
        /// example "+10 hp/s" or "3.5s".
        /// </summary>
        static readonly Regex Numeric = new Regex("^[+\\-\\d.,%/\\s&xshpdeg]+$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Example: "&lt;b&gt;Fire  Rate&lt;/b&gt; " becomes "Fire Rate".
        /// </summary>
        static string Key(string text) { return Spaces.Replace(Tags.Replace(text, ""), " ").Trim(); }

        void Awake()
        {
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Each row holds a tab-separated pair of Base64 UTF-8 strings. Blank lines are
            // skipped. A row without exactly two fields, or a key repeated ignoring case, throws
            // and stops loading.
            foreach (string line in File.ReadAllLines(Path.Combine(directory, "ExpansionKorean.b64.tsv"), Encoding.UTF8))
            {
                if (string.IsNullOrEmpty(line)) continue;
                string[] pair = line.Split('\t');
                if (pair.Length != 2) throw new InvalidDataException("Invalid Korean dictionary row");
                Map.Add(Encoding.UTF8.GetString(Convert.FromBase64String(pair[0])),
                        Encoding.UTF8.GetString(Convert.FromBase64String(pair[1])));
            }
            Unbound.RegisterClientSideMod("gartatia.ratpack.expansion.korean");
            AutoTranslator.Default.RegisterOnTranslatingCallback(TranslateComponent);
            new Harmony("gartatia.ratpack.expansion.korean").Patch(
                AccessTools.Method(typeof(CardInfoDisplayer), "DrawCard"),
                prefix: new HarmonyMethod(typeof(Plugin), "CardDisplayPrefix"));
            Logger.LogInfo("Expansion Korean ready: " + Map.Count + " display translations; card and network data unchanged.");
        }

        void OnDestroy()
        {
            // The callback registered in Awake is removed here. The null check skips this when
            // AutoTranslator is already gone.
            if (AutoTranslator.Default != null)
                AutoTranslator.Default.UnregisterOnTranslatingCallback(TranslateComponent);
        }

        static void TranslateComponent(ComponentTranslationContext context)
        {
            string translated = TranslateDisplay(context.OriginalText);
            if (translated != null) context.OverrideTranslatedText(translated);
        }

        /// <summary>
        /// Harmony binds __1 and __2 to the patched method's second and third arguments by
        /// position. Each is replaced only when a translation exists, so unmatched text passes
        /// through.
        /// </summary>
        static void CardDisplayPrefix(ref string __1, ref string __2)
        {
            __1 = TranslateDisplay(__1) ?? __1;
            __2 = TranslateDisplay(__2) ?? __2;
        }

        public static string TranslateDisplay(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string cached;
            if (Cache.TryGetValue(text, out cached)) return cached;
            // Cache misses as well; cards are constantly redrawn. Bound the unknown set.
            cached = TranslateUncached(text);
            // Once 4096 entries are reached, the whole cache is emptied before the new entry is
            // stored.
            if (Cache.Count >= 4096) Cache.Clear();
            Cache[text] = cached;
            return cached;
        }

        static string TranslateUncached(string text)
        {
            string key = Key(text);
            string value;
            if (Map.TryGetValue(key, out value)) return value;
            // Preserve generated numbers and units; translate only explicit numeric formats.
            if (Regex.IsMatch(key, "\\d") && Numeric.IsMatch(key))
            {
                // Example: "+25% hp/s" keeps "+25% " and gets the Korean rate unit.
                string localized = Regex.Replace(key, "hp\\s*/\\s*s", "체력/초", RegexOptions.IgnoreCase);
                // Disambiguate only display units after digits or in a slash. This avoids
                // changing words such as "vs" (versus) or "shop" in unrelated phrases.
                localized = Regex.Replace(localized, "(?<=\\d)\\s*s\\b|(?<=/)s\\b", "초", RegexOptions.IgnoreCase);
                localized = Regex.Replace(localized, "(?<=\\d)deg\\b|\\bdeg\\b", "도", RegexOptions.IgnoreCase);
                // Returns null when no unit changed, for example "+10%", so the caller keeps the
                // original text.
                if (localized != key) return localized;
            }
            return null;
        }
    }
}
