// Stand-in for Unity's textures, sprites, materials and shaders (Texture2D holds RGBA pixels, row 0 at the
// bottom; ReadPixels reads RenderTexture.active or the host's Screen.Pixels); only what Cartografo calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        internal int w, h;
        internal Color32[] px;
        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Dimensionar(int largura, int altura)
        {
            w = largura;
            h = altura;
            px = new Color32[largura * altura];
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { Dimensionar(width, height); }
        /// <summary>
        /// textureFormat and mipChain are ignored here: every texture stores Color32 pixels without
        /// mipmaps, whatever format was asked for.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }

        public Color32[] GetPixels32() => (Color32[])px.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, px, px.Length);
        /// <summary>
        /// Coordinates outside the texture are dropped here; Unity clamps or repeats them according
        /// to wrapMode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = color; }
        /// <summary>
        /// Does nothing in this stub, where pixels are read and written directly; in Unity this is
        /// the step that uploads the changes.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Copies the source rectangle of RenderTexture.active (or of the screen when none is active) to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture rt = RenderTexture.active;
            Color32[] origem = rt != null ? rt.px : Screen.Pixels;
            int ow = rt != null ? rt.width : Screen.width, oh = rt != null ? rt.height : Screen.height;
            int x0 = (int)source.x, y0 = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = x0 + x, sy = y0 + y, dx = destX + x, dy = destY + y;
                    if (sx >= 0 && sy >= 0 && sx < ow && sy < oh && dx >= 0 && dy >= 0 && dx < w && dy < h)
                    {
                        px[dy * w + dx] = origem[sy * ow + sx];
                    }
                }
            }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) { Dimensionar(width, height); }

        /// <summary>
        /// Always allocates a new texture and ignores format and readWrite, while Unity reuses
        /// textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) =>
            new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        // Copies source into dest (the screen when dest is null), scaled with nearest sampling.
        public static void Blit(Texture source, RenderTexture dest)
        {
            Color32[] destino = dest != null ? dest.px : Screen.Pixels;
            int dw = dest != null ? dest.width : Screen.width, dh = dest != null ? dest.height : Screen.height;
            for (int y = 0; y < dh; y++)
            {
                for (int x = 0; x < dw; x++)
                {
                    destino[y * dw + x] = source.px[(y * source.height / dh) * source.width + x * source.width / dw];
                }
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }   // in pixels, as in Unity
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }

        /// <summary>
        /// Always returns a new shader with that name; Unity returns null when no shader of that
        /// name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> props;
        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
            props = new Dictionary<int, object>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            props = new Dictionary<int, object>(source.props);
        }


        public void SetFloat(int nameID, float value) => props[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => props.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetVector(int nameID, Vector4 value) => props[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int nameID) => props.TryGetValue(nameID, out object v) && v is Vector4 f ? f : default;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => props[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => props.TryGetValue(nameID, out object v) ? v as Texture : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
    }
}
