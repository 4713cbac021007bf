/*
 * Install finds the game's light-volume loader, LightVolume.Load in Assembly-CSharp, by name and
 * patches it with Harmony. With LightVolumeLean on, the prefix replaces the loader: it reads the
 * baked voxels block by block into a texture 1/LightVolumeScale the size per axis, without the
 * game's full-size temporary array, keeps only the GPU copy and hands the texture to the game's
 * LightVolume.Use, as the game's loader does; LightVolumeScale=0 loads nothing. With it off the
 * game's loader runs untouched and the postfix only logs what it made. FreeLightMap destroys the
 * light map the game keeps in LightVolume.lightMap after its scene has gone.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeakMemDiet
{
    // The game keeps each scene's baked lighting, a 3D texture, in a static field until the next
    // scene's light volume replaces it, and builds it through a full-size C# array first.
    internal static class LightVolumeFix
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        const double MB = 1024 * 1024;
        /// <summary>
        /// The game's LightVolume class; null until Install has found it.
        /// </summary>
        static Type volume;

        public static void Install()
        {
            volume = BigTextures.FindType("LightVolume");
            MethodInfo load = volume == null ? null : volume.GetMethod("Load", Any, null, Type.EmptyTypes, null);
            if (load == null) { Log.Write("light volume fix off: LightVolume.Load() not found"); return; }
            new Harmony("peakmemdiet.lightvolume").Patch(load,
                prefix: new HarmonyMethod(typeof(LightVolumeFix).GetMethod("Prefix", BindingFlags.NonPublic | BindingFlags.Static)),
                postfix: new HarmonyMethod(typeof(LightVolumeFix).GetMethod("Postfix", BindingFlags.NonPublic | BindingFlags.Static)));
            Log.Write("light volume fix: hooked LightVolume.Load");
        }

        /// <summary>
        /// Returning false skips the game's loader. Settings are read on every load, so a changed
        /// option applies from the next scene on.
        /// </summary>
        static bool Prefix(object __instance)
        {
            try
            {
                Settings s = Runner.CurrentSettings;
                if (s == null || !s.LightVolumeLean) return true;
                int w = BigTextures.Int(__instance, "sizeX"), h = BigTextures.Int(__instance, "sizeY"), d = BigTextures.Int(__instance, "sizeZ");
                int scale = s.LightVolumeScale;
                if (scale <= 0)
                {
                    Runner.Say("light volume " + w + "x" + h + "x" + d + ": not loaded (LightVolumeScale=0)");
                    return false;
                }
                // Rounded up, so the last partial block of each axis still gets a texel.
                int sw = (w + scale - 1) / scale, sh = (h + scale - 1) / scale, sd = (d + scale - 1) / scale;
                Func<int, int, int, Color> voxel = (Func<int, int, int, Color>)Delegate.CreateDelegate(typeof(Func<int, int, int, Color>), __instance, "Voxel");
                Color[] small = new Color[sw * sh * sd];
                int i = 0;
                for (int z = 0; z < sd; z++)
                    for (int y = 0; y < sh; y++)
                        for (int x = 0; x < sw; x++)
                            small[i++] = Average(voxel, x * scale, y * scale, z * scale, scale, w, h, d);
                Texture3D tex = new Texture3D(sw, sh, sd, (TextureFormat)BigTextures.Prop(__instance, "format"), false);
                tex.name = "LightVolume (PeakMemDiet 1/" + scale + ")";
                tex.SetPixels(small);
                // False, true: no mips, and the C# copy is dropped once it is on the GPU.
                tex.Apply(false, true);
                volume.GetMethod("Use", Any).Invoke(__instance, new object[] { tex });
                string format;
                double bytes = BigTextures.Estimate(tex, out format);
                Runner.Say(string.Format("light volume {0}x{1}x{2} loaded at {3}x{4}x{5} {6} (1/{7} per axis), about {8:0.#} MB instead of {9:0.#} MB",
                    w, h, d, sw, sh, sd, format, scale, bytes / MB, bytes * ((double)w * h * d / small.Length) / MB));
                return false;
            }
            catch (Exception e)
            {
                Runner.Say("light volume fix skipped: " + e.GetType().Name + ": " + e.Message);
                return true;
            }
        }

        static void Postfix(object __instance, bool __runOriginal)
        {
            if (!__runOriginal) return;
            try
            {
                Texture t = BigTextures.Prop(__instance, "texture") as Texture;
                if (object.ReferenceEquals(t, null)) return;
                Runner.Say("light volume loaded by the game: " + Describe(t));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Mean of one scale-wide block of voxels, clipped at the volume's edges.
        /// </summary>
        static Color Average(Func<int, int, int, Color> voxel, int x0, int y0, int z0, int scale, int w, int h, int d)
        {
            Color sum = new Color();
            int n = 0;
            for (int z = z0; z < Math.Min(z0 + scale, d); z++)
                for (int y = y0; y < Math.Min(y0 + scale, h); y++)
                    for (int x = x0; x < Math.Min(x0 + scale, w); x++)
                    {
                        Color c = voxel(x, y, z);
                        sum.r += c.r; sum.g += c.g; sum.b += c.b; sum.a += c.a;
                        n++;
                    }
            return new Color(sum.r / n, sum.g / n, sum.b / n, sum.a / n);
        }

        /// <summary>
        /// Destroys the light map the game still keeps from a scene that is gone, clears the
        /// game's reference and says what it was; null when nothing is kept.
        /// </summary>
        public static string FreeLightMap()
        {
            FieldInfo kept = volume == null ? null : volume.GetField("lightMap", Any);
            Texture t = kept == null ? null : kept.GetValue(null) as Texture;
            if (object.ReferenceEquals(t, null)) return null;
            string what = Describe(t);
            UnityEngine.Object.Destroy(t);
            kept.SetValue(null, null);
            return what;
        }

        static string Describe(Texture t)
        {
            string format;
            double bytes = BigTextures.Estimate(t, out format);
            return t.width + "x" + t.height + "x" + BigTextures.Int(t, "depth") + " " + format + ", about " + (bytes / MB).ToString("0.#") + " MB";
        }
    }
}
