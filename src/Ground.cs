/*
 * Generates a circular desert floor as one mesh under a given transform, textured with
 * procedurally painted sand. Build lays out rings of vertices around a center vertex, lifts the
 * outer rings into an uneven rim, stitches them into triangles and passes the lists to Shapes. Mat
 * and Sand build their asset on first call and cache it, so later builds reuse it.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace CopperMesaMod;

// Arid plateau terrain. A large radial disc that is flat out to 660 units and
// then rises into a ring of low, uneven mesas that closes at 1600, framing the
// playable desert.
static class Ground
{
    // Flat play area out to Flat, then the ring rises gently up to Radius.
    const float Radius = 1600f;
    const float Flat = 660f;
    const float TargetRise = 34f;

    // Procedural sand texture: warm base with darker sandstone washes, fine
    // dither and a few flint specks. Generated once and shared.
    static Texture2D _sand;


    static Material _mat;

    public static void Reset()
    {
    }

    public static void Build(Transform root)
    {
        const int Segs = 160;
        // Maps ring ri (1-based, since vertex 0 is the center) and step a to a vertex index,
        // wrapping a so Idx(1,160) returns 1 and closes the seam.
        int Idx(int r, int a) { return 1 + (r - 1) * Segs + ((a % Segs) + Segs) % Segs; }


        // Radii: dense near the center, then coarser bands out to the edge.
        var radii = new System.Collections.Generic.List<float>();
        {
            float r = 0f;
            while (r < Radius)
            {
                radii.Add(r);
                // Ring radii run 0,12,...,300,330,...,720,780,...,1560, and Radius is appended
                // after the loop to close the edge.
                r += r < 300f ? 12f : (r < 700f ? 30f : 60f);
            }
            radii.Add(Radius);
        }
        var vs = new System.Collections.Generic.List<Vector3>();
        var us = new System.Collections.Generic.List<Vector2>();
        var tris = new System.Collections.Generic.List<int>();
        vs.Add(new Vector3(0, 0f, 0)); // center cap
        us.Add(Vector2.zero);

        // Skips radius 0, which would collapse a ring onto the center vertex.
        for (int ri = 1; ri < radii.Count; ri++)
        {
            float r = radii[ri];
            for (int a = 0; a < Segs; a++)
            {
                float ang = a / (float)Segs * Mathf.PI * 2;
                float x = Mathf.Cos(ang) * r, z = Mathf.Sin(ang) * r;
                float h = 0f;
                if (r > Flat)
                {
                    // f goes from 0 at Flat to 1 at Radius; with the five-lobe factor of 0.7 to
                    // 1.0 and a three-unit ripple, the rim ends roughly 20.8 to 37 units high.
                    float f = Mathf.Clamp01((r - Flat) / (Radius - Flat));
                    h = TargetRise * f * f * (0.7f + 0.3f * Mathf.Sin(ang * 5f + 1.3f));
                    h += 3f * f * Mathf.Sin(ang * 13f + r * 0.01f);
                }
                vs.Add(new Vector3(x, h, z));
                // UVs follow world X/Z divided by 9, so the texture repeats every 9 units whatever
                // the ring spacing.
                us.Add(new Vector2(x / 9f, z / 9f));
            }
        }
        for (int k = 0; k < Segs; k++)
        {
            // Cap and band triangles share one winding order, so all faces point the same way.
            tris.Add(0); tris.Add(Idx(1, k + 1)); tris.Add(Idx(1, k));
        }
        for (int ri = 1; ri < radii.Count - 1; ri++)
        {
            for (int a = 0; a < Segs; a++)
            {
                int p = Idx(ri, a), q = Idx(ri, a + 1), p2 = Idx(ri + 1, a), q2 = Idx(ri + 1, a + 1);
                tris.Add(p); tris.Add(q); tris.Add(p2);
                tris.Add(q); tris.Add(q2); tris.Add(p2);
            }
        }
        Mesh m = Shapes.Make(vs, us, tris);
        m.name = "CopperMesaDesert";
        Shapes.MeshObj(root, "Desert", m, new[] { Mat() }, false);
    }

    static Material Mat()
    {
        if (_mat != null) { return _mat; }
        Material m = new Material(
            Shader.Find("Universal Render Pipeline/Lit")
            ?? Shader.Find("Universal Render Pipeline/Simple Lit")
            ?? Shader.Find("Standard"));
        m.name = "cm_desert";
        _mat = m;
        Texture2D sand = Sand();
        // Properties are set only where the chosen shader has them; mainTexture covers the
        // Standard fallback.
        if (_mat.HasProperty("_BaseMap")) { _mat.SetTexture("_BaseMap", sand); }
        _mat.mainTexture = sand;
        if (_mat.HasProperty("_BaseColor")) { _mat.SetColor("_BaseColor", Color.white); }
        if (_mat.HasProperty("_Smoothness")) { _mat.SetFloat("_Smoothness", 0.04f); }
        if (_mat.HasProperty("_Metallic")) { _mat.SetFloat("_Metallic", 0f); }
        _mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return _mat;
    }

    static Texture2D Sand()
    {
        if (_sand != null) { return _sand; }
        var pix = new Color32[256 * 256];
        // Fixed seed gives the same texture each run; this generator also feeds the dither later,
        // so the grid fill must come first.
        System.Random rng = new System.Random(5);
        var grid = new float[17 * 17];
        for (int vi = 0; vi < grid.Length; vi++) { grid[vi] = (float)rng.NextDouble(); }
        float Noise(float x, float y, int cells)
        {
            // Wrapping by cells (at most 16, within the 17-wide grid) makes each octave tile
            // seamlessly, matching the Repeat wrap mode.
            float g(int gx, int gy) { return grid[((gy % cells + cells) % cells) * 17 + ((gx % cells + cells) % cells)]; }
            float px = x / 256f * cells, py = y / 256f * cells;
            int x0 = Mathf.FloorToInt(px), y0 = Mathf.FloorToInt(py);
            float fx = px - x0, fy = py - y0;
            fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy);
            return Mathf.Lerp(Mathf.Lerp(g(x0, y0), g(x0 + 1, y0), fx), Mathf.Lerp(g(x0, y0 + 1), g(x0 + 1, y0 + 1), fx), fy);
        }
        Color sand = new Color(0.80f, 0.60f, 0.42f);
        Color shade = new Color(0.62f, 0.44f, 0.30f);
        Color stone = new Color(0.52f, 0.50f, 0.34f);
        for (int y = 0; y < 256; y++)
        {
            for (int x = 0; x < 256; x++)
            {
                // Octave weights sum to 1, keeping n within 0..1.
                float n = Noise(x, y, 4) * 0.55f + Noise(x, y, 8) * 0.30f + Noise(x, y, 16) * 0.15f;
                Color c = Color.Lerp(shade, sand, Mathf.SmoothStep(0.25f, 0.75f, n));
                float w = Noise(x + 37, y + 91, 8);
                // Above 0.72 the offset sample blends in stone, at most (1-0.72)*1.6 = 0.448.
                if (w > 0.72f) { c = Color.Lerp(c, stone, (w - 0.72f) * 1.6f); }
                // fine grain and rare darker flint specks
                float dither = (float)rng.NextDouble();
                // Brightness varies from 0.94 to 1.04; the top 1.5% of draws become flint specks.
                c *= 0.94f + dither * 0.10f;
                if (dither > 0.985f) { c = Color.Lerp(c, new Color(0.45f, 0.33f, 0.25f), 0.7f); }
                c.a = 1;
                pix[y * 256 + x] = c;
            }
        }
        var t = new Texture2D(256, 256, TextureFormat.RGBA32, true);
        t.SetPixels32(new Il2CppStructArray<Color32>(pix));
        t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4;
        // Builds the mipmaps that trilinear filtering samples.
        t.Apply(true);
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        _sand = t;
        return t;
    }
}
