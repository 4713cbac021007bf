/*
 * Apply writes lower-cost values from Settings into Unity's QualitySettings and into the current
 * render pipeline asset, all through reflection. Find locates and caches types by name, and Set
 * picks the member to write. Write converts the value to the member's type, writes only when it
 * differs, and reports the old value, the new value and the reason. Notes about missing members or
 * failed writes go through Once, which reports each distinct line only once per process, while
 * real changes are reported every time they happen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace PeakMemDiet
{
    // Drawing settings beyond the platform list. Every field is optional: a
    // render-pipeline property this game does not have is skipped with one note,
    // never an error.
    internal static class Render
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        /// <summary>
        /// Misses are cached as null, so a type that is not found is not searched for again.
        /// </summary>
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
        static readonly HashSet<string> reported = new HashSet<string>();

        public static void Apply(Settings s, string why, Action<string> report)
        {
            // This is the reason shown when the caller gives none.
            string w = why ?? "the game had changed it";
            Type q = Find("UnityEngine.QualitySettings");
            // A negative LodBias leaves the game's value alone; 0 is written.
            if (s.LodBias >= 0) Set(q, null, s.LodBias, report, w, "lodBias");
            if (!s.Shadows) Set(q, null, 0, report, w, "shadows");
            // When there is no pipeline asset, only the QualitySettings changes above are applied.
            object p = Pipeline(report);
            if (p == null) return;

            Type t = p.GetType();
            // A size of zero or less leaves the game's value alone.
            if (s.MainLightShadowMapSize > 0) Set(t, p, s.MainLightShadowMapSize, report, w, "m_MainLightShadowmapResolution");
            if (s.AdditionalLightShadowMapSize > 0) Set(t, p, s.AdditionalLightShadowMapSize, report, w, "m_AdditionalLightsShadowmapResolution");
            // With shadows off, ShadowDistance is ignored and 0 is written instead.
            if (!s.Shadows)
            {
                Set(t, p, false, report, w, "m_MainLightShadowsSupported");
                Set(t, p, false, report, w, "m_AdditionalLightShadowsSupported");
                // The names are tried in order: the property shadowDistance, then the field
                // m_ShadowDistance.
                Set(t, p, 0f, report, w, "shadowDistance", "m_ShadowDistance");
            }
            else if (s.ShadowDistance >= 0)
            {
                Set(t, p, s.ShadowDistance, report, w, "shadowDistance", "m_ShadowDistance");
            }

            if (s.MSAA > 0) Set(t, p, s.MSAA, report, w, "msaaSampleCount", "m_MSAA");
            // The value is clamped to 0.1–2, so 3 becomes 2 and 0.05 becomes 0.1; values of zero
            // or less are skipped.
            if (s.RenderScale > 0) Set(t, p, Math.Max(0.1f, Math.Min(2f, s.RenderScale)), report, w, "renderScale", "m_RenderScale");
            // The comparison is case-sensitive: "keep" skips, "on" writes true, and any other
            // string writes false.
            if (s.HDR != "keep") Set(t, p, s.HDR == "on", report, w, "supportsHDR", "m_SupportsHDR");
            if (s.GPUResidentDrawer == "off") Set(t, p, 0, report, w, "m_GPUResidentDrawerMode");
        }

        static object Pipeline(Action<string> report)
        {
            Type gs = Find("UnityEngine.Rendering.GraphicsSettings");
            object p = null;
            try
            {
                // When no pipeline asset is set, the value is null and the note below is reported.
                PropertyInfo prop = gs == null ? null : gs.GetProperty("currentRenderPipeline", Any);
                p = prop == null ? null : prop.GetValue(null, null);
            }
            catch (Exception) { }
            if (p == null) Once("no render pipeline asset found; URP settings skipped", report);
            return p;
        }

        internal static Type Find(string name)
        {
            Type t;
            if (types.TryGetValue(name, out t)) return t;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // GetType with false returns null for a missing type; the catch covers assemblies
                // that throw anyway.
                try { t = a.GetType(name, false); }
                catch (Exception) { t = null; }
                if (t != null) break;
            }
            types[name] = t;
            return t;
        }

        // Property before field, on the type and then its base types; the first name found wins.
        static void Set(Type type, object target, object value, Action<string> report, string why, params string[] names)
        {
            // A type that was not found returns silently, without a note.
            if (type == null) return;
            // DeclaredOnly, together with the walk up BaseType, checks each level by itself, so a
            // field on a derived type wins over a property on its base.
            const BindingFlags f = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            foreach (string n in names)
                for (Type t = type; t != null; t = t.BaseType)
                {
                    PropertyInfo p = t.GetProperty(n, f);
                    // A private setter is accepted; a property without a getter falls through to
                    // the field check.
                    if (p != null && p.CanRead && p.CanWrite && p.GetSetMethod(true) != null)
                    {
                        // The label uses the outer type's name even when the member is declared on
                        // a base type.
                        Write(type.Name + "." + n, p.PropertyType, () => p.GetValue(target, null), v => p.SetValue(target, v, null), value, report, why);
                        return;
                    }
                    FieldInfo fld = t.GetField(n, f);
                    if (fld != null)
                    {
                        Write(type.Name + "." + n, fld.FieldType, () => fld.GetValue(target), v => fld.SetValue(target, v), value, report, why);
                        return;
                    }
                }
            Once(type.Name + " has no " + string.Join("/", names) + "; skipped", report);
        }

        static void Write(string label, Type type, Func<object> get, Action<object> set, object value, Action<string> report, string why)
        {
            try
            {
                // An enum takes the number, so 0 becomes the member whose value is 0; other types
                // are converted with the invariant culture. A value that cannot be converted ends
                // in the catch.
                object v = type.IsEnum ? Enum.ToObject(type, Convert.ToInt32(value))
                                       : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                object was = get();
                // An unchanged value is neither written nor reported, so calling Apply again with
                // the same settings is silent.
                if (object.Equals(was, v)) return;
                set(v);
                report(label + " " + Show(was) + " -> " + Show(v) + " (" + why + ")");
            }
            catch (Exception e) { Once(label + " could not be set: " + e.GetType().Name + ": " + e.Message, report); }
        }

        /// <summary>
        /// An enum is shown as its name followed by its number in brackets.
        /// </summary>
        static string Show(object v) { return v == null ? "null" : (v.GetType().IsEnum ? v + "(" + Convert.ToInt64(v) + ")" : Convert.ToString(v, CultureInfo.InvariantCulture)); }
        static void Once(string line, Action<string> report) { if (reported.Add(line)) report(line); }
    }
}
