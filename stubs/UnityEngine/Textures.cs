/*
 * Stand-in for the Unity engine's textures, materials and graphics calls. A texture holds no
 * pixels: it keeps its size, format and mips, and its memory is worked out from them (a 2D
 * texture with mips skips the levels under QualitySettings.globalTextureMipmapLimit). The
 * constructors are kept out of line so that a Harmony prefix on them always runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None, R8_UNorm, R8G8B8_SRGB, R8G8B8A8_SRGB, R8G8B8A8_UNorm, R16_UNorm, R16G16B16A16_SFloat,
        R32_SFloat, R32G32B32A32_SFloat, RGBA_DXT1_SRGB, RGBA_DXT5_SRGB, RGB_BC6H_UFloat, RGBA_BC7_SRGB, D32_SFloat
    }

    [Flags]
    public enum TextureCreationFlags { None = 0, MipChain = 1 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8, RGB24, RGBA32, ARGB32, R16, DXT1, DXT5, RGBAHalf, RGBAFloat, BC6H, BC7 }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, RFloat, DefaultHDR }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public int mipmapCount { get; internal set; } = 1;
        public GraphicsFormat graphicsFormat { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public bool isReadable { get; internal set; } = true;
        // Faces, slices or depth: the 2D images a mip level holds.
        internal int layers = 1;

        internal void Init(int w, int h, int layerCount, GraphicsFormat format, bool mipChain)
        {
            width = w; height = h; layers = layerCount; graphicsFormat = format;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(w, h), 2)) : 1;
        }

        internal static GraphicsFormat From(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.Alpha8: return GraphicsFormat.R8_UNorm;
                case TextureFormat.RGB24: return GraphicsFormat.R8G8B8_SRGB;
                case TextureFormat.R16: return GraphicsFormat.R16_UNorm;
                case TextureFormat.DXT1: return GraphicsFormat.RGBA_DXT1_SRGB;
                case TextureFormat.DXT5: return GraphicsFormat.RGBA_DXT5_SRGB;
                case TextureFormat.RGBAHalf: return GraphicsFormat.R16G16B16A16_SFloat;
                case TextureFormat.RGBAFloat: return GraphicsFormat.R32G32B32A32_SFloat;
                case TextureFormat.BC6H: return GraphicsFormat.RGB_BC6H_UFloat;
                case TextureFormat.BC7: return GraphicsFormat.RGBA_BC7_SRGB;
                default: return GraphicsFormat.R8G8B8A8_SRGB;
            }
        }

        static double TexelBytes(GraphicsFormat f)
        {
            switch (f)
            {
                case GraphicsFormat.R8_UNorm: return 1;
                case GraphicsFormat.R8G8B8_SRGB: return 3;
                case GraphicsFormat.R16_UNorm: return 2;
                case GraphicsFormat.R16G16B16A16_SFloat: return 8;
                case GraphicsFormat.R32G32B32A32_SFloat: return 16;
                case GraphicsFormat.RGBA_DXT1_SRGB: return 0.5;
                case GraphicsFormat.RGBA_DXT5_SRGB:
                case GraphicsFormat.RGB_BC6H_UFloat:
                case GraphicsFormat.RGBA_BC7_SRGB: return 1;
                default: return 4;
            }
        }

        // The mip levels that are in memory, each level a quarter of the one above.
        internal override long NativeBytes
        {
            get
            {
                int first = this is Texture2D ? Math.Min(Math.Max(QualitySettings.globalTextureMipmapLimit, 0), mipmapCount - 1) : 0;
                double sum = 0;
                for (int level = first; level < mipmapCount; level++)
                    sum += Math.Max(1, width >> level) * (double)Math.Max(1, height >> level) * layers * TexelBytes(graphicsFormat);
                return (long)sum;
            }
        }

        public static ulong currentTextureMemory { get { return (ulong)Object.live.OfType<Texture>().Sum(t => t.NativeBytes); } }
        /// <summary>
        /// Always equal to currentTextureMemory in this stub; in Unity, desiredTextureMemory is
        /// what textures would take at the mip levels streaming wants, so it can differ.
        /// </summary>
        public static ulong desiredTextureMemory { get { return currentTextureMemory; } }
    }

    public sealed class Texture2D : Texture
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Init(width, height, 1, From(textureFormat), mipChain);
        }

        public TextureFormat format { get; }
    }

    public sealed class Texture3D : Texture
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            this.depth = depth;
            Init(width, height, depth, From(textureFormat), mipChain);
        }

        public TextureFormat format { get; }
        public int depth { get; }

        /// <summary>
        /// Only readability and the array length are checked and no colours are kept, whereas Unity
        /// stores the pixels for Apply to upload.
        /// </summary>
        public void SetPixels(Color[] colors)
        {
            if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable");
            if (colors.Length != width * height * depth) throw new ArgumentException("SetPixels: " + colors.Length + " colours for " + width + "x" + height + "x" + depth);
        }

        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored, so only the readable flag changes;
        /// Unity sends the pixels to the GPU and can rebuild the mips.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable");
            isReadable = !makeNoLongerReadable;
        }
    }

    public sealed class Texture2DArray : Texture
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            this.depth = depth;
            Init(width, height, depth, From(textureFormat), mipChain);
        }

        public int depth { get; }
    }

    public sealed class Cubemap : Texture
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Init(width, width, 6, From(textureFormat), mipChain);
        }

        // format is the TextureFormat that makes this graphics format, or RGBA32 where none does.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Cubemap(int width, GraphicsFormat format, TextureCreationFlags flags)
        {
            this.format = ((TextureFormat[])Enum.GetValues(typeof(TextureFormat))).Where(f => From(f) == format)
                .DefaultIfEmpty(TextureFormat.RGBA32).First();
            Init(width, width, 6, format, (flags & TextureCreationFlags.MipChain) != 0);
        }

        public TextureFormat format { get; }
    }

    public sealed class CubemapArray : Texture
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CubemapArray(int faceSize, int cubemapCount, TextureFormat textureFormat, bool mipChain)
        {
            this.cubemapCount = cubemapCount;
            Init(faceSize, faceSize, 6 * cubemapCount, From(textureFormat), mipChain);
        }

        public int cubemapCount { get; }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits) : this()
        {
            this.width = width; this.height = height; graphicsFormat = colorFormat; this.depthBufferBits = depthBufferBits; volumeDepth = 1;
        }

        public int width { get; set; }
        public int height { get; set; }
        public int volumeDepth { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public int depthBufferBits { get; set; }
        public bool useMipMap { get; set; }
    }

    public sealed class RenderTexture : Texture
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(new RenderTextureDescriptor(width, height, From(format), depth)) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public RenderTexture(RenderTextureDescriptor desc)
        {
            depth = desc.depthBufferBits;
            volumeDepth = Math.Max(1, desc.volumeDepth);
            Init(desc.width, desc.height, volumeDepth, desc.graphicsFormat, desc.useMipMap);
        }

        public int depth { get; }
        public int volumeDepth { get; }

        static GraphicsFormat From(RenderTextureFormat f)
        {
            switch (f)
            {
                case RenderTextureFormat.ARGBHalf:
                case RenderTextureFormat.DefaultHDR: return GraphicsFormat.R16G16B16A16_SFloat;
                case RenderTextureFormat.RFloat: return GraphicsFormat.R32_SFloat;
                case RenderTextureFormat.Depth: return GraphicsFormat.D32_SFloat;
                default: return GraphicsFormat.R8G8B8A8_UNorm;
            }
        }

        /// <summary>
        /// Always builds a new texture; Unity hands back a pooled temporary with a matching
        /// description when one is free.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer " + width + "x" + height };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) { return new RenderTexture(desc) { name = "TempBuffer " + desc.width + "x" + desc.height }; }

        /// <summary>
        /// Destroys at once; Unity returns the texture to its pool and frees it only after it has
        /// stayed unused for some frames.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { Destroy(temp); }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Gives a new Shader for any name; Unity's Shader.Find gives null when no shader has that
        /// name.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material(Shader shader) { this.shader = shader; name = shader.name; }

        public Shader shader { get; }
        /// <summary>
        /// Lists only names given to SetTexture; Unity lists every texture property the shader
        /// declares, set or not.
        /// </summary>
        public string[] GetTexturePropertyNames() { return textures.Keys.ToArray(); }
        public Texture GetTexture(string name) { Texture t; return textures.TryGetValue(name, out t) ? t : null; }
        public void SetTexture(string name, Texture value) { textures[name] = value; }
    }

    public static class Graphics
    {
        // Copies one face or slice of one mip level; both must be the same size and format.
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (srcMip >= src.mipmapCount || dstMip >= dst.mipmapCount || srcElement >= src.layers || dstElement >= dst.layers)
                throw new ArgumentException("Graphics.CopyTexture: mip or element out of range");
            if (Math.Max(1, src.width >> srcMip) != Math.Max(1, dst.width >> dstMip) || Math.Max(1, src.height >> srcMip) != Math.Max(1, dst.height >> dstMip))
                throw new ArgumentException("Graphics.CopyTexture: region sizes differ");
            if (src.graphicsFormat != dst.graphicsFormat)
                throw new ArgumentException("Graphics.CopyTexture: formats differ (" + src.graphicsFormat + ", " + dst.graphicsFormat + ")");
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
