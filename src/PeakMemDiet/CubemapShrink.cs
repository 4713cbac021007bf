/*
 * For each Cubemap wider than maxSize, Run works out how many mip levels to drop so it fits. It
 * builds a new Cubemap of that size in the same format and copies the lower mips of all six faces
 * into it with Graphics.CopyTexture. It then points every material texture slot that held the
 * original at the copy and unloads the original. The made and skipped sets persist across calls:
 * made stops later passes from touching the copies, and skipped keeps each "left alone" message to
 * one per cubemap. Materials are listed at most once per pass, and only when some cubemap needs
 * shrinking.
 */
using System;
using System.Collections.Generic;

namespace PeakMemDiet
{
    /// <summary>
    /// Down-scales the cubemaps an image-based light or probe is built from. Unity will not
    /// resize a cubemap after creation, and the file cubemap is what its IBL reads, so
    /// lowering the mip budget or the source size does not move it. The smaller mips become
    /// the full texture in a copy of the same format, the material slots are repointed at
    /// the copy, and the original is unloaded. Run when a scene arrives and again later:
    /// lights may not exist at the first pass.
    /// </summary>
    internal static class CubemapShrink
    {
        /// <summary>
        /// Instance IDs of copies made here.
        /// </summary>
        private static readonly HashSet<int> made = new HashSet<int>();
        /// <summary>
        /// Only silences repeat messages; a skipped cubemap is still retried on each pass and can
        /// be shrunk once a material uses it.
        /// </summary>
        private static readonly HashSet<int> skipped = new HashSet<int>();

        internal static void Run(int maxSize)
        {
            // Zero or negative disables shrinking.
            if (maxSize <= 0) return;
            UnityEngine.Cubemap[] all = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Cubemap>();
            UnityEngine.Material[] mats = null;
            foreach (UnityEngine.Cubemap c in all)
            {
                if (object.ReferenceEquals(c, null)) continue;
                try
                {
                    int id = c.GetInstanceID();
                    // The made check matters because a copy can still exceed maxSize when its
                    // source ran out of mips.
                    if (made.Contains(id) || c.width <= maxSize) continue;
                    // A mip is the whole chain below the texture itself, which is mipmapCount - 1.
                    int mipCount = c.mipmapCount;
                    int levels = 0; int size = c.width;
                    // Halves until the size fits or no lower mip is left. Example: width 2048,
                    // maxSize 512, mipCount 12 runs 2048→1024→512, so levels is 2.
                    while (size > maxSize && levels + 1 < mipCount) { size >>= 1; levels++; }
                    // With a single mip level there is no smaller image to copy from.
                    if (levels == 0)
                    {
                        if (skipped.Add(id)) Log.Write("cubemap \"" + c.name + "\" " + c.width
                            + " has no smaller mips; left alone");
                        continue;
                    }
                    // Listed lazily so passes with nothing to shrink never enumerate materials.
                    if (mats == null) mats = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Material>();
                    List<KeyValuePair<UnityEngine.Material, string>> slots = new List<KeyValuePair<UnityEngine.Material, string>>();
                    foreach (UnityEngine.Material m in mats)
                    {
                        if (object.ReferenceEquals(m, null)) continue;
                        string[] props;
                        // A material whose property names cannot be read is skipped rather than
                        // ending the pass.
                        try { props = m.GetTexturePropertyNames(); } catch (Exception) { continue; }
                        foreach (string p in props)
                        {
                            UnityEngine.Texture t = m.GetTexture(p);
                            // Slots are matched by instance ID so every material and property
                            // holding this cubemap is found.
                            if (!object.ReferenceEquals(t, null) && t.GetInstanceID() == id)
                                slots.Add(new KeyValuePair<UnityEngine.Material, string>(m, p));
                        }
                    }
                    // Without a slot to repoint, the copy would serve nothing.
                    if (slots.Count == 0)
                    {
                        if (skipped.Add(id)) Log.Write("cubemap \"" + c.name + "\" " + c.width
                            + ": no material uses it; left alone");
                        continue;
                    }
                    // HDR cubemaps are 16-bit float; an 8-bit copy would change the light.
                    UnityEngine.Cubemap small = new UnityEngine.Cubemap(size, c.format, true);
                    // Recorded at once so a later pass skips the copy even if a step below throws.
                    made.Add(small.GetInstanceID());
                    small.name = c.name + " (PeakMemDiet " + size + ")";
                    small.wrapMode = c.wrapMode;
                    small.filterMode = c.filterMode;
                    // Source level levels+k goes to copy level k. A 2048 source with 12 levels
                    // dropping 2 leaves 10, and a 512 copy has 10 (512 down to 1), so usable is
                    // 10.
                    int usable = Math.Min(small.mipmapCount, mipCount - levels);
                    try
                    {
                        for (int face = 0; face < 6; face++)
                            for (int k = 0; k < usable; k++)
                                UnityEngine.Graphics.CopyTexture(c, face, levels + k, small, face, k);
                        foreach (KeyValuePair<UnityEngine.Material, string> s in slots)
                            s.Key.SetTexture(s.Value, small);
                    }
                    catch (Exception)
                    {
                        // A failed copy serves nothing: slots already moved go back to the
                        // original and the copy is destroyed, so a retry leaks no copy.
                        foreach (KeyValuePair<UnityEngine.Material, string> s in slots)
                            s.Key.SetTexture(s.Value, c);
                        UnityEngine.Object.Destroy(small);
                        throw;
                    }
                    // Estimated before unloading, while the original still exists.
                    string fmt; double before = BigTextures.Estimate(c, out fmt) / (1024.0 * 1024.0);
                    UnityEngine.Resources.UnloadAsset(c);
                    // Each halving quarters the texels, so the estimate frees 1 - 1/4^levels of
                    // before; with levels 2 that is 15/16, e.g. 96 MB gives 90 MB.
                    Log.Write(string.Format("cubemap \"{0}\" {1} -> {2} ({3}), {4} material slot(s) moved to the copy; about {5:0} MB freed",
                        c.name, c.width, size, fmt, slots.Count, before * (1.0 - 1.0 / Math.Pow(4, levels))));
                }
                catch (NullReferenceException)
                {
                    // Gone between the listing and use; benign.
                }
                catch (Exception e)
                {
                    // SafeName is used because reading the name can itself throw once the cubemap
                    // is gone.
                    Log.Write("cubemap \"" + SafeName(c) + "\": not shrunk (" + e.GetType().Name + ": " + e.Message + ")");
                }
            }
        }

        private static string SafeName(UnityEngine.Cubemap c)
        {
            try { return c.name; } catch (Exception) { return "?"; }
        }
    }
}
