/*
 * Stand-in for the loader (Doorstop) and the Unity player, which these machines lack. It loads
 * PeakMemDiet.dll from its own folder and calls Doorstop.Entrypoint.Start as the loader does, then
 * loads the game's scripts, starts them and their first scene, runs frames at about 60 a second,
 * and goes on to each next scene named through the game's LoadingScreenHandler.LoadSceneProcess.
 * Usage: Host.exe [--seconds N] [scene ...]  (default: Airport Level_1 Airport, 16 s each)
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

static class Host
{
    static int Main(string[] args)
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        int seconds = 16;
        List<string> scenes = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--seconds" && i + 1 < args.Length) seconds = int.Parse(args[++i]);
            else scenes.Add(args[i]);
        }
        if (scenes.Count == 0) scenes.AddRange(new[] { "Airport", "Level_1", "Airport" });

        // The loader: before any of the game's scripts.
        Assembly.LoadFrom(Path.Combine(folder, "PeakMemDiet.dll")).GetType("Doorstop.Entrypoint").GetMethod("Start").Invoke(null, null);
        // The player: the game's scripts, then its first scene.
        Assembly game = Assembly.LoadFrom(Path.Combine(folder, "Assembly-CSharp.dll"));
        Engine.StartGame(game);
        SceneManager.LoadSceneAsync(scenes[0], LoadSceneMode.Single);
        MonoBehaviour handler = (MonoBehaviour)Resources.FindObjectsOfTypeAll(game.GetType("LoadingScreenHandler"))[0];
        MethodInfo load = handler.GetType().GetMethod("LoadSceneProcess");

        Stopwatch clock = Stopwatch.StartNew();
        long frames = 0;
        for (int i = 0; i < scenes.Count; i++)
        {
            Console.WriteLine("host: " + (i == 0 ? "starting in " : "loading ") + scenes[i] + " for " + seconds + " s");
            if (i > 0) handler.StartCoroutine((IEnumerator)load.Invoke(handler, new object[] { scenes[i], true, true, 0f }));
            long end = clock.ElapsedMilliseconds + seconds * 1000L;
            while (clock.ElapsedMilliseconds < end)
            {
                Engine.RunFrame();
                long due = ++frames * 1000 / 60;
                if (due > clock.ElapsedMilliseconds) Thread.Sleep((int)(due - clock.ElapsedMilliseconds));
            }
        }
        Console.WriteLine("host: done after " + Time.frameCount + " frames; see PeakMemDiet.log in " + folder);
        return 0;
    }
}
