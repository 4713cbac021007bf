/*
 * Stand-in for the Unity engine (UnityEngine.dll), which these machines lack: its objects, scenes,
 * behaviours, coroutines and frame loop, in plain form. Every live Object is in one list; scenes
 * are filled by SceneManager.sceneFiles, which the game stand-in sets in place of Unity's built
 * scene files. Engine (not a Unity type) is what the host program calls to start the game's
 * scripts and to run one frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        internal static readonly List<Object> live = new List<Object>();
        readonly int id = ++lastId;
        // Handle of the scene this object came with; 0 when code made it outside a scene load.
        internal readonly int origin = SceneManager.building;

        public Object() { live.Add(this); }

        public string name { get; set; } = "";

        public int GetInstanceID() { return id; }

        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        public static void Destroy(Object obj) { if (obj != null) obj.Release(); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.scene = SceneManager.DontDestroy;
        }

        internal virtual void Release() { live.Remove(this); }

        // Native memory this object holds, for the memory figures.
        internal virtual long NativeBytes { get { return 0; } }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    public sealed class GameObject : Object
    {
        internal int scene;
        readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.building != 0 ? SceneManager.building : SceneManager.active;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            (c as MonoBehaviour)?.Call("Awake");
            return c;
        }

        internal override void Release()
        {
            base.Release();
            foreach (Component c in components) c.Release();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();
        internal bool started, destroyed;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(this, routine);
            Engine.coroutines.Add(c);
            // Like Unity, the routine runs at once up to its first yield.
            c.Step();
            return c;
        }

        internal override void Release() { base.Release(); destroyed = true; }

        // Runs a message such as Awake, Start or Update when the script has it; what it throws
        // is printed, as Unity's console does, and the frame goes on.
        internal void Call(string message)
        {
            string key = GetType().FullName + "." + message;
            MethodInfo m;
            if (!messages.TryGetValue(key, out m))
                messages[key] = m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.Log(GetType().Name + "." + message + ": " + e.InnerException); }
        }
    }

    public class YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        internal Action work;
        public bool isDone { get; internal set; }
        public float progress { get { return isDone ? 1f : 0f; } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        internal readonly MonoBehaviour owner;
        object wait;
        int steppedFrame = -1;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; routines.Push(routine); }

        // One step a frame: yield null waits for the next frame, an AsyncOperation or a
        // Coroutine until it is done, a nested IEnumerator runs to its end first.
        internal void Step()
        {
            if (done || steppedFrame == Time.frameCount) return;
            if (wait is AsyncOperation && !((AsyncOperation)wait).isDone) return;
            if (wait is Coroutine && !((Coroutine)wait).done) return;
            steppedFrame = Time.frameCount;
            while (routines.Count > 0)
            {
                IEnumerator top = routines.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.Log("coroutine: " + e); done = true; return; }
                if (!more) { routines.Pop(); continue; }
                if (top.Current is IEnumerator) { routines.Push((IEnumerator)top.Current); continue; }
                wait = top.Current;
                return;
            }
            done = true;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.live.OfType<T>().ToArray(); }

        public static Object[] FindObjectsOfTypeAll(Type type) { return Object.live.Where(type.IsInstanceOfType).ToArray(); }

        public static void UnloadAsset(Object assetToUnload)
        {
            if (assetToUnload is GameObject || assetToUnload is Component)
                throw new ArgumentException("UnloadAsset may only be used on individual assets");
            assetToUnload.Release();
        }

        // Frees the assets that came with scenes no longer loaded; what code made is its own.
        public static AsyncOperation UnloadUnusedAssets()
        {
            return Engine.Queue(delegate
            {
                foreach (Object o in Object.live.ToArray())
                    if (o.origin != 0 && !(o is GameObject || o is Component) && !SceneManager.IsLoaded(o.origin))
                        o.Release();
            });
        }
    }

    // Not a Unity type: what the host program calls in place of the Unity player.
    public static class Engine
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<AsyncOperation> pending = new List<AsyncOperation>();

        // Runs the game's [RuntimeInitializeOnLoadMethod] methods, as the player does at start.
        public static void StartGame(Assembly game)
        {
            foreach (Type t in game.GetTypes())
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)) m.Invoke(null, null);
        }

        internal static AsyncOperation Queue(Action work)
        {
            AsyncOperation op = new AsyncOperation { work = work };
            pending.Add(op);
            return op;
        }

        // One frame: finish the operations asked for before it, then Start and Update on every
        // live behaviour, then one step of each coroutine.
        public static void RunFrame()
        {
            Time.frameCount++;
            foreach (AsyncOperation op in pending.ToArray())
            {
                pending.Remove(op);
                op.work();
                op.isDone = true;
            }
            foreach (MonoBehaviour b in Object.live.OfType<MonoBehaviour>().ToArray())
            {
                if (b.destroyed) continue;
                if (!b.started) { b.started = true; b.Call("Start"); }
                if (!b.destroyed) b.Call("Update");
            }
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (!c.owner.destroyed) c.Step();
                if (c.done || c.owner.destroyed) coroutines.Remove(c);
            }
            Profiling.Profiler.GetTotalReservedMemoryLong();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal Scene(int handle) { this.handle = handle; }

        public int handle { get; }
        public string name { get { return SceneManager.Name(handle); } }
        public bool isLoaded { get { return SceneManager.IsLoaded(handle); } }
        public bool IsValid() { return name != null; }
    }

    public static class SceneManager
    {
        internal const int DontDestroy = -1;
        // The active scene, and the scene being loaded while its files and sceneLoaded run.
        internal static int active, building;
        static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        static readonly List<int> loaded = new List<int>();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        // Not a Unity member: stands in for the built scene files and fills a scene as it loads.
        public static Action<Scene> sceneFiles;

        internal static string Name(int handle) { string n; return names.TryGetValue(handle, out n) ? n : null; }
        internal static bool IsLoaded(int handle) { return loaded.Contains(handle); }

        public static int sceneCount { get { return loaded.Count; } }

        public static Scene GetActiveScene() { return new Scene(active); }

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            active = scene.handle;
            return true;
        }

        public static Scene CreateScene(string sceneName)
        {
            int handle = names.Count + 1;
            names[handle] = sceneName;
            loaded.Add(handle);
            return new Scene(handle);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            return Engine.Queue(delegate { Load(sceneName, mode); });
        }

        // Refused (null) for a scene that is not loaded or is the last one loaded.
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.isLoaded || loaded.Count < 2) return null;
            return Engine.Queue(delegate { Unload(scene.handle); });
        }

        static void Load(string sceneName, LoadSceneMode mode)
        {
            Scene scene = CreateScene(sceneName);
            building = scene.handle;
            try
            {
                sceneFiles?.Invoke(scene);
                // Single mode: the old scenes go once the new one is in memory.
                if (mode == LoadSceneMode.Single)
                    foreach (int old in loaded.ToArray())
                        if (old != scene.handle) Unload(old);
                if (mode == LoadSceneMode.Single || active == 0) active = scene.handle;
                sceneLoaded?.Invoke(scene, mode);
            }
            finally { building = 0; }
        }

        static void Unload(int handle)
        {
            loaded.Remove(handle);
            foreach (GameObject go in Object.live.OfType<GameObject>().ToArray())
                if (go.scene == handle) go.Release();
            if (active == handle) active = loaded.Count > 0 ? loaded[0] : 0;
            sceneUnloaded?.Invoke(new Scene(handle));
        }
    }
}
