// Stand-in for Unity's graphics types (UnityEngine): textures (PNG/JPG through StbImageSharp and
// StbImageWriteSharp), materials, shaders, renderers, cameras, and GPU buffers that keep their
// data. There is no GPU here: compute shaders compute nothing and draw calls draw nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum MeshTopology { Points = 5 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    /// <summary>Pixels are held as RGBA bytes, row 0 at the bottom, as Unity does.</summary>
    public class Texture2D : Texture
    {
        Color32[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        {
            this.width = width; this.height = height;
            pixels = new Color32[width * height];
        }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4); var p = white.pixels; for (int i = 0; i < p.Length; i++) p[i] = new Color32(255, 255, 255, 255); }
                return white;
            }
        }

        public bool LoadImage(byte[] data)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            width = img.Width; height = img.Height;
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int s = ((height - 1 - y) * width + x) * 4;
                    pixels[y * width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            return true;
        }

        byte[] TopDownBytes()
        {
            var b = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var c = pixels[(height - 1 - y) * width + x]; int d = (y * width + x) * 4;
                    b[d] = c.r; b[d + 1] = c.g; b[d + 2] = c.b; b[d + 3] = c.a;
                }
            return b;
        }

        public byte[] EncodeToPNG()
        {
            using (var ms = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(TopDownBytes(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }

        public byte[] EncodeToJPG(int quality = 75)
        {
            using (var ms = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WriteJpg(TopDownBytes(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, quality);
                return ms.ToArray();
            }
        }

        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length < width * height * 4) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }

        /// <summary>
        /// Does nothing in this stub, because pixel reads and writes already act on the pixel
        /// array; in Unity, Apply uploads changed pixels to the GPU.
        /// </summary>
        public void Apply() { }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public Color[] GetPixels() => GetPixels(0, 0, width, height);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = pixels[(y + j) * width + x + i];
            return r;
        }
        public void SetPixels(Color[] colors) { for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i]; }
        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge here, while Unity clamps or
        /// repeats them according to the texture's wrap mode, which this stub does not have.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// Samples through GetPixel, so the four neighbours of an edge texel are always clamped
        /// here, where Unity follows the wrap mode.
        /// </summary>
        public Color GetPixelBilinear(float u, float v)
        {
            float px = u * width - 0.5f, py = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(px), y0 = Mathf.FloorToInt(py);
            float fx = px - x0, fy = py - y0;
            return Color.Lerp(Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx), Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx), fy);
        }
    }

    public class RenderTexture : Texture
    {
        public bool Create() => true;
        public void Release() { }
    }

    public class Sprite : Object { }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new Shader with the given name, while Unity returns null for a name it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; color = source.color; name = source.name; values = new Dictionary<string, object>(source.values); }
        public void SetFloat(string n, float v) => values[n] = v;
        public float GetFloat(string n) => values.TryGetValue(n, out var v) ? (float)v : 0f;
        public void SetBuffer(string n, ComputeBuffer b) => values[n] = b;
    }

    public class MaterialPropertyBlock { }

    public enum ComputeBufferType { Default = 0, Append = 2, IndirectArguments = 256 }

    public class ComputeBuffer : IDisposable
    {
        byte[] data;
        uint counter;
        public int count { get; }
        public ComputeBuffer(int count, int stride, ComputeBufferType type = ComputeBufferType.Default)
        {
            this.count = count; data = new byte[count * stride];
        }
        public void SetData(Array source)
        {
            var h = GCHandle.Alloc(source, GCHandleType.Pinned);
            try { Marshal.Copy(h.AddrOfPinnedObject(), data, 0, Math.Min(data.Length, source.Length * Marshal.SizeOf(source.GetType().GetElementType()))); }
            finally { h.Free(); }
        }
        public void SetData<T>(List<T> source) where T : struct => SetData(source.ToArray());
        public void GetData(Array target)
        {
            var h = GCHandle.Alloc(target, GCHandleType.Pinned);
            try { Marshal.Copy(data, 0, h.AddrOfPinnedObject(), Math.Min(data.Length, target.Length * Marshal.SizeOf(target.GetType().GetElementType()))); }
            finally { h.Free(); }
        }
        public void SetCounterValue(uint value) => counter = value;
        public static void CopyCount(ComputeBuffer src, ComputeBuffer dst, int dstOffsetBytes) => BitConverter.GetBytes(src.counter).CopyTo(dst.data, dstOffsetBytes);
        public void Release() => data = null;
        public void Dispose() => Release();
    }

    public class ComputeShader : Object
    {
        public readonly List<string> kernels = new List<string> { "CSMain" };
        public int FindKernel(string n) { int i = kernels.IndexOf(n); if (i < 0) throw new ArgumentException("Kernel not found: " + n); return i; }
        public void SetBuffer(int kernel, string n, ComputeBuffer b) { }
        public void SetInt(string n, int v) { }
        public void SetFloat(string n, float v) { }
        public void SetVector(string n, Vector4 v) { }
        public void Dispatch(int kernel, int x, int y, int z) { }
    }

    public static class Graphics
    {
        public static void DrawProcedural(Material material, Bounds bounds, MeshTopology topology, int vertexCount, int instanceCount = 1,
            Camera camera = null, MaterialPropertyBlock properties = null, Rendering.ShadowCastingMode castShadows = Rendering.ShadowCastingMode.On,
            bool receiveShadows = true, int layer = 0) { }
    }

    public class Renderer : Component
    {
        Material _material;
        /// <summary>
        /// The copy is made when a material is assigned, and each read returns that same copy, so
        /// later changes to the assigned Material never reach this renderer; Unity instead makes
        /// its per-renderer copy when material is first read.
        /// </summary>
        public Material material { get => _material; set => _material = value == null ? null : new Material(value); }
    }
    public class MeshRenderer : Renderer { }
    public class Collider : Component { }

    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];
        public float widthMultiplier = 1, startWidth = 1, endWidth = 1;
        public Color startColor = Color.white, endColor = Color.white;
        public bool useWorldSpace = true;
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int i, Vector3 p) => positions[i] = p;
        public Vector3 GetPosition(int i) => positions[i];
        public void SetPositions(Vector3[] p) => Array.Copy(p, positions, Math.Min(p.Length, positions.Length));
    }

    public class Camera : Component
    {
        public float fieldOfView = 60f;
        float? _aspect;
        public float aspect { get => _aspect ?? (float)Screen.width / Screen.height; set => _aspect = value; }
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public static Camera main
        {
            get
            {
                foreach (var g in GameObject.FindGameObjectsWithTag("MainCamera")) { var c = g.GetComponent<Camera>(); if (c != null) return c; }
                return null;
            }
        }

        float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>
        /// The ray starts at the camera position here, while Unity starts it on the camera's near
        /// clip plane.
        /// </summary>
        public Ray ViewportPointToRay(Vector3 v)
        {
            var dir = new Vector3((2 * v.x - 1) * TanHalf * aspect, (2 * v.y - 1) * TanHalf, 1f);
            return new Ray(transform.position, transform.rotation * dir);
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float sx = (l.x / (l.z * TanHalf * aspect) * 0.5f + 0.5f) * pixelWidth;
            float sy = (l.y / (l.z * TanHalf) * 0.5f + 0.5f) * pixelHeight;
            return new Vector3(sx, sy, l.z);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { On = 1 }
}
