// Starts the plug-in once per test run as the loader and the game do, and drives the engine
// stand-in's frames and scene loads for the tests.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using PeakMemDiet;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Play
{
    static bool started;
    public static string Folder { get { return Log.Folder; } }
    public static string LogFile { get { return Path.Combine(Folder, "PeakMemDiet.log"); } }

    // The runner's settings at their defaults, with the timed reports off unless a test sets them.
    public static Settings Reset()
    {
        Start();
        Settings s = Runner.CurrentSettings;
        foreach (FieldInfo f in typeof(Settings).GetFields()) f.SetValue(s, f.GetValue(new Settings()));
        s.ManagedGcAboveMB = 0;
        s.BreakdownLowMB = 0;
        s.LogEverySeconds = 0;
        return s;
    }

    static void Start()
    {
        if (started) return;
        started = true;
        foreach (string f in new[] { "PeakMemDiet.log", "PeakMemDiet.ini", "PeakMemDiet-breakdown.log" }) File.Delete(Path.Combine(Folder, f));
        Doorstop.Entrypoint.Start();
        Engine.StartGame(typeof(LightVolume).Assembly);
        SceneManager.LoadSceneAsync("Airport", LoadSceneMode.Single);
        Frames(2);
    }

    public static void Frames(int n) { for (int i = 0; i < n; i++) Engine.RunFrame(); }

    // What the log gained while the action ran.
    public static string Logged(Action action)
    {
        long at = new FileInfo(LogFile).Length;
        action();
        using (FileStream f = File.OpenRead(LogFile))
        {
            f.Seek(at, SeekOrigin.Begin);
            return new StreamReader(f).ReadToEnd();
        }
    }

    // Goes to a scene through the game's loading screen, as a player does, and runs its first frames.
    public static string Load(string scene)
    {
        return Logged(delegate
        {
            LoadingScreenHandler h = Resources.FindObjectsOfTypeAll<LoadingScreenHandler>()[0];
            Coroutine c = h.StartCoroutine(h.LoadSceneProcess(scene, true, true, 0f));
            for (int i = 0; i < 200 && !Done(c); i++) Engine.RunFrame();
            Frames(2);
        });
    }

    static bool Done(Coroutine c)
    {
        return (bool)typeof(Coroutine).GetField("done", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c);
    }

    public static int Count(string text, string part)
    {
        int n = 0;
        for (int i = text.IndexOf(part); i >= 0; i = text.IndexOf(part, i + 1)) n++;
        return n;
    }
}
