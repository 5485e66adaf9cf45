// Stand-in for the pixel text of the CodyGunCards and LetItRide game modes (one source builds both
// assemblies): the game's own ASCII pixel font, a label that draws a foreground and a background
// sprite per character, and the mode HUD's parts.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

#if LETITRIDE
namespace LetItRide {
#else
namespace CodyGunCards.Modes {
#endif
    public class PixelText {
        readonly Transform parent;
        readonly int sortingOrder;
        public string _text;
        public readonly List<SpriteRenderer> _fg = new List<SpriteRenderer>(), _bg = new List<SpriteRenderer>();

        public PixelText(Transform parent, int sortingOrder) { this.parent = parent; this.sortingOrder = sortingOrder; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Set(string text, Color color, Vector2 position, float pixel, float alpha) {
            _text = text;
            Rebuild();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Rebuild() {
            foreach (var glyph in _fg) Object.Destroy(glyph.gameObject);
            foreach (var glyph in _bg) Object.Destroy(glyph.gameObject);
            _fg.Clear();
            _bg.Clear();
            foreach (char c in _text)
                if (!char.IsWhiteSpace(c) && PixelFont.Has(c)) {
                    _bg.Add(Glyph(c, sortingOrder));
                    _fg.Add(Glyph(c, sortingOrder + 1));
                }
        }

        SpriteRenderer Glyph(char c, int order) {
            var glyph = new GameObject("Glyph " + c);
            glyph.transform.SetParent(parent);
            var renderer = glyph.AddComponent<SpriteRenderer>();
            renderer.sprite = PixelFont.Glyph(c);
            renderer.sortingOrder = order;
            return renderer;
        }
    }

    public static class PixelFont {
        static readonly Texture2D Sheet = new Texture2D(8 * 94, 8);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Has(char c) => c > ' ' && c < 127;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Sprite Glyph(char c) => Has(c) ? Sprite.Create(Sheet, new Rect((c - 33) * 8, 0, 8, 8), new Vector2(0, 1), 8f) : null;
    }

#if !LETITRIDE
    public static class ModeHud {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SpriteRenderer Part(Transform parent, string name) {
            var part = new GameObject(name);
            part.transform.SetParent(parent);
            return part.AddComponent<SpriteRenderer>();
        }
    }
#endif
}
