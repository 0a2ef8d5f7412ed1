// Stand-in for the Unity engine (ImageConversion): plain. No rendering, so pixels are not decoded: LoadImage
// takes the size from a PNG header and sizes the texture to it.
using System;

namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] s_pngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length < 24)
            {
                return false;
            }
            for (int i = 0; i < s_pngSignature.Length; i++)
            {
                if (data[i] != s_pngSignature[i])
                {
                    return false;
                }
            }
            // The IHDR chunk follows the signature: length (4), "IHDR" (4), width (4, big-endian), height (4).
            int width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            tex.Resize(width, height);
            return true;
        }
    }

    public sealed class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }
}
