/*
 * Watches texture creation. Install hooks a Harmony prefix onto the sized public constructors of
 * Unity's texture types and onto the RenderTexture.GetTemporary overloads. Prefix estimates each
 * request's byte size from its arguments. When that reaches the threshold, it logs the size and a
 * trimmed stack trace. Install must run first, because it sets minBytes, which Prefix compares
 * against. The seen set and the logged counter are shared by every call: output is limited to one
 * line per distinct type, size, format and caller, and to 40 entries in all.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace PeakMemDiet
{
    /// <summary>
    /// Finds whatever asks for a big texture from the outside. The game switches look using
    /// render textures it makes itself, and it does that while a level is loading, before
    /// anything can change the size, so the load briefly needs roughly the old image plus
    /// the new one. Reading the stack when the request happens shows where it comes from,
    /// which is the only way to know whether a shrinking patch could ever catch it.
    /// </summary>
    internal static class BigAlloc
    {
        /// <summary>
        /// Threshold in bytes, zero until Install sets it.
        /// </summary>
        private static double minBytes;
        /// <summary>
        /// Distinct requests logged so far; Prefix stops at 40 so the log stays bounded even when
        /// many different places ask.
        /// </summary>
        private static int logged;
        // One line per place rather than one per request, since a scene reload asks many
        // times from the same spot.
        private static readonly HashSet<string> seen = new HashSet<string>();

        internal static void Install(int minMB)
        {
            // Zero or negative disables the watch: nothing is patched, so Prefix never runs.
            if (minMB <= 0) return;
            // Cast to double before multiplying so large values cannot overflow int; 64 gives
            // 67,108,864 bytes.
            minBytes = (double)minMB * 1024 * 1024;
            Harmony h = new Harmony("peakmemdiet.bigalloc");
            // Prefix is private static, so it must be looked up with NonPublic.
            MethodInfo pre = typeof(BigAlloc).GetMethod("Prefix",
                BindingFlags.Static | BindingFlags.NonPublic);
            HarmonyMethod prefix = new HarmonyMethod(pre);
            int done = 0;
            foreach (string tn in new[] { "UnityEngine.Texture2D", "UnityEngine.RenderTexture",
                "UnityEngine.Texture2DArray", "UnityEngine.Texture3D", "UnityEngine.Cubemap",
                "UnityEngine.CubemapArray" })
            {
                // Types the running Unity build does not have come back null and are skipped.
                Type t = BigTextures.FindType(tn);
                if (t == null) continue;
                List<MethodBase> targets = new List<MethodBase>();
                foreach (ConstructorInfo c in t.GetConstructors(
                    BindingFlags.Public | BindingFlags.Instance)) targets.Add(c);
                // RenderTextures are usually made with GetTemporary rather than a constructor.
                if (tn == "UnityEngine.RenderTexture")
                    foreach (MethodInfo m in t.GetMethods(
                        BindingFlags.Public | BindingFlags.Static))
                        if (m.Name == "GetTemporary") targets.Add(m);
                foreach (MethodBase m in targets)
                {
                    // Prefix reads the size from argument positions, so only overloads that Sized
                    // accepts are patched.
                    if (!Sized(m)) continue;
                    try { h.Patch(m, prefix: prefix); done++; }
                    catch (Exception e)
                    {
                        // A failure is only logged while nothing has been patched yet; later
                        // failures are silent. The count includes the GetTemporary overloads.
                        if (done == 0)
                            Log.Write("big image watch: " + m.DeclaringType.Name + " "
                                + e.GetType().Name + ": " + e.Message);
                    }
                }
            }
            Log.Write("big image watch: " + done + " texture constructors watched for requests of "
                + minMB + " MB or more");
        }

        // First two parameters are width and height, or for a cubemap its width and format;
        // RenderTextureDescriptor carries the sizes itself.
        private static bool Sized(MethodBase m)
        {
            // Accepts the (int width, int height, ...) shape, e.g. Texture2D(int, int), the
            // cubemap's (int width, format, ...) shape, or a descriptor as the first parameter.
            ParameterInfo[] ps = m.GetParameters();
            if (ps.Length >= 2 && ps[0].ParameterType == typeof(int)
                && (ps[1].ParameterType == typeof(int) || m.DeclaringType.Name == "Cubemap")) return true;
            // The descriptor is matched by type name, so no reference to the type itself is
            // needed.
            return ps.Length >= 1 && ps[0].ParameterType.Name == "RenderTextureDescriptor";
        }

        /// <summary>
        /// Harmony fills __originalMethod and __args with the patched method and its boxed
        /// arguments; a void prefix never stops the original from running.
        /// </summary>
        private static void Prefix(MethodBase __originalMethod, object[] __args)
        {
            // Any exception is swallowed so a failed estimate cannot stop the texture being
            // created.
            try
            {
                // The cap is checked before any work, so once 40 lines are logged each call costs
                // almost nothing.
                if (logged >= 40 || __args == null || __args.Length == 0) return;
                long w, h, depth = 1;
                string format = "?";
                bool mips = false;
                ParameterInfo[] ps = __originalMethod.GetParameters();
                string dn = __originalMethod.DeclaringType.Name;
                // Sized guarantees that an int first argument means the second is an int too,
                // or for a cubemap its format; anything else is the descriptor form.
                if (__args[0] is int)
                {
                    // Cubemap faces are square, so a cubemap's height is its width, and a
                    // cubemap array's second int is its count of cubemaps.
                    w = (int)__args[0];
                    h = dn == "Cubemap" || dn == "CubemapArray" ? w : (int)__args[1];
                    // Texture3D and the array textures keep a count of layers; for a
                    // render texture there is no such argument and the second int is the
                    // filter mode, so it must not be read as a depth.
                    if (dn == "Texture3D" || dn == "Texture2DArray")
                        if (__args.Length > 2 && __args[2] is int) depth = Math.Max(1, (int)__args[2]);
                    if (dn == "CubemapArray") depth = Math.Max(1, (int)__args[1]);
                    // Bounded by both arrays, then each extra argument is classified by parameter
                    // type name and parameter name; a cubemap's start at its format.
                    for (int i = dn == "Cubemap" ? 1 : 2; i < __args.Length && i < ps.Length; i++)
                    {
                        string tn = ps[i].ParameterType.Name;
                        string pn = ps[i].Name.ToLowerInvariant();
                        object v = __args[i];
                        if (v == null) continue;
                        // The first Format-typed argument wins, e.g. TextureFormat RGBA32 gives
                        // "RGBA32".
                        if (tn.EndsWith("Format") && format == "?") format = v.ToString();
                        else if (v is bool && pn.Contains("mip")) mips = (bool)v;
                        else if (v is int && pn.Contains("mip")) mips = (int)v != 1;
                        else if (tn == "TextureCreationFlags" && v.ToString().Contains("MipChain")) mips = true;
                    }
                    // GetTemporary is never counted with mips, whatever its arguments
                    // seemed to say.
                    if (dn == "RenderTexture" && !__originalMethod.IsConstructor) mips = false;
                }
                else
                {
                    // Descriptor fields are read by name through BigTextures; volumeDepth is held
                    // to at least 1.
                    object d = __args[0];
                    w = BigTextures.Int(d, "width"); h = BigTextures.Int(d, "height");
                    depth = Math.Max(1, BigTextures.Int(d, "volumeDepth"));
                    // RenderTextureFormat is gone; graphicsFormat on the descriptor says
                    // what it is.
                    object gf = BigTextures.Prop(d, "graphicsFormat");
                    // A missing graphicsFormat leaves "?", which BytesPerTexel prices at 4 bytes.
                    format = gf == null ? "?" : gf.ToString();
                    object m = BigTextures.Prop(d, "useMipMap");
                    // A non-bool or missing useMipMap counts as no mips.
                    mips = m is bool && (bool)m;
                }
                // A cubemap or an array of cubemaps holds six faces per layer, so the
                // product has to be scaled the same way or these calls never reach the
                // threshold.
                if (dn == "Cubemap" || dn == "CubemapArray")
                    depth *= 6;
                // A full mip chain adds about a third. Example: Texture2D 4096x4096 RGBA32 with
                // mips is 4096*4096*1*4*4/3 = 89,478,485 bytes, about 85 MB. A 2048 RGBAHalf
                // Cubemap is 2048*2048*6*8, 192 MB.
                double bytes = (double)w * h * depth
                    * BytesPerTexel(format) * (mips ? 4.0 / 3.0 : 1.0);
                // Returning here avoids building a stack trace for every small texture.
                if (bytes < minBytes) return;
                // Whoever asked for the image, whether that is our own patch or the game;
                // that is the whole point of reading the stack here.
                string stack = Environment.StackTrace;
                // Dedup key, e.g. "Texture2D4096x4096RGBA32" plus the caller frame; depth and mips
                // are not part of it.
                string where = dn + w + "x" + h + format + Caller(stack);
                // Add returns false for a key already seen.
                if (!seen.Add(where)) return;
                logged++;
                Log.Write(string.Format(
                    "big image asked for: {0} {1}x{2}{3} {4}{5}, about {6:0} MB, by {7}",
                    dn, w, h, depth > 1 ? "x" + depth : "", format,
                    mips ? " with mips" : "", bytes / (1024 * 1024.0),
                    __originalMethod.IsConstructor ? "new " + dn : dn + "." + __originalMethod.Name));
                // Trim puts each kept frame on its own indented line.
                Log.Write("  from:" + Trim(stack));
            }
            catch (Exception) { }
        }

        // Bytes per texel from a format name. Graphics format names carry an underscore
        // and go through BigTextures; render texture format names are worked out here.
        internal static double BytesPerTexel(string f)
        {
            // Upper-cased so the matching below ignores case.
            string u = f.ToUpperInvariant();
            // Underscored names such as R8G8B8A8_UNorm are priced by BigTextures.
            if (u.Contains("_"))
                return BigTextures.BytesPerTexel(f);
            // 32-bit formats with no channel marker: the packed colour forms, the default
            // colour format and the depth/shadow formats are all four bytes.
            if (u.Contains("111110") || u.Contains("2101010") || u == "DEPTH" || u == "DEFAULT"
                || u.Contains("SHADOWMAP")) return 4;
            // Otherwise treat any RGBA channels named in the format as being there.
            int channels = 0;
            // Type words are stripped first so their own letters, like the A in HALF or FLOAT, are
            // not counted as channels. Example: "RGBAFLOAT" becomes "RGBA", giving 4 channels.
            foreach (char c in u.Replace("HALF", "").Replace("FLOAT", "").Replace("INT", "")
                .Replace("DEFAULTHDR", "RGBAHALF"))
                if (c == 'R' || c == 'G' || c == 'B' || c == 'A') channels++;
            // DefaultHDR is taken as four half channels, 8 bytes.
            if (u == "DEFAULTHDR") return 8;
            // No channel letters at all falls back to 4 bytes.
            if (channels == 0) return 4;
            // Floating and integer channels take four bytes each, halves two; anything
            // else in the master format list is an 8-bit channel.
            if (u.Contains("HALF")) return channels * 2;
            if (u.Contains("FLOAT") || u.Contains("INT")) return channels * 4;
            // A 16 in the name means 16-bit channels, e.g. "R16" gives 2.
            if (u.Contains("16")) return channels * 2;
            return channels;
        }

        // The first stack frame that is not the game, Unity or this mod - the code that
        // asked - since the rest is just how it got there.
        private static string Caller(string trace)
        {
            // Skips the frames for the StackTrace getter, this mod, Unity and Harmony. Returns the
            // first remaining non-blank frame, or "" if none is left, in which case the key rests
            // on type, size and format alone.
            foreach (string line in trace.Split('\n'))
            {
                if (line.Contains("PeakMemDiet") || line.Contains("System.Environment")
                    || line.Contains("UnityEngine.") || line.Contains("Harmony")) continue;
                if (line.Trim().Length == 0) continue;
                return line.Trim();
            }
            return "";
        }

        /// <summary>
        /// Keeps at most 12 non-blank frames. It drops the StackTrace getter, this class and frames
        /// containing "DMD&lt;", but keeps Unity frames so the path is visible.
        /// </summary>
        private static string Trim(string trace)
        {
            List<string> kept = new List<string>();
            foreach (string line in trace.Split('\n'))
            {
                string l = line.Trim();
                if (l.Length == 0 || l.Contains("System.Environment")
                    || l.Contains("PeakMemDiet.BigAlloc") || l.Contains("DMD<")) continue;
                kept.Add(l);
                if (kept.Count >= 12) break;
            }
            return "\n    " + string.Join("\n    ", kept.ToArray());
        }
    }
}
