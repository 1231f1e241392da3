// Stand-in for the Unity engine: textures, colours, vectors and the maths helpers that the parts
// call. Apply uploads the pixels set so far; GetPixels32 reads back what was uploaded.
using System;
using System.Numerics;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32,
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] m_Pixels;
        private Color32[] m_Uploaded;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_Pixels = new Color32[width * height];
            m_Uploaded = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != width * height)
            {
                throw new ArgumentException("colors must hold width * height pixels");
            }
            m_Pixels = (Color32[])colors.Clone();
        }

        /// <summary>
        /// makeNoLongerReadable is ignored; in Unity, passing true makes later pixel reads throw.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            m_Uploaded = (Color32[])m_Pixels.Clone();
        }

        /// <summary>
        /// Pixels set but not yet applied stay hidden, unlike Unity, where GetPixels32 already
        /// returns what SetPixels32 set.
        /// </summary>
        public Color32[] GetPixels32()
        {
            return (Color32[])m_Uploaded.Clone();
        }
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Vector2Int
    {
        public int x;
        public int y;
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);

        public static int Min(int a, int b) => Math.Min(a, b);

        public static int CeilToInt(float f) => (int)Math.Ceiling(f);

        // Math.Round rounds halves to even, as the engine does.
        public static int RoundToInt(float f) => (int)Math.Round(f);

        public static int NextPowerOfTwo(int value) => (int)BitOperations.RoundUpToPowerOf2((uint)value);
    }
}
