/*
 * Frees the decoded samples of large AudioClips loaded with DecompressOnLoad that no AudioSource
 * is currently playing. It first collects the instance IDs of clips on playing sources, then walks
 * every clip and calls UnloadAudioData on the ones that qualify. It logs one summary line labelled
 * with why. Every member is reached by reflection, and exceptions are caught per object so one bad
 * object does not end the pass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PeakMemDiet
{
    /// <summary>
    /// Drops the decoded form of sounds that are no longer playing. Audio is a steady mb on
    /// this game from nothing more than the clips being loaded, and the larger part of that
    /// is the clips decoded in memory rather than streamed off disc a few bytes at a time.
    /// The asset stays where it is, so anything that wants the sound later can load it again.
    /// </summary>
    internal static class AudioLean
    {
        private const double MB = 1024 * 1024;

        internal static void Run(int minMB, string why)
        {
            // Zero or negative disables the pass.
            if (minMB <= 0) return;
            Type clipType = BigTextures.FindType("UnityEngine.AudioClip");
            Type srcType = BigTextures.FindType("UnityEngine.AudioSource");
            if (clipType == null || srcType == null) return;
            // Only the parameterless overload is used; without it there is nothing to call.
            MethodInfo unload = clipType.GetMethod("UnloadAudioData",
                BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (unload == null) return;

            // Clips something is actually playing, so they are never unloaded out from
            // under it.
            HashSet<int> playing = new HashSet<int>();
            // FindObjectsOfTypeAll also lists inactive sources, so isPlaying decides which ones
            // count.
            foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(srcType))
            {
                if (object.ReferenceEquals(o, null)) continue;
                try
                {
                    object p = BigTextures.Prop(o, "isPlaying");
                    // A missing or non-bool isPlaying is treated as not playing.
                    if (!(p is bool) || !(bool)p) continue;
                    UnityEngine.Object c = BigTextures.Prop(o, "clip") as UnityEngine.Object;
                    if (!object.ReferenceEquals(c, null)) playing.Add(c.GetInstanceID());
                }
                catch (Exception) { }
            }

            double freed = 0, kept = 0;
            int n = 0;
            List<string> names = new List<string>();
            foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(clipType))
            {
                if (object.ReferenceEquals(o, null)) continue;
                try
                {
                    object lt = BigTextures.Prop(o, "loadType");
                    // Streamed and compressed-in-memory clips are skipped; only fully decoded ones
                    // hold the large buffer.
                    if (lt == null || lt.ToString() != "DecompressOnLoad") continue;
                    object ls = BigTextures.Prop(o, "loadState");
                    // Only act on clips that are really in memory; one still loading has
                    // its data in flight and is not safe to touch.
                    if (ls == null || ls.ToString() != "Loaded") continue;
                    // Estimated as 16-bit PCM: samples times channels times 2. A 60 s stereo 48
                    // kHz clip has 2,880,000 samples, giving 11,520,000 bytes, about 11 MB.
                    double bytes = (double)BigTextures.Int(o, "samples")
                        * Math.Max(1, BigTextures.Int(o, "channels")) * 2;
                    if (bytes < minMB * MB) continue;
                    // Playing clips are only tallied for the log.
                    if (playing.Contains(o.GetInstanceID()))
                    {
                        kept += bytes;
                        continue;
                    }
                    object r = unload.Invoke(o, null);
                    // A false return means nothing was unloaded, so the clip is not counted; a
                    // non-bool result is counted.
                    if (r is bool && !(bool)r) continue;
                    freed += bytes;
                    n++;
                    if (names.Count < 6) names.Add(o.name);
                }
                catch (Exception) { }
            }
            // Silent when nothing was unloaded or kept; ", ..." marks clips beyond the six named.
            if (n > 0 || kept > 0)
                Log.Write(string.Format(
                    "audio ({0}): unloaded {1} clip(s) not playing, about {2:0} MB ({3}{4}); {5:0} MB playing kept",
                    why, n, freed / MB, string.Join(", ", names.ToArray()),
                    n > names.Count ? ", ..." : "", kept / MB));
        }
    }
}
