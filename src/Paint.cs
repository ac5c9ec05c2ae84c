/*
 * Makes CPU-readable copies of textures by blitting each one into a temporary sRGB render texture
 * and reading the pixels back. Goldify repaints the light, near-grey pixels, and Average computes
 * a mean colour. Both keep a dictionary keyed by the source texture, put the previously active
 * render target back and release the temporary in finally.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace HoleBuffs
{
    internal static class Paint
    {
        // Repaints a texture's light, near-grey pixels gold, keeping each pixel's shade.
        // Results are cached per texture, failures too.
        public static Texture2D Goldify(Texture tex, Color gold)
        {
            if (tex == null) return null;
            if (goldCache.TryGetValue(tex, out var cached) && cached != null) return cached;
            RenderTexture tmp = null, prev = RenderTexture.active;
            Texture2D tex2d = null;
            try
            {
                // Each side is clamped to 16..1024, so a 4096x2048 texture is read back at
                // 1024x1024 and Blit scales it to fit.
                int w = Mathf.Clamp(tex.width, 16, 1024), h = Mathf.Clamp(tex.height, 16, 1024);
                tmp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(tex, tmp);
                // ReadPixels reads from the active render texture, so tmp must be made active
                // before it runs.
                RenderTexture.active = tmp;
                tex2d = new Texture2D(w, h, TextureFormat.ARGB32, true);
                tex2d.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                var px = tex2d.GetPixels32();
                int changed = 0;
                for (int i = 0; i < px.Length; i++)
                {
                    var c = px[i];
                    int mx = Math.Max(c.r, Math.Max(c.g, c.b)), mn = Math.Min(c.r, Math.Min(c.g, c.b));
                    // Example: pixel (200,190,180) has mn 180 ≥ 165 and spread 20 ≤ 28, so it is
                    // repainted. With v = 200/255, the gold (1, 0.76, 0.22) becomes (200, 152,
                    // 44).
                    if (mn >= 165 && mx - mn <= 28)
                    {
                        float v = mx / 255f;  // the pixel's own brightness: keeps frame shading
                        px[i] = new Color32((byte)(gold.r * v * 255), (byte)(gold.g * v * 255), (byte)(gold.b * v * 255), c.a);
                        changed++;
                    }
                }
                tex2d.SetPixels32(px);
                // The texture was created with mipmaps, so Apply(true) rebuilds them from the
                // edited pixels before uploading.
                tex2d.Apply(true);
                tex2d.wrapMode = tex.wrapMode;
                tex2d.filterMode = tex.filterMode;
                // Integer percentage. Max(1, …) keeps an empty pixel array from dividing by zero.
                Plugin.Log.LogInfo($"[HoleBuffs] Golden Lowrider: " + $"{changed * 100 / Math.Max(1, px.Length)}% of '{tex.name}' turned gold.");
                // A null result tells SetGold to leave that material's texture alone.
                if (changed == 0) { UnityEngine.Object.Destroy(tex2d); tex2d = null; }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HoleBuffs] Couldn't paint a texture gold: " + e.Message);
                tex2d = null;
            }
            finally { RenderTexture.active = prev; if (tmp != null) RenderTexture.ReleaseTemporary(tmp); }
            goldCache[tex] = tex2d;  // failures cache too — no per-frame readback retries
            return tex2d;
        }
        private static readonly Dictionary<Texture, Texture2D> goldCache = new();

        private static readonly Dictionary<Texture, Color> cache = new();

        /// <summary>Rough average colour of a texture: one bilinear downsample to 16x16.</summary>
        public static Color Average(Texture tex)
        {
            if (tex == null) return Color.white;
            if (cache.TryGetValue(tex, out var c)) return c;
            c = Color.white;
            RenderTexture tmp = null, prev = RenderTexture.active;
            try
            {
                tmp = RenderTexture.GetTemporary(16, 16, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(tex, tmp);
                RenderTexture.active = tmp;
                var t2d = new Texture2D(16, 16, TextureFormat.ARGB32, false);
                t2d.ReadPixels(new Rect(0, 0, 16, 16), 0, 0); t2d.Apply();
                float r = 0, g = 0, b = 0;
                foreach (var px in t2d.GetPixels()) { r += px.r; g += px.g; b += px.b; }
                // A 16x16 readback has 256 pixels, so each channel sum divided by 256 gives the
                // mean.
                c = new Color(r / 256f, g / 256f, b / 256f, 1f);
                UnityEngine.Object.Destroy(t2d);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[HoleBuffs] Couldn't sample a texture's color: " + e.Message); }
            finally { RenderTexture.active = prev; if (tmp != null) RenderTexture.ReleaseTemporary(tmp); }
            // On failure c is still white, and white is what gets cached and returned.
            cache[tex] = c;
            return c;
        }
    }
}
