/*
 * Adjusts how several other loaded plugins behave, using Harmony patches that Awake installs once
 * at startup. Most patches are prefixes that let the original method run when its inputs look
 * valid, and otherwise skip it with a fallback result. One transpiler changes the type token used
 * by one Genie RPC call. LateUpdate then polls the scene for popup text labels every half second
 * and gives each matching label a new font and overlay material once. It records those labels in
 * RetryLabels so that every frame afterwards it can switch their mask graphic on or off from
 * nearby particle state.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;

using HarmonyLib;
using UnboundLib;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TMPro;

[BepInDependency("Systems.R00t.CoreModual", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("Systems.R00t.Genie", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.HardDependency)]
[BepInPlugin("gartatia.ratpack.expansion", "Ratpack Expansion Compatibility", "2.0.0")]
public sealed class RatpackExpansion : BaseUnityPlugin
{
    /// <summary>
    /// Filled in Awake with only the FollowPlayer types whose Update gets patched.
    /// CheckFollowTarget looks up the instance's runtime type here.
    /// </summary>
    private static readonly Dictionary<Type, FieldInfo> FollowTargets = new Dictionary<Type, FieldInfo>();
    private static readonly Type ParticleType = AccessTools.TypeByName("GeneralParticleSystem");
    /// <summary>
    /// Read by reflection on each particle component captured for a label, to decide in LateUpdate
    /// whether that label's mask graphic shows.
    /// </summary>
    private static readonly FieldInfo IsPlaying = AccessTools.Field(ParticleType, "isPlaying");
    private static readonly ManualLogSource UiLog = BepInEx.Logging.Logger.CreateLogSource("Ratpack Expansion UI");
    /// <summary>
    /// Keys are labels that have already been restyled, so the scan never processes them twice.
    /// Values are the particle components found under each label when it was added.
    /// </summary>
    private readonly Dictionary<TextMeshProUGUI, Component[]> RetryLabels = new Dictionary<TextMeshProUGUI, Component[]>();
    /// <summary>
    /// Realtime timestamp that limits the label scan to at most once every 0.5 seconds.
    /// </summary>
    private float nextUiCheck;

    private void Awake()
    {
        var rootCore = Chainloader.PluginInfos["Systems.R00t.CoreModual"].Instance.GetType().Assembly;
        // The `true` argument makes a missing type throw, which stops Awake before any patches are
        // installed.
        var lambda = rootCore.GetType("RootCore.Patches.ToggleCardsMenuPatchNew+<>c", true);
        var harmony = new Harmony("gartatia.ratpack.expansion");
        // CheckRootMenuTemplate runs as a prefix, so when it returns false this method is skipped.
        harmony.Patch(AccessTools.Method(lambda, "<Postfix>b__0_0"), prefix: new HarmonyMethod(typeof(RatpackExpansion), nameof(CheckRootMenuTemplate)));

        foreach (var typeName in new[] { "RWF.UI.FollowPlayer", "WWC.UI.FollowPlayer" })
        {
            var type = AccessTools.TypeByName(typeName);
            // A mod that is not installed gives a null type and is skipped without patching.
            if (type == null)
            {
                continue;
            }

            // The player can be stored either as a plain field or as an auto-property's backing
            // field.
            var player = AccessTools.Field(type, "player") ?? AccessTools.Field(type, "<player>k__BackingField");
            if (player == null)
            {
                // Throws instead of patching, because CheckFollowTarget cannot work without this
                // field.
                throw new MissingFieldException(typeName, "player");
            }

            FollowTargets.Add(type, player);
            harmony.Patch(AccessTools.Method(type, "Update"), prefix: new HarmonyMethod(typeof(RatpackExpansion), nameof(CheckFollowTarget)));
        }

        harmony.Patch(AccessTools.Method(AccessTools.TypeByName("PlayerTimeScale.PlayerExtension"), "GetTimeScale"), prefix: new HarmonyMethod(typeof(RatpackExpansion), nameof(CheckTimeScaleOwner)));
        harmony.Patch(AccessTools.Method(AccessTools.TypeByName("ModdingUtils.Utils.CardBarUtils"), "ChangePlayersBarColor", new Type[] { typeof(int), typeof(Color) }), prefix: new HarmonyMethod(typeof(RatpackExpansion), nameof(CheckCardBarGraphics)));
        harmony.Patch(AccessTools.Method(AccessTools.TypeByName("Genie.CardItem"), "DoGenieWish"), transpiler: new HarmonyMethod(typeof(RatpackExpansion), nameof(CorrectGenieDelayedTarget)));
        Logger.LogInfo("Expansion compatibility enabled (10 additional mods).");
    }

    // Retarget only the delayed-wish RPC call from Genie.GenieCard to Genie.CardItem.
    private static IEnumerable<CodeInstruction> CorrectGenieDelayedTarget(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        int changed = 0;
        // The `i + 2` bound keeps `code[i + 2]` in range.
        for (int i = 0; i + 2 < code.Count; i++)
        {
            // Matches an ldtoken of GenieCard followed, two instructions later, by the
            // "SyncDelayed" string. Only the token's operand is swapped.
            if (code[i].opcode == OpCodes.Ldtoken && code[i].operand as Type == AccessTools.TypeByName("Genie.GenieCard") &&
                code[i + 2].opcode == OpCodes.Ldstr && (string)code[i + 2].operand == "SyncDelayed")
            {
                code[i].operand = AccessTools.TypeByName("Genie.CardItem");
                changed++;
            }
        }
        // If zero or several sites match, this throws instead of returning a partial rewrite.
        if (changed != 1)
        {
            throw new InvalidOperationException("Expected exactly one Genie delayed-wish RPC target; found " + changed);
        }
        return code;
    }

    /// <summary>
    /// Prefix for ChangePlayersBarColor(int, Color). The original runs only when the bar for player
    /// `__0` has a child Graphic whose object name contains "CarrdOrange". Otherwise, including
    /// when the bar is null, the original is skipped and the passed colour `__1` becomes the
    /// result.
    /// </summary>
    private static bool CheckCardBarGraphics(object __instance, int __0, Color __1, ref Color __result)
    {
        var playersCardBar = AccessTools.Method(__instance.GetType(), "PlayersCardBar", new Type[] { typeof(int) });
        var bar = (Component)playersCardBar.Invoke(__instance, new object[] { __0 });
        if (bar != null && bar.GetComponentsInChildren<Graphic>().Any(g => g.gameObject.name.Contains("CarrdOrange")))
        {
            return true;
        }
        __result = __1;
        return false;
    }

    /// <summary>
    /// A null or destroyed owner skips GetTimeScale and returns a scale of 1. Any live owner lets
    /// the original run.
    /// </summary>
    private static bool CheckTimeScaleOwner(UnityEngine.Object __0, ref float __result)
    {
        if (__0 != null)
        {
            return true;
        }
        __result = 1f;
        return false;
    }

    private void LateUpdate()
    {
        // First phase, run every frame: for each tracked label, show its mask graphic only while
        // at least one captured particle is playing.
        foreach (var pair in RetryLabels)
        {
            if (pair.Key == null)
            {
                continue;
            }
            var mask = pair.Key.GetComponent<Mask>();
            if (mask != null)
            {
                var particles = pair.Value;
                // Null or destroyed particles are ignored. For example, if one of two particles is
                // playing, the graphic is shown.
                mask.showMaskGraphic = particles.Any(p => p != null && (bool)IsPlaying.GetValue(p));
            }
        }

        // Second phase: from here on the work is throttled, even though the mask update above runs
        // every frame.
        if (Time.realtimeSinceStartup < nextUiCheck)
        {
            return;
        }
        nextUiCheck = Time.realtimeSinceStartup + 0.5f;

        foreach (var text in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
        {
            // A label counts as a popup if it is GameOverText, or a Yes/No label whose parent is
            // PopUpHandler.
            bool popup = text.name == "GameOverText" || ((text.name == "Yes" || text.name == "No") && text.transform.parent != null && text.transform.parent.name == "PopUpHandler");
            // Skips labels that are not popups, are inactive, are already tracked, or contain no
            // Hangul syllable (U+AC00 to U+D7A3).
            if (!popup || !text.isActiveAndEnabled || RetryLabels.ContainsKey(text) || !text.text.Any(c => c >= 0xAC00 && c <= 0xD7A3))
            {
                continue;
            }
            var font = Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
                .FirstOrDefault(f => f.name.StartsWith("SourceHanSans", StringComparison.Ordinal) && f.HasCharacter('한'));
            // No matching font means the label is not recorded, so it is tried again at the next
            // scan.
            if (font == null)
            {
                continue;
            }

            var mask = text.GetComponent<Mask>();
            if (mask != null)
            {
                // Starts hidden. The per-frame phase sets the real value once the label is
                // tracked.
                mask.showMaskGraphic = false;
            }
            // Works on a copy so the font's shared material is left unchanged. DontDestroyOnLoad
            // keeps the copy across scene loads.
            var material = new Material(font.material);
            var overlay = Shader.Find("TextMeshPro/Distance Field Overlay");
            if (overlay != null)
            {
                material.shader = overlay;
            }
            material.name = "RatpackExpansion_Retry_" + text.name;
            // Each property is set only if the shader exposes it. Setting it to Always makes the
            // text draw regardless of depth and stencil masks.
            if (material.HasProperty("_ZTestMode"))
            {
                material.SetFloat("_ZTestMode", (float)CompareFunction.Always);
            }
            if (material.HasProperty("_StencilComp"))
            {
                material.SetFloat("_StencilComp", (float)CompareFunction.Always);
            }
            if (material.HasProperty("_ColorMask"))
            {
                material.SetFloat("_ColorMask", (float)ColorWriteMask.All);
            }
            DontDestroyOnLoad(material);
            text.font = font;
            text.fontSharedMaterial = material;
            text.color = text.name == "No" ? new Color(1f, .45f, .2f) : new Color(.2f, .9f, 1f);
            text.enableWordWrapping = false;
            text.enableAutoSizing = true;
            // Auto-size runs between 35% and 100% of the current size. For example, a size of 40
            // gives a range of 14 to 40.
            text.fontSizeMin = text.fontSize * .35f;
            text.fontSizeMax = text.fontSize;
            text.ForceMeshUpdate();
            text.SetMaterialDirty();
            // Particles are collected once, inactive ones included. Children added later are not
            // tracked.
            RetryLabels.Add(text, text.GetComponentsInChildren(ParticleType, true).Cast<Component>().ToArray());
            Logger.LogInfo("Retry label now uses direct overlay text: " + text.name);
        }
    }

    /// <summary>
    /// If the follow target's player is null or destroyed, this destroys the follower and skips its
    /// Update. Otherwise Update runs.
    /// </summary>
    private static bool CheckFollowTarget(MonoBehaviour __instance)
    {
        if ((UnityEngine.Object)FollowTargets[__instance.GetType()].GetValue(__instance) != null)
        {
            return true;
        }
        UnityEngine.Object.Destroy(__instance);
        return false;
    }

    /// <summary>
    /// Lets the original run only when categoryContent holds Root/Background/Dropdown Triangle and
    /// Root/Toggle. Otherwise it skips the original and logs on every call.
    /// </summary>
    private static bool CheckRootMenuTemplate()
    {
        var menu = ToggleCardsMenuHandler.instance;
        var content = menu == null ? null : (Transform)AccessTools.Field(menu.GetType(), "categoryContent").GetValue(menu);
        var root = content == null ? null : content.Find("Root");
        var background = root == null ? null : root.Find("Background");
        if (background != null && background.Find("Dropdown Triangle") != null && root.Find("Toggle") != null)
        {
            return true;
        }

        UiLog.LogInfo("Keeping ordinary card categories: Root grouping template does not match this Unbound version.");
        return false;
    }

    /// <summary>
    /// Returns every type, or, if some types fail to load, only the ones that loaded. A new log
    /// source is created on each failure.
    /// </summary>
    public static Type[] GetLoadableTypes(System.Reflection.Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            BepInEx.Logging.Logger.CreateLogSource("Ratpack Expansion Scan").LogInfo("Contact discovery retained " + exception.Types.Count(t => t != null) + " loadable types from " + assembly.GetName().Name);
            return exception.Types.Where(t => t != null).ToArray();
        }
    }
}
