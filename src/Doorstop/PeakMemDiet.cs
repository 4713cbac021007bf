/*
 * Trims the game's memory from inside its own process. The loader calls Entrypoint.Start, which
 * hands over to Boot; Boot waits until the game's script assembly is present, then installs the
 * scene hooks and several features, each caught on its own. When the first scene has loaded, a
 * persistent GameObject carrying Runner is created. Runner reads the settings file and applies the
 * render, mipmap and streaming settings at start, on scene loads and every EnforceEveryFrames
 * frames. It also caps the managed heap, reacts to low system memory in up to two stages, trims
 * audio after loads, frees unused assets after unloads and logs memory figures. All output goes
 * through Log, which appends under a lock to a file next to the DLL.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Profiling;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;
using HarmonyLib;

namespace Doorstop // name fixed by Doorstop: it calls Doorstop.Entrypoint.Start() inside our DLL
{
    public static class Entrypoint
    {
        public static void Start()
        {
            // Boot.Start catches every exception itself, so nothing thrown during start-up
            // propagates back to the loader that called this method.
            PeakMemDiet.Boot.Start();
        }
    }
}

namespace PeakMemDiet
{
    // PeakMemDiet.log, next to the DLL. Writes are serialised.
    internal static class Log
    {
        /// <summary>
        /// One lock shared by every Write, so two lines are never appended to the file at the same
        /// moment.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// Null until the first Write sets it, which is what makes the rotation check and the
        /// session banner happen exactly once per process.
        /// </summary>
        static string path;

        /// <summary>
        /// Directory of the loaded mod DLL; the log, the settings file and the assemblies resolved
        /// by Boot are all looked up relative to it.
        /// </summary>
        public static string Folder
        {
            get { return Path.GetDirectoryName(typeof(Log).Assembly.Location); }
        }

        /// <summary>
        /// The first call in a process rotates an oversized log and writes a banner carrying the
        /// full date. Later calls append one time-stamped line each. Any failure, including a
        /// missing folder, is swallowed, so callers never need their own try around logging.
        /// </summary>
        public static void Write(string line)
        {
            try
            {
                lock (gate)
                {
                    if (path == null)
                    {
                        path = Path.Combine(Folder, "PeakMemDiet.log");
                        Rotate(path);
                        File.AppendAllText(path, Environment.NewLine + "======== PEAK started " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ========" + Environment.NewLine);
                    }
                    // Lines carry only the time of day; the date is in the session banner above
                    // them.
                    File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss") + " " + line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // Logging must never be what stops the game.
            }
        }

        // Keep one .old.log behind instead of growing forever.
        public static void Rotate(string file)
        {
            // 2 MB. A log at or above this size is moved aside when the next session writes its
            // first line. Because rotation runs only then, a log below it keeps growing for the
            // rest of the current session.
            const long limit = 2 * 1024 * 1024;
            try
            {
                FileInfo info = new FileInfo(file);
                if (!info.Exists || info.Length < limit)
                {
                    return;
                }
                // PeakMemDiet.log becomes PeakMemDiet.old.log. Any earlier .old.log is deleted
                // first because File.Move throws when the destination already exists.
                string old = Path.ChangeExtension(file, ".old.log");
                if (File.Exists(old))
                {
                    File.Delete(old);
                }
                File.Move(file, old);
            }
            catch (Exception)
            {
            }
        }
    }

    // PeakMemDiet.ini, next to the DLL: plain text, 'Key=value' lines and '#' comments. Created with defaults on first
    // run.
    internal sealed class Settings
    {
        /// <summary>
        /// Written verbatim as PeakMemDiet.ini when no file exists. Each value here matches a field
        /// initialiser below, so a freshly written file and a key missing from an edited file
        /// produce the same setting.
        /// </summary>
        const string Defaults =
            "# PeakMemDiet settings. Edit on a PC and copy back; delete this file to restore the defaults.\r\n" +
            "# Mip levels skipped on every 2D texture: 0 = full size, 1 = half (1/4 memory), 2 = quarter (1/16), 3 = eighth (1/64). -1 = leave the game's setting alone.\r\n" +
            "MipmapLimit=-1\r\n" +
            "# Re-apply MipmapLimit every this many frames (PEAK's Texture Quality setting changes it). 0 = only on scene loads.\r\n" +
            "EnforceEveryFrames=60\r\n" +
            "# Unity mipmap streaming with a texture budget (only affects textures PEAK marked for streaming).\r\n" +
            "Streaming=false\r\n" +
            "StreamingBudgetMB=128\r\n" +
            "StreamingMaxLevelReduction=6\r\n" +
            "# Unload unused assets and collect garbage after a scene unloads (e.g. leaving the Airport).\r\n" +
            "CleanAfterUnload=true\r\n" +
            "# Write memory figures to PeakMemDiet.log and peak.log, on scene changes and every LogEverySeconds (0 = only scene changes).\r\n" +
            "LogMemory=true\r\n" +
            "LogEverySeconds=15\r\n" +
            "\r\n" +
            "# ---- Render settings (PEAK uses URP). -1 or keep = leave the game's value alone. ----\r\n" +
            "# Shadow map sizes in pixels: 256, 512, 1024, 2048, 4096. A 4096 map is 64 MB, 1024 is 4 MB.\r\n" +
            "MainLightShadowMapSize=1024\r\n" +
            "AdditionalLightShadowMapSize=512\r\n" +
            "# false = no shadows at all (saves the shadow maps and the GPU time).\r\n" +
            "Shadows=true\r\n" +
            "# How far shadows are drawn, in metres. -1 = keep.\r\n" +
            "ShadowDistance=-1\r\n" +
            "# Anti-aliasing samples: 1 = off, 2, 4, 8. Each step multiplies the screen buffers.\r\n" +
            "MSAA=1\r\n" +
            "# Internal resolution, 0.5 to 1.0 (0.75 at 720p = 960x540). -1 = keep.\r\n" +
            "RenderScale=-1\r\n" +
            "# HDR colour buffers: keep, on, off (off halves them; colours may look flatter).\r\n" +
            "HDR=keep\r\n" +
            "# Unity 6 GPU Resident Drawer (keeps every object's data on the GPU): keep or off.\r\n" +
            "GPUResidentDrawer=keep\r\n" +
            "# Level-of-detail bias: lower switches to simpler models sooner (e.g. 0.5). -1 = keep.\r\n" +
            "LodBias=-1\r\n" +
            "\r\n" +
            "# ---- Scene changes ----\r\n" +
            "# Unload the current scene (and free its assets) before PEAK loads the next one, so the two are never in memory\r\n" +
            "# at the same time. Only when leaving one of the scenes in UnloadScenes (comma list, * = any scene, Level_* = every name starting with Level_).\r\n" +
            "UnloadBeforeLoad=true\r\n" +
            "UnloadScenes=Airport,Level_*\r\n" +
            "\r\n" +
            "# ---- Diagnostics ----\r\n" +
            "# Memory breakdown (code, mapped files, private allocations, Unity objects) in PeakMemDiet-breakdown.log at each\r\n" +
            "# stage of the start and of scene changes, plus once when system free memory drops under BreakdownLowMB.\r\n" +
            "Breakdown=true\r\n" +
            "BreakdownLowMB=300\r\n" +
            "# Also count Unity's objects (textures, meshes, ...) on the game's thread. Off: suspected of freezing PEAK at start.\r\n" +
            "BreakdownObjects=false\r\n" +
            "\r\n" +
            "# ---- Light volume (PEAK's baked lighting, a 3D texture of about 98 MB on the island) ----\r\n" +
            "# true = load it without PEAK's 200 MB temporary C# array and keep only the GPU copy; false = PEAK's own loader.\r\n" +
            "LightVolumeLean=true\r\n" +
            "# 1 = full resolution, 2 = half per axis (1/8 of the memory), 3 or 4 = coarser still, 0 = don't load it.\r\n" +
            "LightVolumeScale=4\r\n" +
            "\r\n" +
            "# ---- C# heap ----\r\n" +
            "# Collect garbage when the C# heap passes this many MB, so it doesn't grow (it never shrinks again). 0 = off.\r\n" +
            "ManagedGcAboveMB=128\r\n" +
            "\r\n" +
            "# ---- Cubemaps (they ignore the mipmap limit; PEAK's skybox noise is a 2048 cubemap, about 100+ MB) ----\r\n" +
            "# Cubemaps wider than this are replaced by a smaller copy made from their own mips. 0 = leave them alone.\r\n" +
            "CubemapMaxSize=512\r\n" +
            "\r\n" +
            "# ---- Memory report ----\r\n" +
            "# After each scene loads (and the first time memory runs low), list textures of at least this many MB. 0 = off.\r\n" +
            "BigTexturesMB=16\r\n" +
            "# Log every image of at least this many MB the game's code asks for, with the code that asked. 0 = off.\r\n" +
            "BigAllocMB=64\r\n" +
            "\r\n" +
            "# ---- Audio ----\r\n" +
            "# Unload the raw sound of clips at least this many MB that nothing is playing; Unity loads them again when played. 0 = off.\r\n" +
            "AudioLeanMB=2\r\n";

        /// <summary>
        /// Field defaults, identical to the values in Defaults. Set overwrites them key by key, so
        /// a key absent from the file keeps the value given here.
        /// </summary>
        public int MipmapLimit = -1;
        public int EnforceEveryFrames = 60;
        public bool Streaming = false;
        public float StreamingBudgetMB = 128f;
        public int StreamingMaxLevelReduction = 6;
        public bool CleanAfterUnload = true;
        public bool LogMemory = true;
        public int LogEverySeconds = 15;

        public int MainLightShadowMapSize = 1024;
        public int AdditionalLightShadowMapSize = 512;
        public bool Shadows = true;
        public float ShadowDistance = -1f;
        public int MSAA = 1;
        public float RenderScale = -1f;
        public string HDR = "keep";
        public string GPUResidentDrawer = "keep";
        public float LodBias = -1f;

        public bool UnloadBeforeLoad = true;
        public string UnloadScenes = "Airport,Level_*";

        public bool Breakdown = true;
        public int BreakdownLowMB = 300;
        public bool BreakdownObjects = false;

        public bool LightVolumeLean = true;
        public int LightVolumeScale = 4;

        public int ManagedGcAboveMB = 128;

        public int BigTexturesMB = 16;
        public int CubemapMaxSize = 512;

        public int AudioLeanMB = 2;
        public int BigAllocMB = 64;

        /// <summary>
        /// Creates the file from Defaults if it is missing, then feeds each Key=value line to Set
        /// in file order, so a repeated key ends with its last value. A bad value skips only its
        /// own line. An I/O failure stops reading and keeps whatever was parsed before it, which is
        /// not necessarily pure defaults. Each call ends by logging the complete resulting
        /// settings.
        /// </summary>
        public static Settings Load()
        {
            Settings settings = new Settings();
            string file = Path.Combine(Log.Folder, "PeakMemDiet.ini");
            try
            {
                if (!File.Exists(file))
                {
                    File.WriteAllText(file, Defaults);
                    Log.Write("settings: wrote defaults to PeakMemDiet.ini");
                }
                foreach (string raw in File.ReadAllLines(file))
                {
                    string line = raw.Trim();
                    // A '#' after a value is not stripped: 'MSAA=1 # off' gives the value '1 #
                    // off', which fails to parse and is ignored, leaving MSAA at its default.
                    if (line.Length == 0 || line[0] == '#' || line[0] == ';')
                    {
                        continue;
                    }
                    // Split at the first '=' only, so a value may itself contain '='. equals <= 0
                    // skips lines with no '=' and lines that begin with one, where the key would
                    // be empty.
                    int equals = line.IndexOf('=');
                    if (equals <= 0)
                    {
                        continue;
                    }
                    string key = line.Substring(0, equals).Trim();
                    string value = line.Substring(equals + 1).Trim();
                    try
                    {
                        // Parse failures from int, float or bool parsing, or from Choice, land in
                        // the catch below and leave that field at its previous value.
                        settings.Set(key, value);
                    }
                    catch (Exception)
                    {
                        Log.Write("settings: ignored bad value " + line);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("settings: using defaults (" + e.Message + ")");
            }
            Log.Write("settings: MipmapLimit=" + settings.MipmapLimit +
                " EnforceEveryFrames=" + settings.EnforceEveryFrames +
                " Streaming=" + settings.Streaming +
                " StreamingBudgetMB=" + settings.StreamingBudgetMB +
                " StreamingMaxLevelReduction=" + settings.StreamingMaxLevelReduction +
                " CleanAfterUnload=" + settings.CleanAfterUnload +
                " LogMemory=" + settings.LogMemory +
                " LogEverySeconds=" + settings.LogEverySeconds +
                " MainLightShadowMapSize=" + settings.MainLightShadowMapSize +
                " AdditionalLightShadowMapSize=" + settings.AdditionalLightShadowMapSize +
                " Shadows=" + settings.Shadows +
                " ShadowDistance=" + settings.ShadowDistance +
                " MSAA=" + settings.MSAA +
                " RenderScale=" + settings.RenderScale +
                " HDR=" + settings.HDR +
                " GPUResidentDrawer=" + settings.GPUResidentDrawer +
                " LodBias=" + settings.LodBias +
                " UnloadBeforeLoad=" + settings.UnloadBeforeLoad +
                " UnloadScenes=" + settings.UnloadScenes +
                " Breakdown=" + settings.Breakdown +
                " BreakdownLowMB=" + settings.BreakdownLowMB +
                " BreakdownObjects=" + settings.BreakdownObjects +
                " LightVolumeLean=" + settings.LightVolumeLean +
                " LightVolumeScale=" + settings.LightVolumeScale +
                " ManagedGcAboveMB=" + settings.ManagedGcAboveMB +
                " BigTexturesMB=" + settings.BigTexturesMB +
                " CubemapMaxSize=" + settings.CubemapMaxSize +
                " AudioLeanMB=" + settings.AudioLeanMB +
                " BigAllocMB=" + settings.BigAllocMB);
            return settings;
        }

        /// <summary>
        /// Matches value against the allowed words ignoring case and returns the lowercase form,
        /// e.g. 'OFF' gives 'off', so later comparisons can be exact. Any other word throws
        /// FormatException, which Load reports as a bad value.
        /// </summary>
        static string Choice(string value, params string[] allowed)
        {
            foreach (string one in allowed)
            {
                if (string.Equals(value, one, StringComparison.OrdinalIgnoreCase))
                {
                    return one.ToLowerInvariant();
                }
            }
            throw new FormatException(value);
        }

        /// <summary>
        /// Keys are matched case-insensitively. Numbers use the invariant culture, so '0.75' reads
        /// the same on a machine whose locale uses a decimal comma. bool.Parse accepts true or
        /// false in any letter case but not 1 or 0. No range is checked here; e.g. RenderScale=3 is
        /// stored as given.
        /// </summary>
        void Set(string key, string value)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            switch (key.ToLowerInvariant())
            {
                case "mipmaplimit": MipmapLimit = int.Parse(value, inv); break;
                case "enforceeveryframes": EnforceEveryFrames = int.Parse(value, inv); break;
                case "streaming": Streaming = bool.Parse(value); break;
                case "streamingbudgetmb": StreamingBudgetMB = float.Parse(value, inv); break;
                case "streamingmaxlevelreduction": StreamingMaxLevelReduction = int.Parse(value, inv); break;
                case "cleanafterunload": CleanAfterUnload = bool.Parse(value); break;
                case "logmemory": LogMemory = bool.Parse(value); break;
                case "logeveryseconds": LogEverySeconds = int.Parse(value, inv); break;
                case "mainlightshadowmapsize": MainLightShadowMapSize = int.Parse(value, inv); break;
                case "additionallightshadowmapsize": AdditionalLightShadowMapSize = int.Parse(value, inv); break;
                case "shadows": Shadows = bool.Parse(value); break;
                case "shadowdistance": ShadowDistance = float.Parse(value, inv); break;
                case "msaa": MSAA = int.Parse(value, inv); break;
                case "renderscale": RenderScale = float.Parse(value, inv); break;
                case "hdr": HDR = Choice(value, "keep", "on", "off"); break;
                case "gpuresidentdrawer": GPUResidentDrawer = Choice(value, "keep", "off"); break;
                case "lodbias": LodBias = float.Parse(value, inv); break;
                case "unloadbeforeload": UnloadBeforeLoad = bool.Parse(value); break;
                case "unloadscenes": UnloadScenes = value; break;
                case "breakdown": Breakdown = bool.Parse(value); break;
                case "breakdownlowmb": BreakdownLowMB = int.Parse(value, inv); break;
                case "breakdownobjects": BreakdownObjects = bool.Parse(value); break;
                case "lightvolumelean": LightVolumeLean = bool.Parse(value); break;
                case "lightvolumescale": LightVolumeScale = int.Parse(value, inv); break;
                case "managedgcabovemb": ManagedGcAboveMB = int.Parse(value, inv); break;
                case "bigtexturesmb": BigTexturesMB = int.Parse(value, inv); break;
                case "cubemapmaxsize": CubemapMaxSize = int.Parse(value, inv); break;
                case "audioleanmb": AudioLeanMB = int.Parse(value, inv); break;
                case "bigallocmb": BigAllocMB = int.Parse(value, inv); break;
                // Unknown keys are logged and skipped instead of throwing, so they are never
                // reported as a bad value.
                default: Log.Write("settings: unknown key " + key); break;
            }
        }
    }

    // Entered from Entrypoint.Start. Doorstop calls that at game start, before scenes load. PEAK's scripts
    // sit in Assembly-CSharp.dll: wait until that assembly exists and then install the hooks.
    public static class Boot
    {
        /// <summary>
        /// Set at the start of Install; checked by both the start-up scan and the load event so the
        /// hooks go in once.
        /// </summary>
        static bool installed;

        /// <summary>
        /// The resolve and load handlers are attached before the scan of already-loaded assemblies,
        /// so the game's scripts are caught whether they load before or after this point.
        /// </summary>
        public static void Start()
        {
            try
            {
                Log.Write("PeakMemDiet 1.7.3 loaded by Doorstop from " + Log.Folder);
                // Let the CLR find assemblies that sit next to this DLL.
                AppDomain.CurrentDomain.AssemblyResolve += FromOurFolder;
                // The game's scripts may be loaded already, but have a hook armed either way.
                AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
                // An assembly that is already loaded raises no further load event, so it has to be
                // found here; the scan stops at the first match.
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (IsGameScripts(assembly))
                    {
                        Install(assembly);
                        break;
                    }
                }
                // What the process looks like before PEAK's own scripts have done anything.
                Breakdown.Snapshot("Doorstop start, before PEAK's scripts", false);
                if (!installed)
                {
                    Log.Write("waiting for the game's scripts to load");
                }
            }
            catch (Exception e)
            {
                Log.Write("start failed: " + e);
            }
        }

        /// <summary>
        /// Maps a requested assembly to its simple name plus .dll in the mod folder, ignoring
        /// version and culture; e.g. a request for 'Foo, Version=...' looks for Foo.dll. Returning
        /// null when there is no such file lets the runtime carry on resolving as usual.
        /// </summary>
        static Assembly FromOurFolder(object sender, ResolveEventArgs args)
        {
            try
            {
                string file = Path.Combine(Log.Folder, new AssemblyName(args.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Compares the simple name only. A throw while reading it yields false, so this check
        /// never fails the load event.
        /// </summary>
        static bool IsGameScripts(Assembly a)
        {
            try
            {
                return a.GetName().Name == "Assembly-CSharp";
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs for every assembly loaded until Install detaches it; installed guards against a
        /// late event arriving after the scan already installed.
        /// </summary>
        static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            if (!installed && IsGameScripts(args.LoadedAssembly))
            {
                Install(args.LoadedAssembly);
            }
        }

        /// <summary>
        /// installed is set before any work. If installing the hooks loads further assemblies, the
        /// load event then returns early instead of re-entering. A failure in one step is logged
        /// and the later steps still run.
        /// </summary>
        static void Install(Assembly game)
        {
            if (installed)
            {
                return;
            }
            installed = true;
            // The game's scripts are found: the load event is no longer needed.
            try
            {
                AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
            }
            catch (Exception)
            {
            }
            try
            {
                // Only subscribes to sceneLoaded; the Runner and all per-frame work begin once the
                // first scene has finished loading.
                Hooks.Install();
                Log.Write("game scripts loaded; waiting for the first scene");
            }
            catch (Exception e)
            {
                Log.Write("hook failed: " + e);
            }
            // Each step below is on its own: one that cannot install leaves only that feature off.
            try
            {
                SceneSwap.Install(game);
            }
            catch (Exception e)
            {
                Log.Write("unload-before-load off: " + e.GetType().Name + ": " + e.Message);
            }
            try
            {
                LightVolumeFix.Install();
            }
            catch (Exception e)
            {
                Log.Write("light volume fix off: " + e.GetType().Name + ": " + e.Message);
            }
            try
            {
                InstallBigAlloc();
            }
            catch (Exception e)
            {
                Log.Write("big image watch off: " + e.GetType().Name + ": " + e.Message);
            }
            // The game's scripts are loaded; the first scene has not started to load yet.
            Breakdown.Snapshot("PEAK's scripts loaded", false);
        }

        /// <summary>
        /// Reads the settings file afresh because no Runner exists yet to hold them. This also
        /// writes the default file if it is missing, and logs the settings line an extra time.
        /// </summary>
        static void InstallBigAlloc()
        {
            BigAlloc.Install(Settings.Load().BigAllocMB);
        }
    }

    // Creates the Runner once the first scene has loaded.
    internal static class Hooks
    {
        /// <summary>
        /// Subscribes FirstScene; nothing else happens in this class until a scene has loaded.
        /// </summary>
        public static void Install()
        {
            SceneManager.sceneLoaded += FirstScene;
        }

        /// <summary>
        /// Unsubscribes first, so it runs for one scene only even if creating the Runner throws.
        /// AddComponent runs Runner.Awake at once, which loads the settings, applies them and
        /// attaches the Runner's own scene handlers.
        /// </summary>
        private static void FirstScene(Scene scene, LoadSceneMode mode)
        {
            // Only the first scene. Later ones go to the Runner's own handler.
            SceneManager.sceneLoaded -= FirstScene;
            try
            {
                GameObject host = new GameObject("PeakMemDiet");
                // Keeps the Runner alive across single-mode scene loads, which would otherwise
                // destroy it along with the scene.
                Object.DontDestroyOnLoad(host);
                host.AddComponent<Runner>();
                Log.Write("running (first scene: " + SafeName(scene) + ")");
            }
            catch (Exception e)
            {
                Log.Write("could not create the runner: " + e);
            }
        }

        /// <summary>
        /// Used wherever a scene name goes into a log line; any exception from reading the name
        /// becomes '?'.
        /// </summary>
        public static string SafeName(Scene scene)
        {
            try { return scene.name; }
            catch (Exception) { return "?"; }
        }
    }

    // Lives on our own little GameObject. Runs on the main thread, so touching Unity is safe here.
    public class Runner : MonoBehaviour
    {
        // One Runner per process; the static is for code that cannot be handed this instance.
        // CurrentSettings is null before Awake.
        internal static Runner Current;
        internal static Settings CurrentSettings { get { return Current == null ? null : Current.settings; } }
        /// <summary>
        /// Lets other code ask for a memory line; does nothing while no Runner exists.
        /// </summary>
        internal static void Memory(string when) { if (Current != null) { Current.LogMemory(when); } }
        /// <summary>
        /// Goes through the static Report, so it works even before a Runner exists.
        /// </summary>
        internal static void Say(string line) { Report(line); }
        /// <summary>
        /// Time since the Runner was created; every field ending in Ms below is a point on this
        /// clock.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private Settings settings;
        private bool enforceStopped;
        /// <summary>
        /// When the next periodic memory line is due. LogMemory moves it forward on every call, so
        /// a scene-triggered line also delays the next periodic one.
        /// </summary>
        private long nextMemoryLogMs;
        /// <summary>
        /// Starts a full minute in the past so the first forced collection is reported at once: at
        /// 0 ms elapsed, 0 - (-60000) = 60000 meets the 60000 threshold.
        /// </summary>
        private long gcSaidMs = -60000;
        /// <summary>
        /// Collections forced by CapManaged so far; only reported, never reset.
        /// </summary>
        private int gcForced;
        // The memory-low check fires at most twice: under BreakdownLowMB, then under half of it.
        private int lowTaken;
        // Audio is trimmed eight seconds after a scene loads.
        private long audioAtMs = -1;
        /// <summary>
        /// Name of the scene whose load scheduled the audio trim; used only in that trim's log
        /// line.
        /// </summary>
        private string audioScene;

        /// <summary>
        /// Settings are loaded before Current is published, so CurrentSettings never returns null
        /// from a live Runner. The settings are applied before the scene handlers are attached. The
        /// first two steps sit in Guard, so a failure in one does not skip the rest.
        /// </summary>
        void Awake()
        {
            settings = Settings.Load();
            Current = this;
            Guard("apply settings", delegate { Apply("start"); });
            Guard("scene hooks", delegate
            {
                SceneManager.sceneLoaded += OnSceneLoaded;
                SceneManager.sceneUnloaded += OnSceneUnloaded;
            });
            LogMemory("start");
            Breakdown.Snapshot("first scene", true);
        }

        /// <summary>
        /// Each feature here is gated by its own setting and timer. The periodic re-apply comes
        /// last because it returns early when it is disabled or stopped, which would otherwise skip
        /// everything after it.
        /// </summary>
        void Update()
        {
            if (settings == null)
            {
                return;
            }
            // Every thirty frames, not every frame.
            if (settings.ManagedGcAboveMB > 0 && IsFrameMultiple(30))
            {
                Guard("C# heap cap", CapManaged);
            }
            // Every thirty frames too.
            if (settings.Breakdown && lowTaken < 2 && settings.BreakdownLowMB > 0 && IsFrameMultiple(30))
            {
                CheckLow();
            }
            // Audio: once, eight seconds after a scene loads.
            if (audioAtMs >= 0 && clock.ElapsedMilliseconds >= audioAtMs)
            {
                // Reset to the -1 sentinel before running, so the trim happens once per scheduling
                // until OnSceneLoaded sets a new time.
                audioAtMs = -1;
                Guard("audio", delegate { AudioLean.Run(settings.AudioLeanMB, "8 s after loading " + audioScene); });
            }
            // Driven by clock time, not frames; e.g. LogEverySeconds=15 gives one line per 15 s at
            // any frame rate.
            if (settings.LogMemory && settings.LogEverySeconds > 0 && clock.ElapsedMilliseconds >= nextMemoryLogMs)
            {
                nextMemoryLogMs = clock.ElapsedMilliseconds + settings.LogEverySeconds * 1000L;
                LogMemory("now");
            }
            if (enforceStopped || settings.EnforceEveryFrames <= 0)
            {
                return;
            }
            try
            {
                // With EnforceEveryFrames=60 this runs on frames 60, 120 and so on. The check
                // above guarantees a positive divisor.
                if (IsFrameMultiple(settings.EnforceEveryFrames))
                {
                    // Re-apply in case the game changed a setting.
                    Apply(null);
                }
            }
            catch (Exception e)
            {
                // An exception escaping Apply turns the periodic re-apply off for the rest of the
                // session, so it is not retried and logged at every interval. Scene loads still
                // call Apply through Guard.
                enforceStopped = true;
                Report("periodic re-apply stopped: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Compares the managed heap estimate with the limit, computed in long so a large setting
        /// such as 4096 MB does not overflow int; 128 gives 134217728 bytes. While the heap stays
        /// above the limit, a full collection can be forced every 30 frames.
        /// </summary>
        void CapManaged()
        {
            // False: measure without collecting first.
            long before = GC.GetTotalMemory(false);
            if (before < (long)settings.ManagedGcAboveMB * 1024 * 1024)
            {
                return;
            }
            GC.Collect();
            gcForced++;
            if (clock.ElapsedMilliseconds - gcSaidMs >= 60000)
            {
                gcSaidMs = clock.ElapsedMilliseconds;
                // One line a minute while it goes on, however often it is forced.
                Report("C# heap at " + (before >> 20) + " MB, over ManagedGcAboveMB=" + settings.ManagedGcAboveMB +
                    ": collected, now " + (GC.GetTotalMemory(false) >> 20) + " MB (" + gcForced + " forced collections so far)");
            }
        }

        // The memory-low reports may fire again.
        internal static void ResetLow()
        {
            if (Current != null)
            {
                Current.lowTaken = 0;
            }
        }

        /// <summary>
        /// Two stages per reset, using BreakdownLowMB=300 as an example. At 200 MB free the first
        /// check sets lowTaken to 1; a later 120 MB, under 150, sets it to 2. At 100 MB free the
        /// first check jumps straight to 2. Cubemap shrinking and the big-texture listing run only
        /// on the first trigger after a reset, whichever stage it lands in. The second stage still
        /// logs memory, trims audio and takes a snapshot.
        /// </summary>
        void CheckLow()
        {
            ulong[] mem = Breakdown.SystemMemory();
            if (mem == null)
            {
                lowTaken = 2; // no figures: do not keep asking
                return;
            }
            // Low at, then low again at the halved limit; after that, nothing (the log would only repeat itself).
            int limit = lowTaken == 0 ? settings.BreakdownLowMB : settings.BreakdownLowMB / 2;
            // mem[1] is read as free system memory in bytes, the same figure reported in the
            // snapshot below.
            if (mem[1] >= (ulong)((long)limit * 1024 * 1024))
            {
                return;
            }
            // Already under half the limit: both stages are used up.
            lowTaken = mem[1] < (ulong)((long)(settings.BreakdownLowMB / 2) * 1024 * 1024) ? 2 : lowTaken + 1;
            LogMemory("low (under " + limit + " MB free)");
            // The reports below are listings: repeat them afterwards only once it has got worse, and no more.
            if (lowTaken == 1 || (lowTaken == 2 && limit == settings.BreakdownLowMB))
            {
                Guard("cubemaps", delegate { CubemapShrink.Run(settings.CubemapMaxSize); });
                Guard("big textures", delegate { BigTextures.List("memory low", settings.BigTexturesMB); });
            }
            // Unlike the cubemaps and the listing, this one is cheap to repeat: unload what nothing still holds.
            Guard("audio", delegate { AudioLean.Run(settings.AudioLeanMB, "memory low"); });
            // mem[1] >> 20 gives whole MB; e.g. 125829120 bytes prints as 120.
            Breakdown.Snapshot("low memory, " + (mem[1] >> 20) + " MB free, scene " + Hooks.SafeName(SceneManager.GetActiveScene()), false);
        }

        /// <summary>
        /// Callers pass a positive value, because a zero divisor would throw DivideByZeroException.
        /// The two checks that use 30 fall on the same frames.
        /// </summary>
        static bool IsFrameMultiple(int every)
        {
            return Time.frameCount % every == 0;
        }

        /// <summary>
        /// Re-applies the settings, logs memory and resets both low-memory stages so the listings
        /// may run again. It then schedules the audio trim 8000 ms ahead. A second load within
        /// those eight seconds pushes the trim back and names only the latest scene.
        /// </summary>
        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            string name = Hooks.SafeName(scene);
            Guard("apply on load", delegate { Apply("scene " + name); });
            LogMemory("after loading " + name + " (" + mode + ")");
            lowTaken = 0;
            Breakdown.Snapshot("after loading " + name, true);
            Guard("cubemaps", delegate { CubemapShrink.Run(settings.CubemapMaxSize); });
            Guard("big textures", delegate { BigTextures.List("after loading " + name, settings.BigTexturesMB); });
            // Trim audio eight seconds later, once the scene's sounds are in.
            audioAtMs = clock.ElapsedMilliseconds + 8000;
            audioScene = name;
        }

        void OnSceneUnloaded(Scene scene)
        {
            // With CleanAfterUnload off nothing is done here, not even the memory line.
            if (!settings.CleanAfterUnload)
            {
                return;
            }
            string name = Hooks.SafeName(scene);
            LogMemory("before cleanup after unloading " + name);
            // UnloadUnusedAssets returns an asynchronous operation that is not awaited, so the
            // collections below start while it may still be running.
            Guard("unload unused assets", delegate { Resources.UnloadUnusedAssets(); });
            // Collect, wait for finalizers, then collect again: the second pass frees objects that
            // were kept alive only until their finalizers ran.
            Guard("garbage collection", delegate { GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect(); });
        }

        /// <summary>
        /// why names the trigger for the log line; null marks the periodic re-apply, whose messages
        /// then say the game changed the value. The mipmap and streaming values are written only
        /// when they differ from Unity's current ones, so a re-apply every 60 frames stays silent
        /// while nothing changes.
        /// </summary>
        void Apply(string why)
        {
            // Render shaping first (PEAK uses URP): shadow maps, MSAA and so on.
            try
            {
                // Render.Apply is handed Report as a delegate. Its exceptions are caught here so
                // the texture settings below still run.
                Render.Apply(settings, why, Report);
            }
            catch (Exception e)
            {
                Report("render settings failed: " + e.GetType().Name + ": " + e.Message);
            }
            int limit = settings.MipmapLimit;
            // Any negative value leaves the game's limit untouched.
            if (limit >= 0)
            {
                int before = QualitySettings.globalTextureMipmapLimit;
                if (before != limit)
                {
                    QualitySettings.globalTextureMipmapLimit = limit;
                    Report("texture mipmap limit " + before + " -> " + limit + " (" + (why ?? "the game had changed it") + ")");
                }
            }
            // Streaming=false never switches streaming off; it only leaves the game's streaming
            // settings as they are.
            if (settings.Streaming)
            {
                bool changed = false;
                if (!QualitySettings.streamingMipmapsActive)
                {
                    QualitySettings.streamingMipmapsActive = true;
                    changed = true;
                }
                // The float budget is compared with a 0.5 MB tolerance so rounding does not count
                // as a change; e.g. 128.2 against 128 is left alone.
                if (Math.Abs(QualitySettings.streamingMipmapsMemoryBudget - settings.StreamingBudgetMB) > 0.5f)
                {
                    QualitySettings.streamingMipmapsMemoryBudget = settings.StreamingBudgetMB;
                    changed = true;
                }
                if (QualitySettings.streamingMipmapsMaxLevelReduction != settings.StreamingMaxLevelReduction)
                {
                    QualitySettings.streamingMipmapsMaxLevelReduction = settings.StreamingMaxLevelReduction;
                    changed = true;
                }
                if (changed)
                {
                    Report("mipmap streaming on, budget " + settings.StreamingBudgetMB + " MB, max reduction " +
                        settings.StreamingMaxLevelReduction + " (" + (why ?? "the game had changed it") + ")");
                }
            }
        }

        /// <summary>
        /// Each figure is read through Try, so one API that throws shows as n/a while the rest
        /// still print. All figures are whole MB, rounded down by Mb.
        /// </summary>
        void LogMemory(string when)
        {
            // The next periodic log is due LogEverySeconds from now, whether or not this one is written out.
            nextMemoryLogMs = clock.ElapsedMilliseconds + Math.Max(settings == null ? 0 : settings.LogEverySeconds, 0) * 1000L;
            if (settings == null || !settings.LogMemory)
            {
                return;
            }
            string textures = Try(delegate { return Mb((long)Texture.currentTextureMemory) + " MB (wanted " + Mb((long)Texture.desiredTextureMemory) + " MB)"; });
            string unity = Try(delegate { return Mb(Profiler.GetTotalAllocatedMemoryLong()) + " MB"; });
            string reserved = Try(delegate { return Mb(Profiler.GetTotalReservedMemoryLong()) + " MB"; });
            string managed = Try(delegate { return Mb(GC.GetTotalMemory(false)) + " MB"; });
            string limit = Try(delegate { return QualitySettings.globalTextureMipmapLimit.ToString(); });
            // Windows' own figures for the process.
            string windows = Try(delegate { return WinMemory.Describe(); });
            Report("memory " + when + ": textures " + textures + ", Unity allocated " + unity + ", reserved " + reserved +
                ", managed " + managed + ", mipmap limit " + limit + " | " + windows);
        }

        /// <summary>
        /// Log.Write already swallows its own failures. The copy to Unity's log is wrapped
        /// separately, so neither write can throw into the caller.
        /// </summary>
        static void Report(string line)
        {
            Log.Write(line);
            try
            {
                // Also in Unity's own log.
                Debug.Log("[PeakMemDiet] " + line);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Integer division rounds down: 1572864 bytes (1.5 MB) gives '1'.
        /// </summary>
        static string Mb(long bytes)
        {
            return (bytes / (1024 * 1024)).ToString();
        }

        static string Try(Func<string> f)
        {
            try
            {
                return f();
            }
            catch (Exception)
            {
                // An API that has moved on a game update reports n/a rather than taking the frame down.
                return "n/a";
            }
        }

        /// <summary>
        /// Runs action and turns any exception into one log line prefixed with what, e.g. 'audio
        /// failed: NullReferenceException: ...', so a failing step never escapes into Unity's
        /// callback.
        /// </summary>
        static void Guard(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Report(what + " failed: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
