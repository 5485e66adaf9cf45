// Stand-in for Unity's rendering types (UnityEngine). It draws nothing: a camera renders no pixels,
// and an image read back is black. PNG data is read for its size and written for real.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine {
    /// <summary>
    /// Value types and rendering objects here mostly store what they are given. Shaders come from a
    /// fixed list of five names and are cached per name. The PNG writer deflates RGBA rows starting
    /// from the last pixel row, then wraps them in IHDR, IDAT and IEND chunks, each with a CRC-32.
    /// </summary>
    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
    }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Color32 {
        public byte r, g, b, a;
    }

    public enum TextureFormat { RGBA32, RGB24 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum CameraClearFlags { SolidColor }

    public sealed class Shader : Object {
        static readonly string[] Names = { "TextMeshPro/Distance Field", "TextMeshPro/Distance Field Overlay", "GUI/Text Shader", "Unlit/Color", "Sprites/Default" };
        static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        internal string[] properties;
        public static Shader Find(string name) {
            if (!Loaded.TryGetValue(name, out var shader) && Names.Contains(name))
                Loaded[name] = shader = new Shader {
                    name = name,
                    properties = name.StartsWith("TextMeshPro/") ? new[] { "_ZTestMode", "_StencilComp", "_ColorMask" } : new string[0]
                };
            return shader;
        }
    }

    public class Material : Object {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public Shader shader;
        public int renderQueue;
        public Color color = Color.white;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            color = source.color;
            floats = new Dictionary<string, float>(source.floats);
        }
        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetFloat(string name, float value) => floats[name] = value;
    }

    public sealed class Mesh : Object { }

    public sealed class CanvasRenderer {
        internal Mesh mesh;
        public void SetMesh(Mesh mesh) => this.mesh = mesh;
    }

    public class Texture : Object {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture {
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true) {
            this.width = width;
            this.height = height;
        }
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void Apply() { }
        /// <summary>
        /// Every pixel comes back as all-zero bytes, so alpha is 0 as well; in Unity this returns
        /// the texture's stored pixels.
        /// </summary>
        public Color32[] GetPixels32() => new Color32[width * height];
    }

    public sealed class RenderTexture : Texture {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public void Release() { }
    }

    public sealed class Sprite : Object {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect };
    }

    public class Renderer : Component {
        public Material sharedMaterial;
    }

    public sealed class SpriteRenderer : Renderer {
        public Sprite sprite;
        public Color color = Color.white;
        public int sortingOrder;
    }

    public sealed class Camera : Behaviour {
        public bool orthographic;
        public float orthographicSize, aspect;
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public int cullingMask;
        public RenderTexture targetTexture;
        public void Render() { }
    }

    public static class ImageConversion {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>True for PNG data, whose size the texture takes from the header.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data) {
            // Only the PNG signature and the IHDR size fields are read, so pixels are never
            // decoded and JPEG data returns false, whereas Unity decodes PNG or JPEG into the
            // texture.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(Signature)) return false;
            texture.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            texture.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D texture) {
            var pixels = texture.GetPixels32();
            var image = new MemoryStream();
            using (var deflate = new ZLibStream(image, CompressionLevel.Fastest, true))
                for (int y = texture.height - 1; y >= 0; y--) {
                    deflate.WriteByte(0);
                    for (int x = 0; x < texture.width; x++) {
                        var p = pixels[y * texture.width + x];
                        deflate.Write(new[] { p.r, p.g, p.b, p.a });
                    }
                }
            var png = new MemoryStream();
            png.Write(Signature);
            Chunk(png, "IHDR", BigEndian(texture.width).Concat(BigEndian(texture.height)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
            Chunk(png, "IDAT", image.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static byte[] BigEndian(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };

        static void Chunk(Stream png, string type, byte[] data) {
            byte[] body = type.Select(c => (byte)c).Concat(data).ToArray();
            uint crc = ~0u;
            foreach (byte b in body) {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
            }
            png.Write(BigEndian(data.Length));
            png.Write(body);
            png.Write(BigEndian((int)~crc));
        }
    }
}

namespace UnityEngine.Rendering {
    public enum CompareFunction { Always = 8 }
    public enum ColorWriteMask { All = 15 }
    public enum RenderQueue { Overlay = 4000 }
}
