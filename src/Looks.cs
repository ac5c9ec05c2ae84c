/*
 * Builds one plain, non-shiny material per colour and caches it for renderers to share. The shader
 * is found once with fallbacks, Matte creates the material and turns off emission, specular and
 * reflections, and Apply assigns it as a shared material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HoleBuffs;

// Shared matte materials, one per colour.
public static class Looks
{
    static Shader lit;

    public static Shader Lit
    {
        get
        {
            // Tries URP Lit, then URP Simple Lit, then the built-in Standard shader. If none is
            // found, Matte returns null.
            if (lit == null)
                lit = Shader.Find("Universal Render Pipeline/Lit")
                      ?? Shader.Find("Universal Render Pipeline/Simple Lit")
                      ?? Shader.Find("Standard");
            return lit;
        }
    }

    static readonly Dictionary<Color, Material> cache = new Dictionary<Color, Material>();

    public static Material Matte(Color c)
    {
        // The null check catches a cached material that Unity has since destroyed, so it gets
        // rebuilt.
        if (cache.TryGetValue(c, out var mat) && mat != null) return mat;
        if (Lit == null) return null;

        mat = new Material(Lit) { name = "HoleBuffs matte" };
        mat.color = c;
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
        MakeMatte(mat);
        cache[c] = mat;
        return mat;
    }

    public static void Apply(Renderer r, Color c)
    {
        if (r == null) return;
        var mat = Matte(c);
        // Since the material is shared, any later change to it shows on every renderer given that
        // colour.
        if (mat != null) r.sharedMaterial = mat;
    }

    // No shine, no glow, no reflections.
    public static void MakeMatte(Material mat)
    {
        if (mat == null) return;
        if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
        mat.DisableKeyword("_EMISSION");
        mat.DisableKeyword("_SPECULARHIGHLIGHTS_ON");
        mat.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
        mat.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
        foreach (var prop in new[] { "_Smoothness", "_Glossiness", "_Metallic", "_SpecularHighlights", "_EnvironmentReflections" })
            if (mat.HasProperty(prop)) mat.SetFloat(prop, 0f);
    }
}
