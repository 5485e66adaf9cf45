/*
 * Translates a game's mod UI into Korean at runtime by swapping strings and glyphs. Awake loads a
 * tab-separated dictionary and a Hangul sprite atlas into static tables, patches TextMeshPro and
 * card layout code, and registers client-side mods; Start patches two pixel-label systems a frame
 * later. Patched setters route strings through Translate, which tries the dictionary, the
 * auto-translator, then fixed English patterns, caching each result. Masked TextMeshPro labels
 * switch to a Korean font and are queued for submesh cleanup in LateUpdate. A command-line flag
 * runs a delayed self-check that writes a pass/fail report.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using XUnity.AutoTranslator.Plugin.Core;

namespace RatpackKorean {
    /// <summary>
    /// Both dependencies are hard, so BepInEx loads this plugin only when Unbound and the
    /// auto-translator are present.
    /// </summary>
    [BepInPlugin("local.ratpack.korean", "Ratpack Korean", "1.1.1")]
    [BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("gravydevsupreme.xunity.autotranslator", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Set first in Awake; the static patch methods log through it.
        /// </summary>
        static Plugin instance;
        /// <summary>
        /// Keyed by the UTF-16 char from the atlas table; a non-ASCII char counts as drawable only
        /// if it is in here.
        /// </summary>
        static readonly Dictionary<char, Sprite> Glyphs = new Dictionary<char, Sprite>();
        /// <summary>
        /// Case-insensitive keys as unescaped from the file; Lookup trims its input, so "  waves "
        /// finds a "Waves" key.
        /// </summary>
        static readonly Dictionary<string, string> Map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ordinal, keyed by the untrimmed input, and stores untranslated results too, so repeats
        /// skip the regex chain.
        /// </summary>
        static readonly Dictionary<string, string> Cache = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Registered with Unbound in Awake and checked again in Verify.
        /// </summary>
        static readonly string[] ClientOnlyGuids = { "local.ratpack.korean", "gravydevsupreme.xunity.autotranslator", "gravydevsupreme.xunity.resourceredirector" };
        static string folder;
        Harmony harmony;
        /// <summary>
        /// Stays null, and the search repeats on each qualifying call, until a matching font is
        /// found.
        /// </summary>
        static TMP_FontAsset maskFont;
        /// <summary>
        /// Keyed by the instance ID of a label's original shared material, so labels sharing a
        /// material share one replacement.
        /// </summary>
        static readonly Dictionary<int, Material> MaskMaterials = new Dictionary<int, Material>();
        /// <summary>
        /// A set, so a label queued several times in one frame is repaired once.
        /// </summary>
        static readonly HashSet<TextMeshProUGUI> PendingMaskedLabels = new HashSet<TextMeshProUGUI>();
        static int repairedMaskLabels;

        /// <summary>
        /// Runs after the frame's updates for labels queued by MaskedTextPrefix during canvas
        /// pre-render.
        /// </summary>
        void LateUpdate() {
            if (PendingMaskedLabels.Count == 0) return;
            // Snapshot then clear, so labels queued while this loop runs wait for the next frame.
            TextMeshProUGUI[] labels = PendingMaskedLabels.ToArray();
            PendingMaskedLabels.Clear();
            foreach (var label in labels) {
                // Unity's null check also skips destroyed labels.
                if (label == null || !label.isActiveAndEnabled) continue;
                label.ForceMeshUpdate();
                // Reads TMP's private submesh array; slots at index materialCount and up hold
                // nothing the current text uses, so their meshes are emptied, e.g. materialCount 1
                // clears every slot from 1 upward.
                var submeshes = (TMP_SubMeshUI[])AccessTools.Field(typeof(TextMeshProUGUI), "m_subTextObjects").GetValue(label);
                for (int i = label.textInfo.materialCount; i < submeshes.Length; i++)
                    if (submeshes[i] != null) submeshes[i].canvasRenderer.SetMesh(null);
                label.SetMaterialDirty();
            }
        }

        /// <summary>
        /// Patched as both prefix and postfix of OnPreRenderCanvas; once the font is switched, the
        /// next call returns at the font check, so each switch is queued and counted once.
        /// </summary>
        static void MaskedTextPrefix(TextMeshProUGUI __instance) {
            Mask mask = __instance.GetComponent<Mask>();
            // Acts only on labels with an enabled Mask whose text holds a precomposed Hangul
            // syllable (U+AC00 to U+D7A3).
            if (mask == null || !mask.enabled || string.IsNullOrEmpty(__instance.text) ||
                !__instance.text.Any(c => c >= 0xAC00 && c <= 0xD7A3)) return;
            // Takes the first loaded font asset whose name starts with SourceHanSans and that
            // contains '한'.
            if (maskFont == null)
                maskFont = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault(f =>
                    f.name.StartsWith("SourceHanSans", StringComparison.Ordinal) && f.HasCharacter('한'));
            if (maskFont == null || ReferenceEquals(__instance.font, maskFont)) return;
            Material original = __instance.fontSharedMaterial;
            Material replacement = null;
            // With a null original material, replacement stays null and only the font changes.
            if (original != null && !MaskMaterials.TryGetValue(original.GetInstanceID(), out replacement)) {
                // The material manager type is internal to TMP, so it is fetched by name; passing
                // true throws if it is absent.
                Type materialManager = typeof(TMP_Text).Assembly.GetType("TMPro.TMP_MaterialManager", true);
                var fallback = AccessTools.Method(materialManager, "GetFallbackMaterial", new[] { typeof(Material), typeof(Material) });
                // Asks TMP for a fallback material pairing the original with maskFont's material
                // and copies it into a new material held in the cache.
                replacement = new Material((Material)fallback.Invoke(null, new object[] { original, maskFont.material }));
                replacement.name = "RatpackKorean_Masked_" + original.name;
                DontDestroyOnLoad(replacement);
                MaskMaterials[original.GetInstanceID()] = replacement;
            }
            __instance.font = maskFont;
            if (replacement != null) __instance.fontSharedMaterial = replacement;
            // Game-over text is auto-sized on one line between 35% and 100% of its current size,
            // e.g. 60 becomes a 21 to 60 range.
            if (__instance.name == "GameOverText") {
                float max = __instance.fontSize;
                __instance.enableWordWrapping = false;
                __instance.fontSizeMin = max * 0.35f;
                __instance.fontSizeMax = max;
                __instance.enableAutoSizing = true;
            }
            // Marks geometry and material dirty so TMP rebuilds with the new font before
            // LateUpdate clears leftover submeshes.
            __instance.SetVerticesDirty();
            __instance.SetMaterialDirty();
            PendingMaskedLabels.Add(__instance);
            repairedMaskLabels++;
            instance.Logger.LogInfo("Masked Korean label uses primary glyph mesh: " + __instance.name);
        }

        static Material overlayMaterial;
        /// <summary>
        /// Created lazily and shared by every patched HUD sprite; the Overlay queue (4000) draws
        /// after the geometry queues. A missing shader throws out of whichever postfix first asks.
        /// </summary>
        static Material OverlayMaterial {
            get {
                if (overlayMaterial == null) {
                    var shader = Shader.Find("GUI/Text Shader");
                    if (shader == null) throw new InvalidOperationException("Missing Unity GUI/Text Shader for Korean HUD overlay.");
                    overlayMaterial = new Material(shader);
                    overlayMaterial.name = "RatpackKorean_HUD_Overlay";
                    overlayMaterial.renderQueue = (int)RenderQueue.Overlay;
                    overlayMaterial.color = Color.white;
                    UnityEngine.Object.DontDestroyOnLoad(overlayMaterial);
                }
                return overlayMaterial;
            }
        }
        /// <summary>
        /// After a pixel label's Rebuild, every renderer in its _fg and _bg lists gets the overlay
        /// material; each element is cast to SpriteRenderer.
        /// </summary>
        static void OverlayTextPostfix(object __instance) {
            foreach (string name in new[] { "_fg", "_bg" }) {
                var glyphs = (IList)AccessTools.Field(__instance.GetType(), name).GetValue(__instance);
                foreach (SpriteRenderer renderer in glyphs) renderer.sharedMaterial = OverlayMaterial;
            }
        }
        /// <summary>
        /// Same material for the sprite returned by ModeHud.Part; a null result is ignored.
        /// </summary>
        static void OverlayBarPostfix(SpriteRenderer __result) {
            if (__result != null) __result.sharedMaterial = OverlayMaterial;
        }

        /// <summary>
        /// Any failure here throws and leaves the plugin unloaded: dictionary first, then atlas,
        /// the TMP patch, client-side registration and the card layout patch.
        /// </summary>
        void Awake() {
            instance = this;
            folder = Path.GetDirectoryName(Info.Location);
            string generated = Path.Combine(Paths.ConfigPath, "RatpackKorean/generated/pixel-dictionary.tsv");
            // The generated dictionary is produced outside this code; its absence aborts with the
            // path in the exception.
            if (!File.Exists(generated))
                throw new FileNotFoundException("Ratpack Korean automatic setup did not run. See the setup error in BepInEx/LogOutput.log.", generated);
            foreach (string row in File.ReadAllLines(generated, System.Text.Encoding.UTF8)) {
                // Splits at the first tab only, so a value may contain more tabs; rows with no tab
                // or an empty key are skipped, and a later duplicate key replaces an earlier one.
                int tab = row.IndexOf('\t');
                if (tab > 0) Map[Unescape(row.Substring(0, tab))] = Unescape(row.Substring(tab + 1));
            }
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's
            // dimensions.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(folder, "hangul-atlas.png"))))
                throw new InvalidDataException("Korean pixel atlas did not load.");
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            DontDestroyOnLoad(texture);
            // Each row is decimal char code, x, y; a malformed row throws. Cells are 40x56 pixels
            // with a top-left pivot at 8 pixels per unit, so each glyph is 5 by 7 units.
            foreach (string row in File.ReadAllLines(Path.Combine(folder, "hangul-atlas.tsv"))) {
                string[] part = row.Split('\t');
                char c = (char)int.Parse(part[0]);
                var sprite = Sprite.Create(texture, new Rect(int.Parse(part[1]), int.Parse(part[2]), 40, 56), new Vector2(0, 1), 8f);
                DontDestroyOnLoad(sprite);
                Glyphs[c] = sprite;
            }
            harmony = new Harmony("local.ratpack.korean.pixel");
            harmony.Patch(AccessTools.Method(typeof(TextMeshProUGUI), "OnPreRenderCanvas"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(MaskedTextPrefix)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(MaskedTextPrefix)));
            // Resolved by name and throws if UnboundLib is not loaded.
            var unbound = Type.GetType("UnboundLib.Unbound, UnboundLib", true);
            var register = AccessTools.Method(unbound, "RegisterClientSideMod", new[] { typeof(string) });
            foreach (string guid in ClientOnlyGuids) register.Invoke(null, new object[] { guid });
            Logger.LogInfo("Registered Korean presentation plugins as client-side mods.");
            var cardInfo = Type.GetType("CardInfoDisplayer, Assembly-CSharp", true);
            harmony.Patch(AccessTools.Method(cardInfo, "DrawCard"), postfix: new HarmonyMethod(typeof(Plugin), nameof(CardLayoutPostfix)));
        }

        /// <summary>
        /// After a card is drawn, each grid sheet with exactly two labels, at least one holding
        /// Hangul, gets one-line auto-sizing down to 65%, e.g. font size 20 may shrink to 13.
        /// </summary>
        static void CardLayoutPostfix(object __instance) {
            var grid = (GameObject)AccessTools.Field(__instance.GetType(), "grid").GetValue(__instance);
            foreach (Transform sheet in grid.transform) {
                var texts = sheet.GetComponentsInChildren<TextMeshProUGUI>(true);
                if (texts.Length != 2 || !texts.Any(t => t.text.Any(c => c >= 0xAC00 && c <= 0xD7A3))) continue;
                foreach (var text in texts) {
                    float max = text.fontSize;
                    text.enableWordWrapping = false;
                    text.fontSizeMin = max * 0.65f;
                    text.fontSizeMax = max;
                    text.enableAutoSizing = true;
                }
            }
        }

        IEnumerator Start() {
            // Resumes on the next frame, so the pixel systems are patched one frame after Start
            // begins.
            yield return null;
            string[] labelTypes = { "CodyGunCards.Modes.PixelText, CodyGunCards",
                                    "LetItRide.PixelText, LetItRide" };
            int patched = 0;
            foreach (string labelName in labelTypes) {
                var labelType = Type.GetType(labelName, false);
                // A missing label system is logged and skipped; only found systems count toward
                // patched.
                if (labelType == null) { Logger.LogError("Missing pixel label type: " + labelName); continue; }
                // PixelFont must sit in the label type's namespace, or this throws and ends the
                // coroutine.
                var pixelFont = labelType.Assembly.GetType(labelType.Namespace + ".PixelFont", true);
                // Set translates its text argument, Rebuild applies the overlay material, and
                // Glyph and Has serve atlas sprites.
                harmony.Patch(AccessTools.Method(labelType, "Set"), prefix: new HarmonyMethod(typeof(Plugin), nameof(TextPrefix)));
                harmony.Patch(AccessTools.Method(labelType, "Rebuild"), postfix: new HarmonyMethod(typeof(Plugin), nameof(OverlayTextPostfix)));
                harmony.Patch(AccessTools.Method(pixelFont, "Glyph"), prefix: new HarmonyMethod(typeof(Plugin), nameof(GlyphPrefix)));
                harmony.Patch(AccessTools.Method(pixelFont, "Has"), prefix: new HarmonyMethod(typeof(Plugin), nameof(HasPrefix)));
                patched++;
            }
            var modeHud = Type.GetType("CodyGunCards.Modes.ModeHud, CodyGunCards", true);
            harmony.Patch(AccessTools.Method(modeHud, "Part"), postfix: new HarmonyMethod(typeof(Plugin), nameof(OverlayBarPostfix)));
            Logger.LogInfo($"Korean ready: {Map.Count} dictionary entries, {Glyphs.Count} atlas glyphs, {patched} pixel systems.");
            string[] args = Environment.GetCommandLineArgs();
            // The flag must be followed by the report path.
            int argIndex = Array.IndexOf(args, "--ratpack-korean-verify");
            if (argIndex >= 0 && argIndex + 1 < args.Length) {
                // Realtime wait, so the 20 seconds are unaffected by time scale.
                yield return new WaitForSecondsRealtime(20f);
                Verify(args[argIndex + 1]);
            }
        }

        /// <summary>
        /// Turns the two-character sequences backslash-n, backslash-r and backslash-t from the file
        /// into real control characters.
        /// </summary>
        static string Unescape(string text) => text.Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\t", "\t");
        /// <summary>
        /// Rewrites the first argument of the label's Set before the original runs.
        /// </summary>
        static void TextPrefix(ref string __0) {
            string translated = Translate(__0);
            // Fail closed: a missing atlas glyph would otherwise appear as a blocky square.
            if (translated != __0 && translated.Any(c => c > 127 && !Glyphs.ContainsKey(c))) return;
            __0 = translated;
        }
        /// <summary>
        /// Returning false skips the font's own Glyph and uses the atlas sprite; chars not in the
        /// atlas fall through to the original.
        /// </summary>
        static bool GlyphPrefix(char __0, ref Sprite __result) {
            if (!Glyphs.TryGetValue(__0, out Sprite sprite)) return true;
            __result = sprite; return false;
        }
        /// <summary>
        /// Reports atlas chars as present; others defer to the original Has.
        /// </summary>
        static bool HasPrefix(char __0, ref bool __result) {
            if (!Glyphs.ContainsKey(__0)) return true;
            __result = true; return false;
        }

        /// <summary>
        /// Dictionary match uses the trimmed text, the auto-translator gets it untrimmed, and
        /// otherwise the input comes back unchanged; null passes through.
        /// </summary>
        static string Lookup(string text) {
            if (text == null) return null;
            if (Map.TryGetValue(text.Trim(), out string exact)) return exact;
            if (AutoTranslator.Default != null && AutoTranslator.Default.TryTranslate(text, out string auto)) return auto;
            return text;
        }

        public static string Translate(string text) {
            if (string.IsNullOrEmpty(text)) return text;
            // Cache hits return before any lookup.
            if (Cache.TryGetValue(text, out string hit)) return hit;
            string result = Lookup(text);
            // Patterns run only when Lookup left the text unchanged; the first match wins.
            // Examples: "WAVE 12 CLEARED" gives "웨이브 12 완료", "BEST 7" gives "최고 기록 7", and "BY THE
            // FOREMAN", "BET ...", "WIN +...", "LOST -..." and "2: HUMAN ACCORDION" pass their
            // tail back through Lookup, which may return it untranslated.
            if (result == text) {
                Match m;
                if ((m = Regex.Match(text, @"^WAVE (\d+)( CLEARED)?$")).Success) result = "웨이브 " + m.Groups[1].Value + (m.Groups[2].Success ? " 완료" : "");
                else if ((m = Regex.Match(text, @"^BEST (\d+)$")).Success) result = "최고 기록 " + m.Groups[1].Value;
                else if ((m = Regex.Match(text, @"^(\d+) ENEM(?:Y|IES)( LEFT)?$")).Success) result = "남은 적 " + m.Groups[1].Value + "명";
                else if ((m = Regex.Match(text, @"^ELITE WAVE\s+(\d+) ENEMIES$")).Success) result = "정예 웨이브  적 " + m.Groups[1].Value + "명";
                else if ((m = Regex.Match(text, @"^NEW BEST: (\d+) WAVES?$")).Success) result = "최고 기록: " + m.Groups[1].Value + "웨이브";
                else if ((m = Regex.Match(text, @"^SURVIVED (\d+) WAVES?\s+KILLS (\d+)$")).Success) result = m.Groups[1].Value + "웨이브 생존  처치 " + m.Groups[2].Value;
                else if ((m = Regex.Match(text, @"^CLEARED WITH (\d+) RETR(?:Y|IES)$")).Success) result = m.Groups[1].Value + "회 재도전 후 완료";
                else if ((m = Regex.Match(text, @"^BOSS (\d+) OF (\d+)$")).Success) result = "보스 " + m.Groups[1].Value + " / " + m.Groups[2].Value;
                else if ((m = Regex.Match(text, @"^BY (THE .+)$")).Success) result = Lookup(m.Groups[1].Value) + "에게 패배";
                else if ((m = Regex.Match(text, @"^BET (.+)$")).Success) result = "건 카드: " + Lookup(m.Groups[1].Value);
                else if ((m = Regex.Match(text, @"^WIN\s+\+(.+)$")).Success) result = "당첨 +" + Lookup(m.Groups[1].Value);
                else if ((m = Regex.Match(text, @"^LOST\s+-(.+)$")).Success) result = "상실 -" + Lookup(m.Groups[1].Value);
                else if ((m = Regex.Match(text, @"^([0-9 +:=-]+): (.+)$")).Success) result = m.Groups[1].Value + ": " + Lookup(m.Groups[2].Value);
                else if (Regex.IsMatch(text, @"^(DMG |LASER KATANA:|GUN CARD BECOMES |AMMO BECOMES |SLASH |BULLETS BECOME |SPEED BECOMES |BOUNCES BECOME |NEXT DRAW )")) {
                    // Longer phrases are replaced before shorter ones, so "GUN CARD BECOMES SLASH
                    // " is taken whole before the generic "SLASH ", and "DMG TO " before "DMG".
                    // E.g. "DMG 130   ARC 90   PARRY 0.15S" becomes "피해 130   각도 90   튕겨내기 0.15S".
                    result = text
                        .Replace("LASER KATANA: SWEEP ", "레이저 카타나: 휩쓸기 ").Replace("GUN CARD BECOMES SLASH ", "총기 카드 → 베기 ")
                        .Replace("AMMO BECOMES SLASH ", "탄약 → 베기 ").Replace("BULLETS BECOME ARC ", "탄환 수 → 베기 각도 ")
                        .Replace("SPEED BECOMES REACH ", "탄속 → 사거리 ").Replace("BOUNCES BECOME PARRY ", "반사 횟수 → 튕겨내기 ")
                        .Replace("NEXT DRAW ", "다음 발도 ").Replace("SLASH ", "베기 ").Replace("DMG TO ", "피해, 사거리 ")
                        .Replace("DMG", "피해").Replace("ARC", "각도").Replace("REACH", "사거리").Replace("PARRY", "튕겨내기")
                        .Replace("DRAW", "발도").Replace("LASER", "레이저");
                    // An S after a digit at a word end becomes the seconds suffix, so "0.15S"
                    // becomes "0.15초".
                    result = Regex.Replace(result, @"(?<=\d)S\b", "초");
                }
            }
            // Past 4096 entries the whole cache is dropped before inserting, so it never exceeds
            // 4097.
            if (Cache.Count > 4096) Cache.Clear();
            Cache[text] = result;
            return result;
        }

        /// <summary>
        /// Each check appends a PASS or FAIL line and counts failures; the report goes to the given
        /// path.
        /// </summary>
        void Verify(string output) {
            var lines = new List<string> { "Dictionary=" + Map.Count + "; Glyphs=" + Glyphs.Count };
            int failures = 0;
            foreach (string source in new[] { "Breakaway Armour", "Waves", "Sandbox" }) {
                string target;
                // Passes only if the translation succeeds and contains a non-ASCII char.
                bool ok = AutoTranslator.Default.TryTranslate(source, out target) && target.Any(c => c > 127);
                lines.Add((ok ? "PASS " : "FAIL ") + "automatic dictionary " + source + " => " + target);
                if (!ok) failures++;
            }
            var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            bool fontPass = fonts.Any(f => f.HasCharacter('한'));
            lines.Add((fontPass ? "PASS " : "FAIL ") + "Korean TMP font loaded from dependency");
            if (!fontPass) failures++;
            Type clientSync = Type.GetType("UnboundLib.Networking.SyncModClients, UnboundLib", true);
            // Reads Unbound's static list of client-side GUIDs to confirm Awake's registration.
            var clientSide = (IList)AccessTools.Field(clientSync, "clientSideGUIDs").GetValue(null);
            foreach (string guid in ClientOnlyGuids) {
                bool registered = clientSide.Contains(guid);
                lines.Add((registered ? "PASS " : "FAIL ") + "client-side registration " + guid);
                if (!registered) failures++;
            }
            foreach (string source in new[] { "WAVE 12 CLEARED", "SURVIVED 12 WAVES  KILLS 45", "BET Katana", "WIN  +Polymorph", "BY THE FOREMAN", "2: HUMAN ACCORDION", "DMG 130   ARC 90   REACH 4.0   PARRY 0.15S  DRAW 1.0S" }) {
                string target = Translate(source);
                // A sample passes if it changed, gained non-ASCII chars, and every non-ASCII char
                // has an atlas glyph.
                bool ok = target != source && target.Any(c => c > 127) && !target.Any(c => c > 127 && !Glyphs.ContainsKey(c));
                lines.Add((ok ? "PASS " : "FAIL ") + source + " => " + target);
                if (!ok) failures++;
            }
            foreach (string name in new[] { "CodyGunCards.Modes.PixelText, CodyGunCards", "LetItRide.PixelText, LetItRide" }) {
                // Each probe is destroyed in finally, even when construction or Set throws.
                GameObject probe = new GameObject("RatpackKoreanQA");
                try {
                    Type type = Type.GetType(name, true);
                    // Calls the label's constructor taking a Transform and an int, public or not.
                    object label = Activator.CreateInstance(type, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                        null, new object[] { probe.transform, 100 }, null);
                    AccessTools.Method(type, "Set").Invoke(label, new object[] { "WAVE 12 CLEARED", Color.white, new Vector2(0f, 0f), 0.10f, 1f });
                    string stored = (string)AccessTools.Field(type, "_text").GetValue(label);
                    int glyphs = probe.GetComponentsInChildren<SpriteRenderer>().Count(x => x.sprite != null);
                    // "웨이브 12 완료" has seven non-space characters, hence at least seven sprites.
                    bool ok = stored == "웨이브 12 완료" && glyphs >= 7;
                    lines.Add((ok ? "PASS " : "FAIL ") + name + " renders " + stored);
                    if (!ok) failures++;
                } catch (Exception e) { lines.Add("FAIL " + name + " " + e); failures++; }
                finally { UnityEngine.Object.Destroy(probe); }
            }
            // An exception in the occlusion check counts as one failure.
            try { failures += VerifyOcclusion(lines, Path.GetDirectoryName(output)); }
            catch (Exception e) { lines.Add("FAIL HUD occlusion check: " + e); failures++; }
            lines.Add("Failures=" + failures);
            // The report folder also receives the two occlusion PNGs.
            File.WriteAllLines(output, lines.ToArray(), System.Text.Encoding.UTF8);
            Logger.LogInfo("Korean verification complete: " + failures + " failures. " + output);
        }

        /// <summary>
        /// Draws "GAME OVER" behind an opaque quad twice: with a plain Sprites/Default material it
        /// must be hidden (under 20 green pixels), with the label's own materials visible (over
        /// 100). Returns the failure count, 0 or 1.
        /// </summary>
        int VerifyOcclusion(List<string> lines, string outputFolder) {
            var probe = new GameObject("KoreanOcclusionTest");
            // Saved so the active render texture is restored in finally.
            var old = RenderTexture.active;
            RenderTexture target = new RenderTexture(640, 256, 24);
            Texture2D image = new Texture2D(640, 256, TextureFormat.RGB24, false);
            Material normal = null;
            try {
                var cameraObject = new GameObject("TestCamera");
                cameraObject.transform.SetParent(probe.transform, false);
                var camera = cameraObject.AddComponent<Camera>();
                // Disabled, so it draws only on the explicit Render calls below.
                camera.enabled = false;
                camera.orthographic = true;
                // Size 2 makes the view 4 units tall and, at aspect 2.5, 10 wide: the same ratio
                // as the 640x256 target.
                camera.orthographicSize = 2f;
                camera.aspect = 2.5f;
                // Far from the scene, where the test label is also placed.
                camera.transform.position = new Vector3(10000f, 10000f, -10f);
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = Color.black;
                camera.cullingMask = int.MinValue; // Verification camera renders only its probe.
                camera.targetTexture = target;

                var occluder = GameObject.CreatePrimitive(PrimitiveType.Quad);
                occluder.name = "OpaqueMapInFrontOfText";
                occluder.transform.SetParent(probe.transform, false);
                // int.MinValue sets only bit 31, so this layer is the one the camera sees.
                occluder.layer = 31;
                // 8 units in front of the camera; a 20x20 scale covers the whole 10x4 view.
                occluder.transform.position = new Vector3(10000f, 10000f, -2f);
                occluder.transform.localScale = new Vector3(20f, 20f, 1f);
                Shader shader = Shader.Find("Unlit/Color");
                if (shader == null) shader = Shader.Find("Sprites/Default");
                normal = new Material(shader);
                // About (51, 13, 5) in bytes, which fails the green test so only text pixels
                // count.
                normal.color = new Color(.2f, .05f, .02f, 1f);
                occluder.GetComponent<Renderer>().sharedMaterial = normal;

                Type pixelType = Type.GetType("CodyGunCards.Modes.PixelText, CodyGunCards", true);
                object label = Activator.CreateInstance(pixelType,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null,
                    new object[] { probe.transform, 304 }, null);
                AccessTools.Method(pixelType, "Set").Invoke(label, new object[] {
                    "GAME OVER", Color.green, new Vector2(10000f, 10000.7f), .18f, 1f });
                var glyphs = probe.GetComponentsInChildren<SpriteRenderer>(true);
                // Moves the glyphs onto the camera's layer.
                foreach (var glyph in glyphs) glyph.gameObject.layer = 31;
                // Kept so the second pass uses the materials the label had after Set.
                var originalMaterials = glyphs.Select(x => x.sharedMaterial).ToArray();
                var overlay = new Material(Shader.Find("Sprites/Default"));
                foreach (var glyph in glyphs) glyph.sharedMaterial = overlay;
                camera.Render();
                RenderTexture.active = target;
                image.ReadPixels(new Rect(0, 0, 640, 256), 0, 0);
                image.Apply();
                // Green pixels: green exceeds red and blue by over 50, e.g. (0, 255, 0) counts,
                // the occluder does not.
                int before = image.GetPixels32().Count(p => p.g > p.r + 50 && p.g > p.b + 50);
                File.WriteAllBytes(Path.Combine(outputFolder, "occlusion-before.png"), image.EncodeToPNG());
                for (int i = 0; i < glyphs.Length; i++) glyphs[i].sharedMaterial = originalMaterials[i];
                camera.Render();
                RenderTexture.active = target;
                image.ReadPixels(new Rect(0, 0, 640, 256), 0, 0);
                image.Apply();
                int after = image.GetPixels32().Count(p => p.g > p.r + 50 && p.g > p.b + 50);
                File.WriteAllBytes(Path.Combine(outputFolder, "occlusion-after.png"), image.EncodeToPNG());
                UnityEngine.Object.Destroy(overlay);
                bool ok = before < 20 && after > 100;
                lines.Add((ok ? "PASS " : "FAIL ") + "HUD depth occlusion: visible text pixels before=" + before +
                    ", after=" + after + "; obstacle shader=" + shader.name);
                return ok ? 0 : 1;
            } finally {
                // Cleanup runs whether the check returns or throws.
                RenderTexture.active = old;
                UnityEngine.Object.Destroy(probe);
                UnityEngine.Object.Destroy(image);
                target.Release();
                UnityEngine.Object.Destroy(target);
                if (normal != null) UnityEngine.Object.Destroy(normal);
            }
        }
    }
}
