/*
 * Install looks up the game's LoadingScreenHandler.LoadSceneProcess by reflection and attaches a
 * Harmony postfix, which can swap the IEnumerator that method returns for one made by Wrap. When
 * the active scene is on the unload list and differs from the target, Wrap makes a new empty scene
 * active, unloads the old one, waits for that unload and for Resources.UnloadUnusedAssets, and
 * runs a full collection. Photon's message queue is paused during these steps and set back to its
 * earlier value. Wrap then steps through the original enumerator unchanged. Each step catches its
 * own exceptions, so a failure skips only that step.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakMemDiet
{
    // LoadingScreenHandler loads the next scene while the old one is still in memory.
    // This option moves the unload in front: when a loading screen covers a load between
    // two different scenes, the old scene is unloaded, unused assets are freed and
    // garbage is collected first, and the original LoadSceneProcess then runs unchanged.
    //
    // Patched by name with Harmony; a game that no longer has the method just logs that
    // the option did nothing. Nothing is unloaded when there is no active scene, for a
    // load back into the same scene, or when the previous one is not on the unload list.
    internal static class SceneSwap
    {
        /// <summary>
        /// Takes members of any visibility, static or instance, so the lookup does not depend on
        /// how the game declares them.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        public static void Install(Assembly game)
        {
            Type handler = game.GetType("LoadingScreenHandler");
            // Only the overload with exactly these four parameter types matches; a changed
            // signature leaves target null and the option off.
            MethodInfo target = handler == null ? null : handler.GetMethod("LoadSceneProcess", Any, null,
                new[] { typeof(string), typeof(bool), typeof(bool), typeof(float) }, null);
            if (target == null) { Log.Write("unload-before-load off: LoadingScreenHandler.LoadSceneProcess(string, bool, bool, float) not found"); return; }
            Patch(target);
            Log.Write("unload-before-load: hooked LoadingScreenHandler.LoadSceneProcess");
        }

        static void Patch(MethodInfo target)
        {
            // Postfix is private and static, so the lookup needs NonPublic and Static.
            MethodInfo post = typeof(SceneSwap).GetMethod("Postfix", BindingFlags.NonPublic | BindingFlags.Static);
            new Harmony("peakmemdiet.unloadbeforeload").Patch(target, postfix: new HarmonyMethod(post));
        }

        /// <summary>
        /// Harmony binds __result to the returned enumerator and sceneName by parameter name, so
        /// the game's parameter must have that exact name for the binding to work.
        /// </summary>
        static void Postfix(ref IEnumerator __result, string sceneName)
        {
            try
            {
                Settings s = Runner.CurrentSettings;
                // Settings are read on every call, so a changed option applies from the next load
                // on.
                if (s == null || !s.UnloadBeforeLoad || __result == null) return;
                __result = Wrap(__result, sceneName, s);
            }
            catch (Exception e) { Log.Write("unload-before-load skipped: " + e.Message); }
        }

        /// <summary>
        /// The list is split on commas and each item is trimmed; an item matches exactly, as a lone
        /// "*", or as a prefix ending in "*", all ignoring case. For example, list "Level_*,
        /// Airport" and scene "level_3" match through the prefix "Level_". A null list becomes one
        /// empty item, which matches no non-empty scene.
        /// </summary>
        internal static bool Matches(string list, string scene)
        {
            if (string.IsNullOrEmpty(scene)) return false;
            foreach (string item in (list ?? "").Split(','))
            {
                string p = item.Trim();
                if (p == "*" || string.Equals(p, scene, StringComparison.OrdinalIgnoreCase)) return true;
                if (p.Length > 1 && p.EndsWith("*") && scene.StartsWith(p.Substring(0, p.Length - 1), StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        static IEnumerator Wrap(IEnumerator original, string target, Settings s)
        {
            // If GetActiveScene throws, oldName stays null and nothing is unloaded.
            Scene old = default(Scene);
            string oldName = null;
            try { old = SceneManager.GetActiveScene(); oldName = old.name; }
            catch (Exception e) { Runner.Say("unload-before-load: no active scene (" + e.Message + ")"); }

            // The case-insensitive comparison with the target keeps the scene in memory on a
            // reload of the same scene.
            if (oldName != null && Matches(s.UnloadScenes, oldName)
                && !string.Equals(oldName, target, StringComparison.OrdinalIgnoreCase))
            {
                Runner.Memory("before unloading " + oldName + " for " + target);
                Breakdown.Snapshot("before unloading " + oldName + " for " + target, true);
                // The earlier value is kept so that it can be put back after the unload.
                object queue = SetMessageQueue(false);
                AsyncOperation unload = BeginUnload(old, oldName);
                // Each wait yields at most 3600 frames, about a minute at 60 fps, and then carries
                // on even if Unity is not finished.
                int frames = 0;
                while (unload != null && !Done(unload) && frames++ < 3600) yield return null;
                // If this call throws, Free returns null and the wait below is skipped.
                AsyncOperation free = Free("unload unused assets", () => Resources.UnloadUnusedAssets());
                frames = 0;
                while (free != null && !Done(free) && frames++ < 3600) yield return null;
                // Runs after assets are unloaded, so objects they held are collected in the same
                // pass.
                Collect();
                try
                {
                    string freed = LightVolumeFix.FreeLightMap();
                    if (freed != null) Runner.Say("freed " + oldName + "'s light map (" + freed + "), which PEAK keeps until the next scene's lighting starts");
                }
                catch (Exception e) { Runner.Say("freeing the light map failed: " + e.GetType().Name + ": " + e.Message); }
                // A null result means Photon or its property was not found, so there is nothing to
                // restore.
                if (queue is bool) SetMessageQueue((bool)queue);
                Runner.Memory("after unloading " + oldName + ", before loading " + target);
                Breakdown.Snapshot("after unloading " + oldName + ", before loading " + target, true);
                Runner.ResetLow();
            }

            while (original.MoveNext()) yield return original.Current;
        }

        /// <summary>
        /// Gives each empty scene a new name, for example PeakMemDiet_Empty_1 and then
        /// PeakMemDiet_Empty_2.
        /// </summary>
        static int empties;

        static AsyncOperation BeginUnload(Scene old, string name)
        {
            try
            {
                // A new empty scene is made active first, so the old scene is neither active nor
                // the only loaded scene when it is unloaded.
                SceneManager.SetActiveScene(SceneManager.CreateScene("PeakMemDiet_Empty_" + ++empties));
                AsyncOperation op = SceneManager.UnloadSceneAsync(old);
                // A null operation makes the caller skip its wait loop.
                Runner.Say("unloading " + name + " before the next scene loads" + (op == null ? " (Unity refused)" : ""));
                return op;
            }
            catch (Exception e)
            {
                Runner.Say("unloading " + name + " failed: " + e.GetType().Name + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// An isDone that throws counts as done, so the wait loop cannot keep spinning on it.
        /// </summary>
        static bool Done(AsyncOperation op) { try { return op.isDone; } catch (Exception) { return true; } }

        static AsyncOperation Free(string what, Func<AsyncOperation> f)
        {
            try { return f(); }
            catch (Exception e) { Runner.Say(what + " failed: " + e.Message); return null; }
        }

        static void Collect()
        {
            // The second collection reclaims objects whose finalizers ran during the wait.
            try { GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect(); }
            catch (Exception e) { Runner.Say("garbage collection failed: " + e.Message); }
        }

        // Switches Photon's IsMessageQueueRunning and returns the value it had before,
        // or null when Photon or the property is not there.
        static object SetMessageQueue(bool on)
        {
            try
            {
                Type pn = null;
                // The first loaded assembly that defines the type wins; the search is repeated on
                // every call.
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    if ((pn = a.GetType("Photon.Pun.PhotonNetwork")) != null) break;
                PropertyInfo p = pn == null ? null : pn.GetProperty("IsMessageQueueRunning", Any);
                if (p == null) return null;
                object was = p.GetValue(null, null);
                // Any exception returns null, so the caller then restores nothing.
                p.SetValue(null, on, null);
                return was;
            }
            catch (Exception) { return null; }
        }
    }
}
