/*
 * Copies a RenderTexture's pixels into a new Texture2D.
 */
using UnityEngine;

namespace XR.Utility
{
    internal static class RenderTextureExtensions
    {
        public static Texture2D ToTexture2D(this RenderTexture rTex)
        {
            // RGB24 drops alpha. A new texture is made on every call and belongs to the caller.
            Texture2D tex = new Texture2D(rTex.width, rTex.height, TextureFormat.RGB24, false);
            // ReadPixels reads from the active render target, so rTex is made active only for the
            // read and the previous target is restored afterwards.
            RenderTexture curRT = RenderTexture.active;
            RenderTexture.active = rTex;
            tex.ReadPixels(new Rect(0, 0, rTex.width, rTex.height), 0, 0);
            tex.Apply();
            RenderTexture.active = curRT;
            return tex;
        }
    }
}
