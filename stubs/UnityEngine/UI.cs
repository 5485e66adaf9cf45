// Stand-in for Unity UI (UnityEngine.UI) and TextMeshPro (TMPro): labels, masks, fonts with
// fallbacks, and the mesh update that gives each fallback font its own sub-mesh.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.UI {
    /// <summary>
    /// Setting a label's text or font marks it changed. ForceMeshUpdate, called directly or from
    /// OnPreRenderCanvas while the label is marked, counts the font plus each distinct fallback
    /// that is the first in TMP_Settings to have a character the font lacks, and gives each such
    /// sub-mesh a fresh mesh.
    /// </summary>
    public class Graphic : MonoBehaviour {
        public Color color = Color.white;
        public CanvasRenderer canvasRenderer { get; } = new CanvasRenderer();
    }

    public sealed class Mask : MonoBehaviour {
        public bool showMaskGraphic = true;
    }
}

namespace TMPro {
    public sealed class TMP_FontAsset : UnityEngine.Object {
        readonly Func<char, bool> characters;
        public Material material;
        public TMP_FontAsset(string name, Func<char, bool> characters) {
            this.name = name;
            this.characters = characters;
            material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = name + " Material" };
        }
        public bool HasCharacter(char character) => characters(character);
    }

    public static class TMP_Settings {
        public static TMP_FontAsset defaultFontAsset = new TMP_FontAsset("LiberationSans SDF", c => c < 128);
        public static List<TMP_FontAsset> fallbackFontAssets = new List<TMP_FontAsset>();
    }

    public static class TMP_MaterialManager {
        public static Material GetFallbackMaterial(Material sourceMaterial, Material targetMaterial) =>
            new Material(sourceMaterial) { name = targetMaterial.name + " + " + sourceMaterial.name };
    }

    public sealed class TMP_TextInfo {
        public int materialCount;
    }

    public class TMP_Text : Graphic { }

    public sealed class TMP_SubMeshUI : Graphic { }

    public class TextMeshProUGUI : TMP_Text {
        string m_text = "";
        TMP_FontAsset m_fontAsset = TMP_Settings.defaultFontAsset;
        Material m_sharedMaterial;
        bool m_havePropertiesChanged = true;
        TMP_SubMeshUI[] m_subTextObjects = new TMP_SubMeshUI[8];
        public float fontSize = 36f, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing, enableWordWrapping = true;
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        public string text {
            get => m_text;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_text = value ?? ""; m_havePropertiesChanged = true; }
        }
        public TMP_FontAsset font {
            get => m_fontAsset;
            set { m_fontAsset = value; m_sharedMaterial = value.material; m_havePropertiesChanged = true; }
        }
        public Material fontSharedMaterial {
            get => m_sharedMaterial ?? m_fontAsset.material;
            set => m_sharedMaterial = value;
        }
        public void SetVerticesDirty() => m_havePropertiesChanged = true;
        /// <summary>
        /// Empty here, while TextMeshPro marks the material for rebuild.
        /// </summary>
        public void SetMaterialDirty() { }

        /// <summary>
        /// One material for the font, plus a sub-mesh k (from 1) for each fallback font that draws a
        /// character the font lacks; a sub-mesh no longer needed keeps drawing until it is cleared.
        /// </summary>
        public void ForceMeshUpdate() {
            m_havePropertiesChanged = false;
            var fonts = new List<TMP_FontAsset> { m_fontAsset };
            foreach (char c in m_text.Where(c => !char.IsWhiteSpace(c) && !m_fontAsset.HasCharacter(c))) {
                var fallback = TMP_Settings.fallbackFontAssets.FirstOrDefault(f => f.HasCharacter(c));
                if (fallback != null && !fonts.Contains(fallback)) fonts.Add(fallback);
            }
            textInfo.materialCount = fonts.Count;
            for (int k = 1; k < fonts.Count; k++) (m_subTextObjects[k] ??= new TMP_SubMeshUI()).canvasRenderer.SetMesh(new Mesh());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnPreRenderCanvas() {
            if (m_havePropertiesChanged) ForceMeshUpdate();
        }
    }
}
