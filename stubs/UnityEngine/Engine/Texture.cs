// Stand-in for the Unity engine (Texture, Texture2D, Sprite, Material): plain data holders, no rendering.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }

    public class Texture : Object
    {
        internal int m_width;
        internal int m_height;

        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;

        public int width
        {
            get { return m_width; }
        }

        public int height
        {
            get { return m_height; }
        }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] m_pixels;

        public TextureFormat format;

        /// <summary>
        /// mipChain is ignored in this stub, unlike Unity, where true adds mipmap levels to the
        /// texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }

        internal void Resize(int width, int height)
        {
            m_width = width;
            m_height = height;
            m_pixels = new Color32[Math.Max(0, width * height)];
        }

        public void SetPixels32(Color32[] colors)
        {
            Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
        }

        /// <summary>Nothing to upload: there is no renderer.</summary>
        public void Apply()
        {
        }

        /// <summary>
        /// Both flags are ignored here; in Unity, makeNoLongerReadable set to true drops the CPU
        /// copy of the pixels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public float pixelsPerUnit = 100f;
        public Vector4 border;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f, 0u, SpriteMeshType.Tight, Vector4.zero);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        }

        /// <summary>
        /// extrude and meshType are ignored in this stub, unlike Unity, where they shape the
        /// sprite's generated mesh.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = pivot,
                pixelsPerUnit = pixelsPerUnit,
                border = border
            };
        }
    }

    public class Material : Object
    {
    }
}
