/*
 * Texture sizes and the big-texture list. Members are read by name through reflection, so a
 * Unity build that lacks one gives a smaller guess instead of an exception. Estimate multiplies
 * out the texels of a texture (faces and slices included), prices them per format and adds a
 * third for a mip chain. List writes every live texture at or above a size to the log, biggest
 * first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace PeakMemDiet
{
    internal static class BigTextures
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// The type of that full name from the loaded assemblies, or null; shares Render's cache.
        /// </summary>
        internal static Type FindType(string fullName)
        {
            return Render.Find(fullName);
        }

        /// <summary>
        /// A property, else a field, of that name on the object's type or a base type, whatever
        /// its visibility; null when there is none or reading it throws.
        /// </summary>
        internal static object Prop(object o, string name)
        {
            if (o == null) return null;
            try
            {
                for (Type t = o.GetType(); t != null; t = t.BaseType)
                {
                    PropertyInfo p = t.GetProperty(name, Any | BindingFlags.DeclaredOnly);
                    if (p != null && p.CanRead && p.GetIndexParameters().Length == 0) return p.GetValue(o, null);
                    FieldInfo f = t.GetField(name, Any | BindingFlags.DeclaredOnly);
                    if (f != null) return f.GetValue(o);
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Prop as an int; 0 when it is missing or is not a number.
        /// </summary>
        internal static int Int(object o, string name)
        {
            object v = Prop(o, name);
            try { return v == null ? 0 : Convert.ToInt32(v); }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Bytes the texture holds: width x height x layers (6 faces for a cubemap, slices for an
        /// array, depth for a 3D texture) x bytes per texel, plus a third with mips. format is the
        /// graphics format's name, else the texture format's, else "?".
        /// </summary>
        internal static double Estimate(UnityEngine.Texture t, out string format)
        {
            string tn = t.GetType().Name;
            long layers = 1;
            if (tn == "Texture3D" || tn == "Texture2DArray") layers = Int(t, "depth");
            else if (tn == "Cubemap") layers = 6;
            else if (tn == "CubemapArray") layers = 6L * Int(t, "cubemapCount");
            else if (tn == "RenderTexture") layers = Int(t, "volumeDepth");
            object f = Prop(t, "graphicsFormat") ?? Prop(t, "format");
            format = f == null ? "?" : f.ToString();
            return (double)Int(t, "width") * Int(t, "height") * Math.Max(1, layers)
                * BigAlloc.BytesPerTexel(format) * (Int(t, "mipmapCount") > 1 ? 4.0 / 3.0 : 1.0);
        }

        /// <summary>
        /// Bytes per texel of an underscored graphics format name: block-compressed formats by
        /// their block (DXT1, BC4, ETC and EAC R 4 bits; the other BC, DXT, ETC2 and EAC 8 bits;
        /// ASTC 128 bits a block of NxM; PVRTC 2 or 4 bits), packed formats by their pack size,
        /// the rest by adding up the bits of their channels, e.g. R8G8B8A8_UNorm 4 and
        /// D24_UNorm_S8_UInt 4. A name with none of these is priced at 4.
        /// </summary>
        internal static double BytesPerTexel(string graphicsFormatName)
        {
            string u = (graphicsFormatName ?? "").ToUpperInvariant();
            Match astc = Regex.Match(u, @"ASTC_?(\d+)X(\d+)");
            if (astc.Success) return 16.0 / (int.Parse(astc.Groups[1].Value) * int.Parse(astc.Groups[2].Value));
            if (u.Contains("PVRTC")) return u.Contains("2BPP") ? 0.25 : 0.5;
            if (Regex.IsMatch(u, @"DXT1|BC4|(^|_)ETC_|^RGB_ETC2|A1_ETC2|^R_EAC")) return 0.5;
            if (Regex.IsMatch(u, @"DXT[35]|BC[4-7]|BC6H|ETC2|EAC")) return 1;
            Match pack = Regex.Match(u, @"PACK(\d+)");
            if (pack.Success) return int.Parse(pack.Groups[1].Value) / 8.0;
            int bits = 0;
            foreach (string part in u.Split('_'))
                if (Regex.IsMatch(part, @"^([RGBADSX]\d+)+$"))
                    foreach (Match m in Regex.Matches(part, @"\d+")) bits += int.Parse(m.Value);
            return bits > 0 ? bits / 8.0 : 4;
        }

        /// <summary>
        /// Writes every live texture of at least minMB to the log, biggest first, after one line
        /// with why, the count and the total. minMB of 0 or less does nothing.
        /// </summary>
        internal static void List(string why, int minMB)
        {
            if (minMB <= 0) return;
            List<KeyValuePair<double, string>> big = new List<KeyValuePair<double, string>>();
            double total = 0;
            foreach (UnityEngine.Texture t in UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Texture>())
            {
                if (object.ReferenceEquals(t, null)) continue;
                try
                {
                    string format;
                    double mb = Estimate(t, out format) / (1024 * 1024.0);
                    if (mb < minMB) continue;
                    string tn = t.GetType().Name;
                    string depth = tn == "Texture3D" || tn == "Texture2DArray" ? "x" + Int(t, "depth") : "";
                    big.Add(new KeyValuePair<double, string>(mb, string.Format("  \"{0}\" {1} {2}x{3}{4} {5}, {6:0.#} MB",
                        t.name, tn, t.width, t.height, depth, format, mb)));
                    total += mb;
                }
                catch (Exception) { }
            }
            big.Sort((a, b) => b.Key.CompareTo(a.Key));
            Log.Write(string.Format("big textures ({0}): {1} of {2} MB or more, {3:0} MB in all", why, big.Count, minMB, total));
            foreach (KeyValuePair<double, string> line in big) Log.Write(line.Value);
        }
    }
}
